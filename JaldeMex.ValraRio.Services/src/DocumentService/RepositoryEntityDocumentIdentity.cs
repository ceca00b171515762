/*
 * Identity for repository entity documents. IsPersisted always returns true, so
 * DocumentService.Save calls the document's own Save and never SaveAs. The base constructor's
 * fourth argument is the inverse of isReadOnly.
 */
namespace JaldeMex.ValraRio.Services.DocumentService
{
    using System;

    public class RepositoryEntityDocumentIdentity : DocumentIdentity
    {
        internal const string GeneratedHost = "Generated";

        public RepositoryEntityDocumentIdentity(Uri documentUri, IDocumentType documentType, bool isReadOnly, bool saveGenerateError)
            : base(documentUri, documentType, isReadOnly, !isReadOnly)
        {
            this.SaveGenerateError = saveGenerateError;
        }

        public bool SaveGenerateError { get; private set; }
        public override bool IsPersisted
        {
            get { return true; }
        }
    }
}
