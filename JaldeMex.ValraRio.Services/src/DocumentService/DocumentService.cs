/*
 * Handles "cit" URIs. Resolve turns a URI into a typed document identity, OpenDocument builds the
 * document through that identity type's factory, sets its mode and opens it. Save and Discard
 * forward to the document itself. Services come from an IServiceProvider, which for imports is an
 * adapter over the host App. Creating new documents and Save As are not supported.
 */
namespace JaldeMex.ValraRio.Services.DocumentService
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Threading;
    using System.Threading.Tasks;
    using global::ArchestrA.Visualization.Client.Application;
    using global::ArchestrA.Visualization.Client.Application.View;
    using Common.ThrowHelper;
    using SCADASystem;

    public class DocumentService : IDocumentService, IExtension
    {
        private readonly IServiceProvider serviceProvider;

        [ImportingConstructor]
        public DocumentService([Import("app")] App app)
            : this(new AppToIServiceProviderAdapter(app))
        {
            ThrowHelper.ThrowIfArgumentNull(app, "app");
        }

        internal DocumentService(IServiceProvider serviceProvider)
        {
            ThrowHelper.ThrowIfArgumentNull(serviceProvider, "serviceProvider");

            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Resolve compares this value case-sensitively, while DocumentManager stores it
        /// upper-cased as a lookup key.
        /// </summary>
        public string Scheme { get { return "cit"; } }

        public string ExtensionTypeName
        {
            get { return "DocumentService"; }
        }

        public IDocument CreateNewDocument(IDocumentType documentType)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// If the requested mode is empty or not allowed, the type's DefaultMode is used. With the
        /// base Document.IsModeAllowed, an unsupported mode throws ArgumentOutOfRangeException
        /// instead of returning false, unless a subclass overrides it.
        /// </summary>
        public async Task<IDocument> OpenDocument(IDocumentIdentity documentIdentity, string mode, IDictionary<string, string> parameters, object context, CancellationToken cancelToken)
        {
            ThrowHelper.ThrowIfArgumentNull(documentIdentity, "documentIdentity");

            IDocument result = null;
            try
            {
                // create a document of the given type
                result = documentIdentity.Type.Factory.CreateNewDocument(documentIdentity, this.serviceProvider);

                // when in doubt, use the default interaction mode
                if (string.IsNullOrEmpty(mode) || !result.IsModeAllowed(mode))
                {
                    mode = documentIdentity.Type.DefaultMode;
                }

                // set initial interaction mode
                result.CurrentMode = mode;

                // open the document
                await result.Open();

                cancelToken.ThrowIfCancellationRequested();
                // Ownership passes to the caller here. Clearing result keeps the finally block
                // from disposing a document that opened successfully, while a failed Open or a
                // cancellation after it still disposes the partly opened document.
                var temp = result;
                result = null;
                return temp;
            }
            finally
            {
                if (result != null)
                {
                    result.Dispose();
                }
            }
        }

        /// <summary>
        /// Saves a document.
        /// </summary>
        public Task<IError> Save(IDocument document, object context)
        {
            ThrowHelper.ThrowIfArgumentNull(document, "document");

            var validation = document.Validate();
            // Validate is waited on synchronously, and a non-success result is returned unchanged
            // without saving. Identities that are not persisted go to SaveAs, which throws
            // NotSupportedException in this service.
            if (validation.Result.ErrorCode != ErrorCode.Success)
            {
                return validation;
            }

            // save the document
            return document.Identity.IsPersisted ? document.Save() : this.SaveAs(document);
        }

        public Task<IError> SaveAs(IDocument document)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Discards a document.
        /// </summary>
        public Task<IError> Discard(IDocument document)
        {
            ThrowHelper.ThrowIfArgumentNull(document, "document");
            return document.Discard();
        }

        /// <summary>
        /// Specifies whether a document can be saved using the save as command.
        /// </summary>
        public bool CanSaveAs(IDocumentIdentity identity)
        {
            // Always false, in line with SaveAs throwing NotSupportedException.
            return false;
        }

        /// <summary>
        /// Resolves document identity for the given URI.
        /// </summary>
        public IDocumentIdentity Resolve(Uri uri, CancellationToken cancelToken)
        {
            ThrowHelper.ThrowIfArgumentNull(uri, "uri");
            // A URI with another scheme is rejected before any parsing.
            ThrowHelper.ThrowIfArgumentOutOfRange(!uri.Scheme.Equals(this.Scheme), "uri.Scheme");

            var entityType = UriUtils.DocPath(uri);
            if (string.IsNullOrEmpty(entityType))
            {
                throw new ArgumentOutOfRangeException("uri", string.Format("EntityType {0} is empty", entityType));
            }

            // Names not listed in GetDocumentTypeForEntity fall back to
            // RepositoryEntityDocumentType, so null means the provider has no service for the type
            // it was asked for.
            var documentType = this.GetDocumentTypeForEntity(entityType);

            if (documentType == null)
            {
                throw new ArgumentOutOfRangeException("uri", string.Format("EntityType {0} is unknown", entityType));
            }

            // The document type from the path is ignored for "jsonobject", which always uses
            // JsonDocumentType. Every identity created here has isReadOnly and saveGenerateError
            // set to false. DocumentManager may later set IsReadOnly from the query.
            var docType = UriUtils.DocType(uri);
            switch (docType)
            {
                case "entities":
                    return new RepositoryEntityDocumentIdentity(uri, documentType, false, false);
                case "jsonobject":
                    return new JsonDocumentIdentity(uri, this.serviceProvider.GetService(typeof(JsonDocumentType)) as IDocumentType, false, false);
                case "nodes":
                    return new DeploymentSettingsFileDocumentIdentity(uri, documentType, false, false);
                default:
                    throw new ArgumentOutOfRangeException("uri", string.Format("DocType {0} is invalid", docType));
            }
        }

        /// <summary>
        /// Returns null rather than an empty sequence.
        /// </summary>
        public IEnumerable<Uri> BrowseForOpenIdentity()
        {
            // Not implemented as we will require a project to browse for repository entities
            return null;
        }

        private IDocumentType GetDocumentTypeForEntity(string entityName)
        {
            switch (entityName)
            {
                case "jsonobject":
                    return this.serviceProvider.GetService(typeof(JsonDocumentType)) as IDocumentType;
                case "deploymentsettings":
                    return this.serviceProvider.GetService(typeof(DeploymentSettingsFileDocumentType)) as IDocumentType;
                case "scrprfl":
                    return this.serviceProvider.GetService(typeof(ScreenProfilesEntityDocumentType)) as IDocumentType;
                default:
                    return this.serviceProvider.GetService(typeof(RepositoryEntityDocumentType)) as IDocumentType;
            }
        }
    }

}
