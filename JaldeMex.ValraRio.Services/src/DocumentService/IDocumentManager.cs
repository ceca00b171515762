/*
 * Exposes the set of open documents, the operations that open, save, save as, discard and close
 * them, and events named for each of these stages. OpenDocument starts from a Uri, whereas each
 * IDocumentService works from a resolved IDocumentIdentity.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    public interface IDocumentManager
    {       
        event EventHandler<DocumentEventArgs> DocumentOpened;

        event EventHandler<DocumentEventArgs> DocumentClosed;

        event EventHandler<IsDirtyChangedEventArgs> IsDirtyChanged;

        event EventHandler<DocumentEventArgs> DocumentDiscarding;

        event EventHandler<DocumentEventArgs> DocumentDiscarded;

        event EventHandler<DocumentEventArgs> DocumentSaving;

        event EventHandler<DocumentEventArgs> DocumentSaved;

        IEnumerable<IDocument> OpenDocuments { get; }

        /// <summary>
        /// Returns true if any open document has been modified
        /// </summary>
        bool IsDirty { get; }

        /// <summary>
        /// The Uri query may carry values that UriUtils.GetQueryParts splits into a dictionary,
        /// including keys such as DocumentParameters.ModeQueryLabel.
        /// </summary>
        Task<IDocument> OpenDocument(Uri uri, object context, CancellationToken cancelToken);

        void RegisterDocument(IDocument document);

        Task<IError> Save(IDocument document);

        Task<IError> Save(IDocument document, object context);

        Task<IError> SaveAs(IDocument document);

        void CloseDocument(IDocument document);

        Task<IError> Discard(IDocument document);

        /// <summary>
        /// Takes the same kind of value that each IDocumentService exposes as Scheme.
        /// </summary>
        IDocumentService GetDocumentService(string scheme);

        bool PromptToSaveDocuments(bool isCancellable);
    }
}
