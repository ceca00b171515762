using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using JaldeMex.CtDraw.Composition.Model;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// The composition cache store.
    /// </summary>
    /// <remarks>
    /// This class designed as a singleton. Client classes always call <see cref="CreateOrGetInstance"/>
    /// to prepare an instance of this class, and provided with the same instance for the same store directory.
    /// Beware that creating multiple instance for the same store will only leads to confusing behavior.
    /// </remarks>
    internal sealed class CompositionCacheStore : ICompositionCacheStore
    {
        private const string StoreFolder = "_CompositionCaches";
        /// <summary>
        /// Keyed by the full parent path, compared case-insensitively, so relative and differently
        /// cased spellings of one folder share one store. Static and unlocked, so instances are
        /// assumed to be created from one thread.
        /// </summary>
        private static readonly Dictionary<string, CompositionCacheStore> pathToStores
            = new Dictionary<string, CompositionCacheStore>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by template id. A cache that failed to load stays in here as an invalid entry
        /// rather than being dropped, so callers can still report it.
        /// </summary>
        private readonly Dictionary<Guid, ICompositionCache> loadedCaches = new Dictionary<Guid, ICompositionCache>();

        /// <summary>
        /// The store folder is always a fixed subfolder of the parent path; nothing is created on
        /// disk here.
        /// </summary>
        private CompositionCacheStore(string parentPath, string projectName)
        {
            StoreDirectory = new DirectoryInfo(Path.Combine(parentPath, StoreFolder));
            ProjectName = projectName;
        }

        /// <summary>
        /// Gets the store directory.
        /// </summary>
        public DirectoryInfo StoreDirectory
        {
            get;
            private set;
        }

        public string ProjectName
        {
            get;
            private set;
        }

        /// <summary>
        /// Open / create a composition cache store.
        /// </summary>
        /// <param name="parentPath">The parent directory where the cache store reside.</param>
        /// <param name="projectName"></param>
        /// <param name="libraryInfo"></param>
        /// <param name="ctLayout"></param>
        /// <returns>The composition cache store.</returns>
        /// <remarks>
        /// This function also try to load all cache entries from disk when the requested store exists.
        /// </remarks>
        /// <exception cref="IOException">Thrown when an exception occurs while accessing the storage service.</exception>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="parentPath"/> is a zero-length string, contains only white space, or
        /// contains one or more invalid characters.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// Thrown when there is an access control issue (E.g. when lacking read / write permission to the parent path).
        /// </exception>
        public static CompositionCacheStore CreateOrGetInstance(
            string parentPath, string projectName, ICtLibraryInfo libraryInfo, ICtLayout ctLayout)
        {
            // Normalised first so that "a\..\b" and "b" resolve to the same registered store.
            var fullPath = Path.GetFullPath(parentPath);
            if (pathToStores.TryGetValue(fullPath, out var store))
            {
                return store;
            }

            // Registered before loading, so a store whose load was skipped or failed silently is
            // still returned on later calls for the same path. Later calls ignore projectName,
            // libraryInfo and ctLayout.
            store = new CompositionCacheStore(fullPath, projectName);
            pathToStores[fullPath] = store;
            // A missing folder means an empty store; it is not created here, only when a cache is
            // first written.
            if (store.StoreDirectory.Exists)
            {
                store.LoadCaches(libraryInfo, ctLayout);
            }

            return store;
        }

        /// <summary>
        /// Update the composition cache specified, add one if none found.
        /// </summary>
        /// <param name="visualTemplate">The metadata of the visual template.</param>
        /// <param name="layout"></param>
        /// <param name="libraryItemVersions"></param>
        /// <exception cref="ArgumentNullException">Thrown when input argument/s is null.</exception>
        /// <exception cref="InvalidCacheStoreException">
        /// Thrown when any exception occurs while updating the cache in disk.
        /// </exception>
        public ICompositionCache AddOrUpdateCache(IVisualTemplate visualTemplate,
                                                  ICtLayout layout,
                                                  IReadOnlyDictionary<ICtLibraryItemReference, Guid> libraryItemVersions)
        {
            try
            {
                // Writes to disk before touching memory, so a failed write leaves any existing
                // in-memory entry for that id unchanged.
                var cache = CompositionCache.CreateNew(this.StoreDirectory, visualTemplate, layout, libraryItemVersions);
                cache.WriteToDisk();
                // Replaces any earlier entry with the same id, which covers the update case.
                this.loadedCaches[cache.Id] = cache;

                return cache;
            }
            catch (IOException ex)
            {
                throw new InvalidCacheStoreException(ex.Message, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new InvalidCacheStoreException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Try to the composition cache entry with matching composition id.
        /// </summary>
        /// <param name="cacheId">The cache id to match.</param>
        /// <param name="cache">The matching cache entry if found, null if nothing found.</param>
        /// <returns>True if a valid cache found, false otherwise.</returns>
        public bool TryGetCache(Guid cacheId, out ICompositionCache cache)
        {
            return this.loadedCaches.TryGetValue(cacheId, out cache);
        }

        /// <summary>
        /// Copied to an array so callers can enumerate while Refresh replaces entries.
        /// </summary>
        public IReadOnlyCollection<ICompositionCache> GetAllCaches()
        {
            return this.loadedCaches.Values.ToArray();
        }

        /// <summary>
        /// Reconciles memory with disk, which other processes may change: drops caches whose folder
        /// is gone, marks unreadable ones invalid, reloads changed ones and picks up new folders.
        /// </summary>
        public void Refresh(ICtLibraryInfo ctLibraryInfo, ICtLayout ctLayout)
        {
            // update cache in memory (e.g. determine which cache is invalid)
            foreach (var templateId in loadedCaches.Keys.ToList()) // need to convert into list beforehand because we are changing loadedCaches later, hence resulting in exception
            {
                // The loop variable is the template id; the dictionary key and the cache folder
                // name are both derived from it.
                ICompositionCache cache = loadedCaches[templateId];
                string cacheFolder = Path.Combine(StoreDirectory.FullName, CompositionCache.GetCacheFolderName(templateId));

                // cache in disk is gone
                if (!Directory.Exists(cacheFolder))
                {
                    // Removing the key is safe here because the loop walks a copied key list.
                    loadedCaches.Remove(templateId);
                    continue;
                }

                // load metadata to check if the disk cache has changed
                IVisualTemplateMetadata metadata = null;
                // Collects any of the four read failures so they share one path that replaces the
                // entry with an invalid one.
                Exception headerException = null;
                try
                {
                    metadata = VisualTemplateMetadata.LoadFrom(templateId, cacheFolder);
                }
                catch (IOException ex)
                {
                    headerException = ex;
                }
                catch (UnauthorizedAccessException ex)
                {
                    headerException = ex;
                }
                catch (System.Xml.XmlException ex)
                {
                    headerException = ex;
                }
                catch (VisualTemplateMetadataException ex)
                {
                    headerException = ex;
                }
                // The cache name is unknown at this point, so the invalid entry gets an empty
                // name.
                if (headerException != null)
                {
                    // the .ctvt has been corrupted
                    loadedCaches[templateId] = CompositionCache.CreateInvalidCache(
                        templateId, string.Empty, new InvalidCacheStoreException(headerException.Message, headerException.InnerException), this.StoreDirectory, ctLayout);
                    continue;
                }

                // reload cache when it was previously marked as invalid or the metadata has been changed
                if (!cache.IsValid || !metadata.Equals(cache.Metadata))
                {
                    try
                    {
                        loadedCaches[templateId] = CompositionCache.LoadFromDisk(
                            StoreDirectory, templateId, ctLibraryInfo, ctLayout);
                    }
                    catch (LoadCacheException ex)
                    {
                        // weird that the .ctvt is header was ok but there are problem with the other file
                        loadedCaches[templateId] = CompositionCache.CreateInvalidCache(
                            ex.CacheId, ex.CacheName, new InvalidCacheStoreException(ex.Message, ex.InnerException), this.StoreDirectory, ctLayout);
                    }
                }
                else
                {
                    // all up to date, but reset the instances accessor because don't know if there were any changes made by other users
                    cache.InstanceAccessor.Reset();
                }
            }

            // check if new cache has been added
            try
            {
                // Only folders whose names parse as a Guid are caches; anything else in the store
                // folder is ignored.
                foreach (var templateId in EnumerateGuids(StoreDirectory))
                {
                    if (!loadedCaches.ContainsKey(templateId))
                    {
                        // A read lock is taken per new cache rather than for the whole scan, so
                        // existing entries are refreshed without it.
                        using (CacheLock.AcquireLock(this.StoreDirectory.FullName, CacheLockMode.Read))
                        {
                            // we can't use LoadCaches() because it doesn't check if we've loaded the cache or not
                            ICompositionCache cache = LoadCacheFromDisk(templateId, ctLibraryInfo, ctLayout);
                            loadedCaches[cache.Id] = cache;
                        }
                    }
                }
            }
            catch (CacheLockException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Get all valid cached metadata.
        /// </summary>
        /// <returns>All valid cached metadata.</returns>
        public IReadOnlyCollection<IVisualTemplate> GetCachedTemplates()
        {
            // Invalid entries are left out because they may hold no usable template.
            return this.loadedCaches.Values.Where(cache => cache.IsValid)
                                          .Select(cache => cache.VisualTemplate)
                                          .ToList();
        }

        /// <summary>
        /// Enumerate all <see cref="Guid"/> from the sub directories of the <paramref name="directory"/>.
        /// </summary>
        /// <param name="directory">The directory to search.</param>
        /// <returns>Collection of <see cref="Guid"/> found, or an empty collection when none found.</returns>
        private static IEnumerable<Guid> EnumerateGuids(DirectoryInfo directory)
        {
            // Lets callers scan a store whose folder has not been created yet without an
            // exception.
            if (!directory.Exists)
            {
                yield break;
            }

            foreach (var subDir in directory.EnumerateDirectories())
            {
                Guid guid;
                if (Guid.TryParse(subDir.Name, out guid))
                {
                    yield return guid;
                }
            }
        }

        /// <summary>
        /// Any lock or IO failure leaves the store partly or wholly empty instead of throwing, so
        /// opening a store never fails on unreadable content.
        /// </summary>
        private void LoadCaches(ICtLibraryInfo libraryInfo, ICtLayout ctLayout)
        {
            try
            {
                using (CacheLock.AcquireLock(StoreDirectory.FullName, CacheLockMode.Read))
                {
                    foreach (var templateId in EnumerateGuids(StoreDirectory))
                    {
                        ICompositionCache cache = LoadCacheFromDisk(templateId, libraryInfo, ctLayout);
                        loadedCaches[cache.Id] = cache;
                    }
                }
            }
            catch (CacheLockException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Never throws LoadCacheException; a failed load becomes an invalid cache entry with the
        /// id and name taken from the exception.
        /// </summary>
        private ICompositionCache LoadCacheFromDisk(Guid templateId, ICtLibraryInfo libraryInfo, ICtLayout ctLayout)
        {
            try
            {
                return CompositionCache.LoadFromDisk(StoreDirectory, templateId, libraryInfo, ctLayout);
            }
            catch (LoadCacheException ex)
            {
                return CompositionCache.CreateInvalidCache(ex.CacheId, ex.CacheName, new InvalidCacheStoreException(ex.Message, ex.InnerException), this.StoreDirectory, ctLayout);
            }
        }
    }
}
