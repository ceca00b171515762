/*
 * Represents one cached composition template kept in its own subfolder of a store directory,
 * together with its metadata and an accessor for composition instances. Caches come from three
 * static factories. CreateNew builds metadata from a template and library item versions.
 * LoadFromDisk reads the saved template XML and metadata back and turns each listed load, parse or
 * metadata failure into a LoadCacheException. CreateInvalidCache returns an object that reports
 * IsValid false and throws its stored exception from template, metadata and write members. Folder
 * and file names are both derived from the template Guid in fixed formats, so the factories, the
 * accessor and WriteToDisk all address the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using JaldeMex.CtDraw.Composition.Model;
using JaldeMex.CtDraw.Composition.VisualTemplate;
using JaldeMex.Common.RequestQueue;
using System.Xml;
using System.Xml.Linq;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// IsValid is always true for this class; InstanceAccessor is assigned only by the factories
    /// after construction, so the private constructor alone leaves it null.
    /// </summary>
    internal sealed class CompositionCache : ICompositionCache
    {
        /// <summary>
        /// Last segment of CachedCtmLibraryReference, shared with InvalidCompositionCache so both
        /// build references of the same shape.
        /// </summary>
        private const string CachedCtmLibraryName = "cache";
        private readonly DirectoryInfo storeDirectory;
        private readonly IVisualTemplateMetadata metadata;

        /// <summary>
        /// Braced "B" form of the template Guid: 32 hex digits with hyphens inside braces.
        /// </summary>
        private readonly string cacheFolderName;

        /// <summary>
        /// "N" form of the Guid (32 hex digits, no hyphens or braces) followed by ".xml".
        /// </summary>
        private readonly string copiedTemplateFileName;

        /// <summary>
        /// Both names are derived from the template's own Guid, so a cache's folder is always keyed
        /// by the id of the template it holds.
        /// </summary>
        private CompositionCache(DirectoryInfo storeDirectory, IVisualTemplate visualTemplate, IVisualTemplateMetadata metadata)
        {
            this.storeDirectory = storeDirectory;
            this.VisualTemplate = visualTemplate;
            this.metadata = metadata;

            cacheFolderName = GetCacheFolderName(visualTemplate.Guid);

            copiedTemplateFileName = GetCopiedTemplateFileName(visualTemplate.Guid);
        }

        public Guid Id => VisualTemplate.Guid;
        public string Name => VisualTemplate.Name;
        public bool IsValid => true;
        public IVisualTemplate VisualTemplate { get; private set; }
        /// <summary>
        /// Built as storeName\{guid}\cache with literal backslashes rather than Path.Combine, and
        /// relative to the store's parent rather than a full path.
        /// </summary>
        public string CachedCtmLibraryReference => $"{storeDirectory.Name}\\{cacheFolderName}\\{CachedCtmLibraryName}";
        public IVisualTemplateMetadata Metadata => metadata;

        public ICompositionInstanceAccessor InstanceAccessor { get; private set; }

        /// <summary>
        /// Nothing is written to disk here; the folder and files appear only when WriteToDisk is
        /// called on the returned cache.
        /// </summary>
        public static ICompositionCache CreateNew(
            DirectoryInfo storeDirectory,
            IVisualTemplate visualTemplate,
            ICtLayout layout,
            IReadOnlyDictionary<ICtLibraryItemReference, Guid> libraryItemVersions)
        {
            IVisualTemplateMetadata metadata = VisualTemplateMetadata.Create(visualTemplate, libraryItemVersions);

            var compositionCache = new CompositionCache(storeDirectory, visualTemplate, metadata);

            // The accessor reuses the cacheFolderName the constructor derived, so it points at the
            // same storeDirectory\{guid} folder that WriteToDisk creates.
            var requestQueue = RequestQueueManager.Instance.GetBackgroundRequestQueue(nameof(CompositionCacheSystem));
            compositionCache.InstanceAccessor = new CompositionInstanceAccessor(requestQueue, Path.Combine(storeDirectory.FullName, compositionCache.cacheFolderName), 
                visualTemplate.Guid, layout);

            return compositionCache;
        }

        /// <summary>
        /// Loads in three stages (template XML, template parse, metadata). Each failure becomes a
        /// LoadCacheException carrying the id and as much of the name as is known: empty after an
        /// XML or file error, peeked from the document after a parse error, and the parsed template
        /// name after a metadata error.
        /// </summary>
        public static ICompositionCache LoadFromDisk(DirectoryInfo storeDirectory, Guid id, ICtLibraryInfo ctLibInfo, ICtLayout layout)
        {
            string cacheFolderName = GetCacheFolderName(id);
            string templateFileName = GetCopiedTemplateFileName(id);

            string copiedTemplateFilePath = Path.Combine(storeDirectory.FullName, cacheFolderName, templateFileName);
            string cacheFolderPath = Path.Combine(storeDirectory.FullName, cacheFolderName);

            XDocument templateDocument;
            IVisualTemplate template;
            IVisualTemplateMetadata metadata;

            try
            {
                // SetBaseUri and SetLineInfo keep the file location and line positions on the
                // loaded nodes.
                templateDocument = SecureXDocument.Load(copiedTemplateFilePath, LoadOptions.SetBaseUri | LoadOptions.SetLineInfo);
            }
            catch (XmlException exception)
            {
                // Every message in this method is formatted with the id, the inner message and a
                // newline character as arguments.
                throw new LoadCacheException(
                    string.Format(Resources.ErrorMessage_ExceptionOnLoadingCachedTemplate, id, exception.Message, '\n'),
                    exception, id, string.Empty);
            }
            catch (IOException exception)
            {
                throw new LoadCacheException(
                    string.Format(Resources.ErrorMessage_ExceptionOnLoadingCachedTemplate, id, exception.Message, '\n'),
                    exception, id, string.Empty);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new LoadCacheException(
                    string.Format(Resources.ErrorMessage_ExceptionOnLoadingCachedTemplate, id, exception.Message, '\n'),
                    exception, id, string.Empty);
            }

            try
            {
                template = TemplateParser.Parse(templateDocument, ctLibInfo);
            }
            catch (VisualTemplateException exception)
            {
                // The name is peeked so the error can still identify the template even though the
                // full parse failed; if peeking fails too, the name is empty.
                if (!TemplateParser.TryPeekTemplateName(templateDocument, out string visualTemplateName))
                {
                    visualTemplateName = string.Empty;
                }
                throw new LoadCacheException(
                    string.Format(Resources.ErrorMessage_ExceptionOnLoadingCachedTemplate, id, exception.Message, '\n'),
                    exception, id, visualTemplateName);
            }

            try
            {
                // Metadata is read from the cache folder, separately from the template file; from
                // here on template.Name is available for error reporting.
                metadata = VisualTemplateMetadata.LoadFrom(id, cacheFolderPath);
            }
            catch (XmlException exception)
            {
                throw new LoadCacheException(
                    string.Format(Resources.ErrorMessage_ExceptionOnLoadingCacheMetadata, id, exception.Message, '\n'),
                    exception, id, template.Name);
            }
            catch (IOException exception)
            {
                throw new LoadCacheException(
                    string.Format(Resources.ErrorMessage_ExceptionOnLoadingCacheMetadata, id, exception.Message, '\n'),
                    exception, id, template.Name);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new LoadCacheException(
                    string.Format(Resources.ErrorMessage_ExceptionOnLoadingCacheMetadata, id, exception.Message, '\n'),
                    exception, id, template.Name);
            }
            catch (VisualTemplateMetadataException exception)
            {
                throw new LoadCacheException(
                    string.Format(Resources.ErrorMessage_ExceptionOnLoadingCacheMetadata, id, exception.Message, '\n'),
                    exception, id, template.Name);
            }

            var compositionCache = new CompositionCache(storeDirectory, template, metadata);

            var requestQueue = RequestQueueManager.Instance.GetBackgroundRequestQueue(nameof(CompositionCacheSystem));
            // The accessor is built exactly as in CreateNew, so loaded and newly created caches
            // share the same queue and folder layout.
            compositionCache.InstanceAccessor = new CompositionInstanceAccessor(requestQueue, Path.Combine(storeDirectory.FullName, 
                compositionCache.cacheFolderName), id, layout);

            return compositionCache;
        }

        /// <summary>
        /// The accessor still points at storeDirectory\{id}, so instance lookups keep working on an
        /// invalid cache while template, metadata and WriteToDisk throw reasonForBeingInvalid.
        /// </summary>
        public static ICompositionCache CreateInvalidCache(Guid id, string name, InvalidCacheStoreException reasonForBeingInvalid, DirectoryInfo storeDirectory, ICtLayout layout)
        {
            var requestQueue = RequestQueueManager.Instance.GetBackgroundRequestQueue(nameof(CompositionCacheSystem));
            var instanceAccessor = new CompositionInstanceAccessor(requestQueue, Path.Combine(storeDirectory.FullName, GetCacheFolderName(id)), id, layout);
            return new InvalidCompositionCache(id, name, storeDirectory, reasonForBeingInvalid, instanceAccessor);
        }

        /// <summary>
        /// Invariant culture keeps the folder name identical on every machine.
        /// </summary>
        public static string GetCacheFolderName(Guid id)
        {
            return id.ToString("B", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// CreateSubdirectory returns the existing folder if it is already there, so an update
        /// overwrites the template file and metadata in place. The template XML is saved before the
        /// metadata.
        /// </summary>
        public void WriteToDisk()
        {
            DirectoryInfo newTemplateCacheDirInfo = storeDirectory.CreateSubdirectory(cacheFolderName);

            string newTemplateFilePath = Path.Combine(newTemplateCacheDirInfo.FullName, copiedTemplateFileName);
            // SaveOptions.None writes indented XML.
            VisualTemplate.TemplateDocument.Save(newTemplateFilePath, SaveOptions.None);

            VisualTemplateMetadata.SaveTo(metadata, newTemplateCacheDirInfo.FullName);
        }


        private static string GetCopiedTemplateFileName(Guid id)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}.xml", id.ToString("N", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Id, Name, the library reference and the accessor stay usable, so a failed cache can
        /// still be listed and its instances queried.
        /// </summary>
        private sealed class InvalidCompositionCache : ICompositionCache
        {
            private readonly InvalidCacheStoreException reasonForBeingInvalid;
            public InvalidCompositionCache(Guid id, string name, DirectoryInfo storeDirectory, InvalidCacheStoreException reasonForBeingInvalid, ICompositionInstanceAccessor instanceAccessor)
            {
                Id = id;
                Name = name;
                // Guid formatting ignores culture, so this matches the braced name from
                // GetCacheFolderName.
                CachedCtmLibraryReference = $"{storeDirectory.Name}\\{Id.ToString("B")}\\{CachedCtmLibraryName}";
                this.reasonForBeingInvalid = reasonForBeingInvalid;
                InstanceAccessor = instanceAccessor;
            }

            public Guid Id { get; private set; }
            public string Name { get; private set; }
            public bool IsValid => false;

            public ICompositionInstanceAccessor InstanceAccessor { get; private set; }

            /// <summary>
            /// Every template-dependent getter throws, so callers check IsValid first, as
            /// TryGetAllCachesFromProject does when it filters.
            /// </summary>
            public IVisualTemplate VisualTemplate => throw reasonForBeingInvalid;
            public string CachedCtmLibraryReference { get; private set; }
            public IVisualTemplateMetadata Metadata => throw reasonForBeingInvalid;

            public void WriteToDisk()
            {
                throw reasonForBeingInvalid;
            }
        }
    }
}
