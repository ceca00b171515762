/*
 * Document identity for JSON documents that passes all arguments to DocumentIdentity. Both
 * constructors also set CloseOnActiveProjectChanged to true.
 */
using JaldeMex.ValraRio.Services.DocumentService.Interfaces;
using System;

namespace JaldeMex.ValraRio.Services.DocumentService
{
  class JsonDocumentIdentity : DocumentIdentity
  {
    public JsonDocumentIdentity(Uri documentUri, IDocumentType documentType)
      : base(documentUri, documentType)
    {
      CloseOnActiveProjectChanged = true;
    }

    public JsonDocumentIdentity(Uri documentUri, IDocumentType documentType, bool isReadOnly, bool canBeSaved)
      : base(documentUri, documentType, isReadOnly, canBeSaved)
    {
      CloseOnActiveProjectChanged = true;
    }
  }
}
