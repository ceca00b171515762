/*
 * Routes document operations to a per-scheme IDocumentService and keeps the list of open
 * documents. OpenDocument resolves a URI through the matching service and registers the result.
 * Save, SaveAs and Discard look up the service again by the document's URI scheme and raise the
 * before and after events around the call. Each registered document's PropertyChanged feeds the
 * manager's combined IsDirty flag. Navigation away from a document and project changes may trigger
 * save prompts or closes through the shared dialog service.
 */
namespace JaldeMex.ValraRio.Services.DocumentService
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using global::ArchestrA.Visualization.Client.Application;
    using Common.DialogService;
    using Common.ThrowHelper;
    using EventAggregator;
    using Events;
    using SCADASystem;

    public class DocumentManager : IDocumentManager, IExtension
    {
        /// <summary>
        /// Keyed by upper-cased scheme, so "cit" and "CIT" share the entry "CIT";
        /// GetDocumentService upper-cases its argument the same way.
        /// </summary>
        private readonly Dictionary<string, IDocumentService> documentServiceCatalog;

        /// <summary>
        /// The dialog service
        /// </summary>
        private readonly IDialogService dialogService;

        /// <summary>
        /// A <code>bool</code> that tracks whether the <code>DocumentManager</code> is dirty.
        /// </summary>
        private bool isDirty;

        /// <summary>
        /// A <code>List</code> of <code>IDocument</code> objects that tracks the open documents.
        /// </summary>
        private readonly List<IDocument> openDocuments = new List<IDocument>();

        public DocumentManager(
            INavigationService navigationService,
            IDialogService dialogService,
            IEnumerable<IDocumentService> documentServices,
            IAsbClientManager asbClientManager,
            IEventAggregatorService eventAggregatorService)
        {
            ThrowHelper.ThrowIfArgumentNull(navigationService, "navigationService");
            ThrowHelper.ThrowIfArgumentNull(dialogService, "dialogService");
            ThrowHelper.ThrowIfArgumentNull(documentServices, "documentServices");
            ThrowHelper.ThrowIfArgumentNull(asbClientManager, "asbClientManager");
            ThrowHelper.ThrowIfArgumentNull(eventAggregatorService, "eventAggregatorService");
            // An empty service sequence is rejected. Two services whose schemes differ only in
            // case would collide in ToDictionary and throw ArgumentException.
            ThrowHelper.ThrowIfArgumentOutOfRange(!documentServices.Any(), "documentServices");

            this.documentServiceCatalog = documentServices.ToDictionary(d => d.Scheme.ToUpperInvariant(), d => d);

            // Subscribing here lets OnLocationChanging ask to save a dirty document before
            // navigation leaves it and veto the move.
            navigationService.LocationChanging += this.OnLocationChanging;

            eventAggregatorService.Register<ActiveProjectChangedEvent>(this, this.OnActiveProjectChanged);

            this.dialogService = dialogService;
        }

        public event EventHandler<DocumentEventArgs> DocumentOpened;
        public event EventHandler<DocumentEventArgs> DocumentDiscarding;
        public event EventHandler<DocumentEventArgs> DocumentDiscarded;
        public event EventHandler<DocumentEventArgs> DocumentSaving;
        public event EventHandler<DocumentEventArgs> DocumentSaved;
        public event EventHandler<DocumentEventArgs> DocumentClosed;
        public event EventHandler<IsDirtyChangedEventArgs> IsDirtyChanged;

        public IEnumerable<IDocument> OpenDocuments
        {
            get { return this.openDocuments; }
        }

        public string ExtensionTypeName
        {
            get { return "DocumentManager"; }
        }

        /// <summary>
        /// Holds true while at least one open document is dirty. OnDocumentChanged recomputes it,
        /// and IsDirtyChanged is raised only when the value actually flips.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return this.isDirty;
            }
            private set
            {
                if (this.isDirty != value)
                {
                    this.isDirty = value;
                    this.IsDirtyChanged.Raise(this, new IsDirtyChangedEventArgs(this.isDirty));
                }
            }
        }

        /// <summary>
        /// An already open document with an equal Uri is returned as it is, and DocumentOpened is
        /// raised again for it without registering it a second time. Otherwise the scheme's service
        /// resolves an identity, and query keys that start with "$" control opening. The remaining
        /// keys go to the service as parameters.
        /// </summary>
        public async Task<IDocument> OpenDocument(Uri uri, object context, CancellationToken cancelToken)
        {
            ThrowHelper.ThrowIfArgumentNull(uri, "uri");

            var doc = this.OpenDocuments.FirstOrDefault(d => d.Identity.Uri == uri);
            if (doc != null)
            {
                this.DocumentOpened.Raise(this, new DocumentEventArgs(doc));
                return doc;
            }

            var docService = this.GetDocumentService(uri.Scheme);
            if (docService == null)
            {
                // Reached when no service was registered for the URI's scheme.
                throw new Exception("Cannot load document, missing serialization plugin");
            }

            var identity = docService.Resolve(uri, cancelToken);
            // Resolve gets the token but may ignore it, so cancellation is checked again before
            // any query parsing or opening.
            cancelToken.ThrowIfCancellationRequested();
            var query = UriUtils.GetQueryParts(uri);

            var mode = string.Empty;
            if (query.ContainsKey("$mode"))
            {
                mode = query["$mode"];
            }

            // Only the key's presence counts. For "?$mode=edit&$readonly=1&tab=2" the mode is
            // "edit", the identity becomes read-only, and the parameters are {tab: "2"}.
            if (query.ContainsKey("$readonly"))
            {
                identity.IsReadOnly = true;
            }

            var parameters = query.Where(part => !part.Key.StartsWith("$", StringComparison.Ordinal))
                                  .ToDictionary(x => x.Key, x => x.Value);

            var result = await docService.OpenDocument(identity, mode, parameters, context, cancelToken);

            // The new document must be registered so that its dirty changes, save prompts and
            // closing are tracked.
            this.RegisterDocument(result);
            return result;
        }

        /// <summary>
        /// Register a document with the <code>DocumentManager</code>.
        /// </summary>
        /// <param name="document">The document being registered with the manager</param>
        /// <exception cref="ArgumentNullException">
        /// If <paramref name="document"/> or <code>document.Identity</code> equals <code>null</code>.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// The document was attempted to be registered a second time.
        /// </exception>
        public void RegisterDocument(IDocument document)
        {
            ThrowHelper.ThrowIfArgumentNull(document, "document");
            ThrowHelper.ThrowIfArgumentNull(document.Identity, "document.Identity");

            // Compares document instances, not URIs.
            if (this.openDocuments.Contains(document))
            {
                ThrowHelper.ThrowInvalidOperation("Document is already registered");
            }

            // Attached before the document is added, and detached again in CloseDocument.
            document.PropertyChanged += this.OnDocumentChanged;

            this.openDocuments.Add(document);
            this.DocumentOpened.Raise(this, new DocumentEventArgs(document));
        }

        public Task<IError> Save(IDocument document)
        {
            return this.Save(document, null);
        }

        /// <summary>
        /// DocumentSaving is raised before the service lookup, so listeners see it even when the
        /// lookup then throws because no service matches the scheme. DocumentSaved follows only
        /// when the returned IError reports no error.
        /// </summary>
        public async Task<IError> Save(IDocument document, object context)
        {
            ThrowHelper.ThrowIfArgumentNull(document, "document");

            this.DocumentSaving.Raise(this, new DocumentEventArgs(document));
            var documentService = this.GetDocumentService(document.Identity.Uri.Scheme);
            ThrowHelper.ThrowIfArgumentNull(documentService, "documentService");

            var result = await documentService.Save(document, context);
            if (!result.HasError())
            {
                this.DocumentSaved.Raise(this, new DocumentEventArgs(document));
            }

            return result;
        }

        /// <summary>
        /// Follows the same event order as Save but calls the service's SaveAs.
        /// </summary>
        public async Task<IError> SaveAs(IDocument document)
        {
            ThrowHelper.ThrowIfArgumentNull(document, "document");

            this.DocumentSaving.Raise(this, new DocumentEventArgs(document));

            var documentService = this.GetDocumentService(document.Identity.Uri.Scheme);
            ThrowHelper.ThrowIfArgumentNull(documentService, "documentService");

            var result = await documentService.SaveAs(document);
            if (!result.HasError())
            {
                this.DocumentSaved.Raise(this, new DocumentEventArgs(document));
            }

            return result;
        }

        /// <summary>
        /// DocumentDiscarding is always raised. DocumentDiscarded follows only when the service's
        /// Discard reports no error.
        /// </summary>
        public async Task<IError> Discard(IDocument document)
        {
            ThrowHelper.ThrowIfArgumentNull(document, "document");

            this.DocumentDiscarding.Raise(this, new DocumentEventArgs(document));

            var documentService = this.GetDocumentService(document.Identity.Uri.Scheme);
            ThrowHelper.ThrowIfArgumentNull(documentService, "documentService");

            var result = await documentService.Discard(document);
            if (!result.HasError())
            {
                this.DocumentDiscarded.Raise(this, new DocumentEventArgs(document));
            }

            return result;
        }

        public IDocumentService GetDocumentService(string scheme)
        {
            ThrowHelper.ThrowIfArgumentNull(scheme, "scheme");

            IDocumentService result;
            // Returns null for an unknown scheme instead of throwing.
            return this.documentServiceCatalog.TryGetValue(scheme.ToUpperInvariant(), out result) ? result : null;
        }

        /// <summary>
        /// A dirty document gets a save prompt without a cancel option first. DocumentClosed is
        /// raised and the document is disposed even when it was never registered with this manager.
        /// </summary>
        public void CloseDocument(IDocument document)
        {
            ThrowHelper.ThrowIfArgumentNull(document, "document");

            if (document.IsDirty)
            {
                this.PromptToSaveDocument(document, false);
            }

            if (this.openDocuments.Contains(document))
            {
                document.PropertyChanged -= this.OnDocumentChanged;
                this.openDocuments.Remove(document);
            }
            this.DocumentClosed.Raise(this, new DocumentEventArgs(document));

            document.Dispose();
        }

        /// <summary>
        /// Prompts to save all dirty documents.
        /// </summary>
        /// <param name="isCancellable">
        /// A <code>bool</code> value that if <code>true</code>, allows the Save dialog to be cancellable.
        /// </param>
        /// <returns>
        /// A <code>bool</code> value that indicates whether or not it is safe to close the application.
        /// It is safe to close the application when this value is <code>true</code>.
        /// It is not safe to close the application this value is <code>False</code>.
        /// It also indicates that the user cancelled the application from closing.
        /// </returns>
        public bool PromptToSaveDocuments(bool isCancellable)
        {
            // Iterates over a copy so that changes to openDocuments during a prompt do not break
            // the enumeration. The first cancelled prompt stops the loop, and later dirty
            // documents are not prompted.
            foreach (var doc in this.openDocuments.ToList())
            {
                if (doc.IsDirty)
                {
                    if (!this.PromptToSaveDocument(doc, isCancellable))
                    {
                        // User cancelled, don't close the app
                        return false;
                    }
                }
            }

            // All documents are saved or don't need saving
            return true;
        }

        /// <summary>
        /// Project change events of type FieldsModified leave documents open. Any other change
        /// closes every document whose identity has CloseOnActiveProjectChanged set.
        /// </summary>
        private void OnActiveProjectChanged(IProjectChangedEvent activeProjectChangedEvent)
        {
            if (activeProjectChangedEvent.EventType == ProjectChangedEventType.FieldsModified)
            {
                return;
            }

            // The array snapshot is needed because CloseDocument removes entries from
            // openDocuments, and changing a List while enumerating it would throw.
            var documentsToClose = this.OpenDocuments.Where(d => d.Identity.CloseOnActiveProjectChanged).ToArray();
            foreach (var document in documentsToClose)
            {
                this.CloseDocument(document);
            }
        }

        /// <summary>
        /// Recomputes only when the sender's flag differs from the manager's. For example, with two
        /// dirty documents, saving one gives sender false and manager true, so Any is evaluated and
        /// still returns true because of the other document.
        /// </summary>
        private void OnDocumentChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsDirty")
            {
                var doc = (IDocument)sender;
                if (this.IsDirty != doc.IsDirty)
                {
                    this.IsDirty = this.OpenDocuments.Any(d => d.IsDirty);
                }
            }
        }

        private void OnLocationChanging(object sender, LocationChangingEventArgs e)
        {
            // A prompt is considered when either location is missing or the content URI changes.
            // Moves inside the same content are ignored.
            if (e.Previous == null || e.Next == null || (e.Previous.ContentUri != e.Next.ContentUri))
            {
                var document = e.Previous == null ? null : this.OpenDocuments.FirstOrDefault(d => d.Identity.Uri == e.Previous.ContentUri);
                if (document != null && document.IsDirty)
                {
                    // A cancel in the cancellable prompt cancels the navigation, so the dirty
                    // document stays in view.
                    e.IsCancelled = !this.PromptToSaveDocument(document, true);
                }
            }
        }

        /// <summary>
        /// Returns false only when the dialog returns "CancelButton". Any other answer counts as
        /// allowed to continue.
        /// </summary>
        private bool PromptToSaveDocument(IDocument documentToSave, bool isCancellable)
        {
            var result = this.dialogService.DisplayModalDialog(new ConfirmSaveFileDialog(this, documentToSave, isCancellable));

            // Logic to determine if it's safe to shutdown
            return result == "CancelButton" ? false : true;
        }
    }
}
