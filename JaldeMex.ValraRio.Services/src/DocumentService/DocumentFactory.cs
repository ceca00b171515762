using JaldeMex.Common.ThrowHelper;
using System;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    /// <summary>
    /// Creates document instances of the specified type.
    /// </summary>
    /// <typeparam name="T">The document type to create.</typeparam>
    internal class DocumentFactory<T> : IDocumentFactory where T : IDocument
    {
        /// <summary>
        /// Creates a new document for the specified identity.
        /// </summary>
        /// <param name="identity">The document identity.</param>
        /// <param name="serviceProvider">The service provider.</param>
        /// <returns>The new document.</returns>
        public IDocument CreateNewDocument(IDocumentIdentity identity, IServiceProvider serviceProvider)
        {
            // Only the identity is checked; a null service provider is passed through to the
            // constructor.
            ThrowHelper.ThrowIfArgumentNull(identity, "identity");

            var arguments = new object[] { identity, serviceProvider };
            // T must have a public constructor taking (IDocumentIdentity, IServiceProvider) in
            // that order, or this throws at run time rather than at compile time.
            return (T)Activator.CreateInstance(typeof(T), arguments);
        }
    }
}
