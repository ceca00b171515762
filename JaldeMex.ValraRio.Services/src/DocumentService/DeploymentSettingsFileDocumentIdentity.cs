/*
 * Document identity for deployment settings files that passes its URI, document type and optional
 * read-only and save flags straight to DocumentIdentity.
 */
using System;

namespace JaldeMex.ValraRio.Services.DocumentService
{
  class DeploymentSettingsFileDocumentIdentity : DocumentIdentity
  {
    public DeploymentSettingsFileDocumentIdentity(Uri documentUri, IDocumentType documentType)
      : base(documentUri, documentType)
    {
    }

    public DeploymentSettingsFileDocumentIdentity(Uri documentUri, IDocumentType documentType, bool isReadOnly, bool canBeSaved)
      : base(documentUri, documentType, isReadOnly, canBeSaved)
    {
    }
  }
}
