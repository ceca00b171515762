/*
 * Records what a cached visual template was built from (its guid, a digest of its XML and a
 * version guid for each library item reference) and moves that record to and from XML. Create
 * builds it from a live template, and LoadFrom parses metadata.xml or an element already in
 * memory. The SaveTo pair writes the layout LoadFrom reads, and Equals tells whether a stored
 * record still matches a new one.
 */
namespace JaldeMex.CtDraw.Composition
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.XPath;

    using JaldeMex.CtDraw.Composition.Model;

    internal sealed class VisualTemplateMetadata : IVisualTemplateMetadata, IEquatable<IVisualTemplateMetadata>
    {
        private const string MetadataFileName = "metadata.xml";
        private const string TemplateCacheElement = "TemplateMetadata";
        private const string TemplateIdAttribute = "TemplateId";
        private const string DigestAttribute = "Digest";
        private const string SignaturesElement = "Signatures";
        private const string LibraryItemVersionsElement = "LibraryItemVersions";

        public VisualTemplateMetadata(Guid templateId, string digest, IReadOnlyDictionary<ICtLibraryItemReference, Guid> libraryItemVersions)
        {
            this.TemplateId = templateId;
            this.Digest = digest;
            this.LibraryItemVersions = libraryItemVersions;
        }

        public Guid TemplateId { get; private set; }

        public string Digest { get; private set; }

        public IReadOnlyDictionary<ICtLibraryItemReference, Guid> LibraryItemVersions { get; private set; }

        public static IVisualTemplateMetadata Create(IVisualTemplate newTemplate, IReadOnlyDictionary<ICtLibraryItemReference, Guid> libraryItemVersions)
        {
            // The digest covers the template document's root element, and the template's own Guid
            // becomes the record's id.
            string templateDigest = XmlHelper.GetDigest(newTemplate.TemplateDocument.Root);
            return new VisualTemplateMetadata(newTemplate.Guid, templateDigest, libraryItemVersions);
        }

        public static IVisualTemplateMetadata LoadFrom(Guid templateId, string metadataFilePath)
        {
            // SetBaseUri is needed as is used by the exceptions to indicate the file if something wrong happen whilst parsing the file
            // SetLineInfo is needed as is used by the exceptions to indicate the line if something wrong happen whilst parsing the file
            XDocument metadataDocument = SecureXDocument.Load(Path.Combine(metadataFilePath, MetadataFileName), LoadOptions.SetBaseUri | LoadOptions.SetLineInfo);

            XElement metadataRootElement = metadataDocument.Root;
            return LoadFrom(metadataRootElement);
        }

        public static IVisualTemplateMetadata LoadFrom(XElement rootElement)
        {
            XAttribute templateIdAttribute = rootElement.Attribute(TemplateIdAttribute);
            if (templateIdAttribute == null)
            {
                throw new VisualTemplateMetadataException($"'{TemplateIdAttribute}' attribute is missing.", rootElement);
            }

            // A value that is not a valid guid string makes the Guid constructor throw a
            // FormatException rather than a VisualTemplateMetadataException.
            Guid templateId = new Guid(templateIdAttribute.Value);

            // Casting the attribute to string yields null when it is absent, so a missing Digest
            // attribute and an empty one both fall through to the signature lookup below.
            string digest = (string)rootElement.Attribute(DigestAttribute);
            if (string.IsNullOrEmpty(digest))
            {
                // Only the first child of the Signatures element is examined; if Signatures is
                // absent or has no children, the null-conditional leaves this null and the digest
                // stays unset.
                XElement signaturesElement = rootElement.Element(SignaturesElement)?.Elements().FirstOrDefault();
                if (signaturesElement != null)
                {
                    var manager = new XmlNamespaceManager(new NameTable());
                    // XPath has no default namespace, so the child's default namespace is bound to
                    // the prefix ns to let the path below match its namespaced descendants.
                    manager.AddNamespace("ns", signaturesElement.GetDefaultNamespace().NamespaceName);
                    // Follows the XML Signature layout SignedInfo, Reference, DigestValue; the
                    // text of the first matching element is taken, or null when no such path
                    // exists.
                    digest = signaturesElement.XPathSelectElement("./ns:SignedInfo/ns:Reference/ns:DigestValue", manager)?.Value;
                }

                if (string.IsNullOrEmpty(digest))
                {
                    throw new VisualTemplateMetadataException($"Could not locate '{DigestAttribute}' value.", rootElement);
                }
            }

            XElement libraryItemVersionsElement = rootElement.Element(LibraryItemVersionsElement);
            if (libraryItemVersionsElement == null)
            {
                throw new VisualTemplateMetadataException($"'{LibraryItemVersionsElement}' element is missing.", rootElement);
            }

            // Each child becomes a LibraryItemVersionCache that is both the key, seen as a library
            // item reference, and the source of its Version; two children equal under
            // LibraryItemReferenceComparer make ToDictionary throw an ArgumentException.
            var libraryItemVersions = libraryItemVersionsElement.Elements()
                .Select(x => LibraryItemVersionCache.FromXElement(x))
                .ToDictionary(
                    cache => (ICtLibraryItemReference)cache,
                    cache => cache.Version,
                    LibraryItemReferenceComparer.Instance);

            return new VisualTemplateMetadata(templateId, digest, libraryItemVersions);
        }

        public static void SaveTo(IVisualTemplateMetadata metadata, string basePath)
        {
            XElement libraryItemVersionsElement = new XElement(LibraryItemVersionsElement);
            foreach (var libraryItem in metadata.LibraryItemVersions.Keys)
            {
                libraryItemVersionsElement.Add(LibraryItemVersionCache.ToXElement(libraryItem, metadata.LibraryItemVersions[libraryItem]));
            }

            // The root is named TemplateMetadata and filled by the element overload, so the saved
            // metadata.xml has the layout the element LoadFrom expects.
            var rootElement = new XElement(TemplateCacheElement);
            SaveTo(metadata, rootElement);

            var doc = new XDocument(rootElement);

            string filename = Path.Combine(basePath, MetadataFileName);
            doc.Save(filename);
        }

        public static void SaveTo(IVisualTemplateMetadata metadata, XElement rootElement)
        {
            XElement libraryItemVersionsElement = new XElement(LibraryItemVersionsElement);
            foreach (var libraryItem in metadata.LibraryItemVersions.Keys)
            {
                libraryItemVersionsElement.Add(LibraryItemVersionCache.ToXElement(libraryItem, metadata.LibraryItemVersions[libraryItem]));
            }

            // The guid is written in its default string form, which the Guid constructor in
            // LoadFrom parses back; a null Digest would make the XAttribute constructor throw.
            rootElement.Add(new XAttribute(TemplateIdAttribute, metadata.TemplateId));
            rootElement.Add(new XAttribute(DigestAttribute, metadata.Digest));
            rootElement.Add(libraryItemVersionsElement);
        }

        public bool Equals(IVisualTemplateMetadata other)
        {
            if (other == null || this.TemplateId != other.TemplateId || this.Digest != other.Digest)
            {
                return false;
            }

            foreach (ICtLibraryItemReference itemId in this.LibraryItemVersions.Keys)
            {
                Guid version = this.LibraryItemVersions[itemId];
                Guid otherVersion;
                // The lookup goes through the other record's dictionary, so that dictionary's key
                // comparer decides which reference matches.
                if (!other.LibraryItemVersions.TryGetValue(itemId, out otherVersion))
                {
                    return false;
                }

                if (version != otherVersion)
                {
                    return false;
                }
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var other = obj as IVisualTemplateMetadata;
            return other != null && this.Equals(other);
        }

        public override int GetHashCode()
        {
            // Every instance returns the same hash, which stays consistent with Equals whatever
            // the dictionary holds; hashed collections then rely on Equals to tell records apart.
            return 1;
        }
    }
}
