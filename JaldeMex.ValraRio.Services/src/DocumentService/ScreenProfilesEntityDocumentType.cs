using System.Collections.Generic;
using System.Linq;
using ArchestrA.Visualization.Client.Application;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    /// <summary>
    /// A document type class for the Screen Profile document view.
    /// </summary>
    class ScreenProfilesEntityDocumentType : IDocumentType
    {
        private DocumentFactory<ScreenProfilesEntityDocument> factory;
        public IDocumentFactory Factory
        {
            get
            {
                return factory ?? (factory = new DocumentFactory<ScreenProfilesEntityDocument>());
            }
        }

        /// <summary>
        /// Gets the supported view mode for the Screen Profile document
        /// </summary>
        public IEnumerable<string> SupportedModes
        {
            get { return Enumerable.Empty<string>(); }
        }

        /// <summary>
        /// Gets the default view mode for the Screen Profile document
        /// </summary>
        public string DefaultMode
        {
            get { return null; }
        }

        /// <summary>
        /// Gets the extension type name
        /// </summary>
        public string ExtensionTypeName
        {
            // Shares the repository entity extension name, so it is registered under the same key
            // as the base entity document type.
            get { return "RepositoryEntityDocumentType"; }
        }

        public object GetContextFromParameters(IDictionary<string, string> parameters)
        {
            return null;
        }
    }
}
