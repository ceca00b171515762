using System;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    /// <summary>
    /// Creates documents.
    /// </summary>
    public interface IDocumentFactory
    {
        /// <summary>
        /// Creates a new document for the specified identity.
        /// </summary>
        /// <param name="identity">The document identity.</param>
        /// <param name="serviceProvider">The service provider.</param>
        /// <returns>The new document.</returns>
        IDocument CreateNewDocument(IDocumentIdentity identity, IServiceProvider serviceProvider);
    }
}
