using System;
using System.Xml.Linq;

using JaldeMex.CtDraw.Composition.Model;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// Represents the version of used library item.
    /// </summary>
    internal sealed class LibraryItemVersionCache : ICtLibraryItemReference
    {
        #region Private Fields

        /// <summary>
        /// Name of the element written by ToXElement; FromXElement never checks an element's name,
        /// so it only matters when writing.
        /// </summary>
        private const string ItemVersionElement = "ItemVersion";

        private const string ProjectAttribute = "Project";

        private const string LibraryAttribute = "Library";

        private const string ItemAttribute = "Item";

        /// <summary>
        /// Version is a child element, not an attribute, so FromXElement reads it with Element
        /// rather than Attribute.
        /// </summary>
        private const string VersionElement = "Version";

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LibraryItemVersionCache"/> class.
        /// </summary>
        /// <param name="reference">
        /// The library item reference.
        /// </param>
        /// <param name="version">
        /// The version of the referenced library item.
        /// </param>
        public LibraryItemVersionCache(ICtLibraryItemReference reference, Guid version)
        {
            // The three names are copied once, so later changes to the passed reference do not
            // reach this instance.
            this.Project = reference.Project;
            this.Library = reference.Library;
            this.Item = reference.Item;
            this.Version = version;
        }

        #endregion Public Constructors

        #region Private Constructors

        /// <summary>
        /// Used only by FromXElement, which fills every property before returning or throws, so no
        /// half-filled instance escapes.
        /// </summary>
        private LibraryItemVersionCache()
        {
        }

        #endregion Private Constructors

        #region Public Properties

        /// <summary>
        /// Gets the project name of the reference.
        /// </summary>
        public string Project { get; private set; }

        /// <summary>
        /// Gets the library name of the reference.
        /// </summary>
        public string Library { get; private set; }

        /// <summary>
        /// Gets the library item name of the refence.
        /// </summary>
        public string Item { get; private set; }

        /// <summary>
        /// Gets the version of the reference.
        /// </summary>
        public Guid Version { get; private set; }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Builds a new instance of the type from the specified XML element.
        /// </summary>
        /// <param name="element">
        /// The specified XML element.
        /// </param>
        /// <returns>
        /// A new instance of the type.
        /// </returns>
        public static LibraryItemVersionCache FromXElement(XElement element)
        {
            // Attributes are checked in the order Project, Library, Item, then Version, and the
            // first missing one is the one reported.
            LibraryItemVersionCache result = new LibraryItemVersionCache();
            XAttribute projectAttribute = element.Attribute(ProjectAttribute);
            if (projectAttribute == null)
            {
                throw new VisualTemplateMetadataException(string.Format("'{0}' Attribute is missing.", ProjectAttribute), element);
            }

            // An attribute that is present but empty is accepted and gives an empty name; only a
            // missing attribute is an error.
            result.Project = projectAttribute.Value;

            XAttribute libraryAttribute = element.Attribute(LibraryAttribute);
            if (libraryAttribute == null)
            {
                throw new VisualTemplateMetadataException(string.Format("'{0}' Attribute is missing.", LibraryAttribute), element);
            }

            result.Library = libraryAttribute.Value;

            XAttribute itemAttribute = element.Attribute(ItemAttribute);
            if (itemAttribute == null)
            {
                throw new VisualTemplateMetadataException(string.Format("'{0}' Attribute is missing.", ItemAttribute), element);
            }

            result.Item = itemAttribute.Value;

            XElement versionElement = element.Element(VersionElement);
            if (versionElement == null)
            {
                throw new VisualTemplateMetadataException(string.Format("'{0}' Element is missing.", VersionElement), element);
            }

            Guid version;
            // Guid.TryParse accepts the usual GUID text forms, such as 32 hex digits with or
            // without hyphens and braces, so a hand-edited value in any of them still loads.
            if (Guid.TryParse(versionElement.Value, out version) == false)
            {
                // The context is the Version element rather than the whole record, so the error
                // points at the bad value.
                throw new VisualTemplateMetadataException(string.Format("The element value '{0}' does not represent a GUID.", versionElement.Value), versionElement);
            }

            result.Version = version;

            return result;
        }

        /// <summary>
        /// Gets a XML element representation of the type.
        /// </summary>
        /// <param name="reference">
        /// A specified library item reference.
        /// </param>
        /// <param name="version">
        /// The version of the library item reference.
        /// </param>
        /// <returns>
        /// A <see cref="XElement"/> instance.
        /// </returns>
        public static XElement ToXElement(ICtLibraryItemReference reference, Guid version)
        {
            // The result has the shape FromXElement expects, so a written record reads back to the
            // same names and version.
            XElement result = new XElement(ItemVersionElement);
            result.Add(new XAttribute(ProjectAttribute, reference.Project),
                new XAttribute(LibraryAttribute, reference.Library),
                new XAttribute(ItemAttribute, reference.Item),
                new XElement(VersionElement, version));

            return result;
        }

        #endregion Public Methods
    }
}
