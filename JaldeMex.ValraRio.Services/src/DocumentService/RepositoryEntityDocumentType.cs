using ArchestrA.Visualization.Client.Application;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    /// <summary>
    /// Represents a repository entity document type.
    /// </summary>
    internal class RepositoryEntityDocumentType : IDocumentType, IExtension
    {
        #region Fields

        /// <summary>
        /// The document factory to be used when instantiating <see cref="IDocument"/> instances.
        /// </summary>
        private DocumentFactory<RepositoryEntityDocument> factory;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the instance document factory.
        /// </summary>
        /// <value>
        /// An instance of <see cref="IDocumentFactory"/>.
        /// </value>
        public IDocumentFactory Factory
        {
            get
            {
                // The factory is created on first read and then reused, so every document of this
                // type comes from one factory instance.
                return this.factory ?? (this.factory = new DocumentFactory<RepositoryEntityDocument>());
            }
        }

        /// <summary>
        /// Gets the collection of supported mode names.
        /// </summary>
        /// <value>
        ///   Empty for no mode support.
        /// </value>
        public IEnumerable<string> SupportedModes
        {
            // An empty list tells callers this document type has no modes to switch between.
            get { return Enumerable.Empty<string>(); }
        }

        /// <summary>
        /// Gets the name of the default mode.
        /// </summary>
        /// <value>
        ///   Null for no mode support.
        /// </value>
        public string DefaultMode
        {
            // Null pairs with the empty mode list above; callers must not assume a default mode
            // exists.
            get { return null; }
        }

        /// <summary>
        /// Gets the type name of the extension.
        /// </summary>
        public string ExtensionTypeName
        {
            get { return "RepositoryEntityDocumentType"; }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the context for the type defined by the parameters.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <returns>The context object.</returns>
        public object GetContextFromParameters(IDictionary<string, string> parameters)
        {
            // No context is derived from URI parameters for this type, whatever the parameters
            // hold.
            return null;
        }
        #endregion
    }
}
