/*
 * A document backend for one URI scheme: Resolve turns a Uri into an IDocumentIdentity, and
 * OpenDocument opens that identity in a given mode with parameters and a context.
 */
using JaldeMex.SCADASystem;
using System;
using System.Collections.Generic;
using System.Threading;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    public interface IDocumentService
    {
        string Scheme { get; }

        IDocument CreateNewDocument(IDocumentType documentType);

        /// <summary>
        /// The parameters argument has the dictionary shape that UriUtils.GetQueryParts returns.
        /// </summary>
        System.Threading.Tasks.Task<IDocument> OpenDocument(IDocumentIdentity documentIdentity, string mode, IDictionary<string, string> parameters, object context, CancellationToken cancelToken);

        System.Threading.Tasks.Task<IError> Save(IDocument document, object context);

        System.Threading.Tasks.Task<IError> SaveAs(IDocument document);

        System.Threading.Tasks.Task<IError> Discard(IDocument document);

        bool CanSaveAs(IDocumentIdentity identity);

        IDocumentIdentity Resolve(Uri uri, CancellationToken cancelToken);

        IEnumerable<Uri> BrowseForOpenIdentity();
    }
}
