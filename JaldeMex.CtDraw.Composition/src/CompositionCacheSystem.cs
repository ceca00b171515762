/*
 * Keeps one cache store per SCADA project, keyed by project name without regard to case, and
 * serves cache lookups, instance parameter searches and cache updates. All work on the store
 * dictionary runs as requests on the background request queue obtained under this class's name.
 * Public calls queue a request and block until it completes, copying results and caught exceptions
 * out through captured locals and rethrowing after the wait. Create sets the static instance.
 * Initialize then loads the project list, subscribes to project changes and builds the stores, and
 * each later change event rebuilds them on the same queue. Updating compares the template digest
 * and library item versions with the stored metadata and writes under a write lock only when
 * something differs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using JaldeMex.CtDraw.Composition.Model;
using JaldeMex.CtDraw.Composition.Model.CtLibraryInfoRequests;
using JaldeMex.CtDraw.Composition.VisualTemplate;
using JaldeMex.Common.RequestQueue;
using JaldeMex.SCADASystem;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// Instances come only from Create, and calling Create again replaces the static instance.
    /// </summary>
    internal sealed class CompositionCacheSystem : ICompositionCacheSystem
    {
        private const string TemplateFolderName = "Composite Genies";
        private static CompositionCacheSystem instance;
        private readonly ISystem scadaSystem;
        private readonly IRequestQueue requestQueue;
        private readonly ICtLibraryInfo ctLibraryInfo;
        private readonly ICtLayout ctLayout;
        /// <summary>
        /// Case-insensitive, so a project name in any casing reaches the same store; this class
        /// only adds or replaces entries and never removes them.
        /// </summary>
        private readonly Dictionary<string, ICompositionCacheStore> cacheStores = new Dictionary<string, ICompositionCacheStore>(StringComparer.OrdinalIgnoreCase);

        private CompositionCacheSystem(IRequestQueue requestQueue, ISystem scadaSystem, ICtLibraryInfo ctLibraryInfo, ICtLayout ctLayout)
        {
            this.scadaSystem = scadaSystem;
            this.requestQueue = requestQueue;
            this.ctLibraryInfo = ctLibraryInfo;
            this.ctLayout = ctLayout;
        }

        public static ICompositionCacheSystem Instance { get => instance; }

        public static ICompositionCacheSystem Create(ISystem scadaSystem, ICtLibraryInfo ctLibraryInfo, ICtLayout ctLayout)
        {
            IRequestQueue requestQueue = RequestQueueManager.Instance.GetBackgroundRequestQueue(nameof(CompositionCacheSystem));
            instance = new CompositionCacheSystem(requestQueue, scadaSystem, ctLibraryInfo, ctLayout);
            return instance;
        }

        /// <summary>
        /// Returns at once. onComplete runs on the queue whether or not GetProjects succeeded, so
        /// completion does not guarantee that any store exists.
        /// </summary>
        public void Initialize(Action onComplete)
        {
            requestQueue.QueueRequest(
                    () =>
                    {
                        IError error = scadaSystem.GetProjects(out IEntityDefinition projectDefinition, out IReadOnlyCollection<IEntity> projectEntities);
                        if (error.ErrorCode == ErrorCode.Success)
                        {
                            scadaSystem.GetRepository(projectDefinition.EntityDefinitionRef, out IRepository projectTreeRepository);
                            // From here on, each project change event queues another rebuild of
                            // the stores.
                            projectTreeRepository.EntityChangedEvent += OnProjectChangedAsync;
                            InitializeCacheStores(projectEntities);
                        }

                        onComplete?.Invoke();

                    }, CancellationToken.None);
        }

        /// <summary>
        /// Blocks the caller until the lookup runs on the queue. Returns false with a null cache
        /// when the project has no store or the store lacks the id; no IsValid filter is applied
        /// here.
        /// </summary>
        public bool TryGetCacheFromProject(string projectName, Guid cacheId, out ICompositionCache cache)
        {
            bool success = false;
            ICompositionCache matchingCache = null;
            void action()
            {
                success = TryGetCacheFromProjectInternal(projectName, cacheId, out matchingCache, out _);
            }
            requestQueue.QueueRequestAndWait(action, CancellationToken.None);

            cache = matchingCache;
            return success;
        }

        /// <summary>
        /// success is true whenever the project store exists, even if it holds no valid caches, in
        /// which case the list is empty; false leaves caches null.
        /// </summary>
        public bool TryGetAllCachesFromProject(string projectName, out IReadOnlyCollection<ICompositionCache> caches)
        {
            bool success = false;
            IReadOnlyCollection<ICompositionCache> allCaches = null;
            void action()
            {
                if (cacheStores.TryGetValue(projectName, out ICompositionCacheStore cacheStore))
                {
                    success = true;
                    allCaches = cacheStore.GetAllCaches().Where(cache => cache.IsValid).ToList();
                }
            }
            requestQueue.QueueRequestAndWait(action, CancellationToken.None);

            caches = allCaches;
            return success;
        }

        /// <summary>
        /// Searches the starting projects first, in the order given, then every other known
        /// project, and stops at the first cache holding the instance. A read lock on the store
        /// directory is held only while one cache is read. A CacheLockException ends the whole
        /// search and is rethrown on the caller's thread.
        /// </summary>
        public bool TryGetCacheInstanceParameters(Guid cacheId, string instanceHash, out IReadOnlyDictionary<string, object> instanceParameters, params string[] startingProjects)
        {
            bool success = false;
            IReadOnlyDictionary<string, object> parameters = null;
            Exception exception = null;

            void action()
            {
                // check all starting projects first, then check remaining projects
                foreach (string projectName in startingProjects)
                {
                    if (TryGetCacheFromProjectInternal(projectName, cacheId, out ICompositionCache cache, out ICompositionCacheStore cacheStore))
                    {
                        try
                        {
                            CacheLock cacheLock = CacheLock.AcquireLock(cacheStore.StoreDirectory.FullName, CacheLockMode.Read);
                            using (cacheLock)
                            {
                                // If AcquireLock returns null, the using block still accepts it
                                // and this project counts as a miss, so the search moves on.
                                if (cacheLock != null && TryGetInstanceParametersFromCache(cache, instanceHash, out parameters))
                                {
                                    success = true;
                                    // This return leaves only the local action; the flag and the
                                    // captured parameters carry the result back to the caller.
                                    return;
                                }
                            }
                        }
                        catch (CacheLockException e)
                        {
                            exception = e;
                            return;
                        }
                    }
                }

                // Except uses the same case-insensitive comparer as the dictionary, so a starting
                // project is not searched twice. For example, starting {"Alpha"} with keys
                // {"alpha","beta"} leaves only "beta".
                IEnumerable<string> remainingProjects = cacheStores.Keys.Except(startingProjects, StringComparer.OrdinalIgnoreCase);
                foreach (string projectName in remainingProjects)
                {
                    if (TryGetCacheFromProjectInternal(projectName, cacheId, out ICompositionCache cache, out ICompositionCacheStore cacheStore))
                    {
                        try
                        {
                            CacheLock cacheLock = CacheLock.AcquireLock(cacheStore.StoreDirectory.FullName, CacheLockMode.Read);
                            using (cacheLock)
                            {
                                if (cacheLock != null && TryGetInstanceParametersFromCache(cache, instanceHash, out parameters))
                                {
                                    success = true;
                                    return;
                                }
                            }
                        }
                        catch (CacheLockException e)
                        {
                            exception = e;
                            return;
                        }
                    }
                }
            }

            // If no project holds the instance, success stays false and instanceParameters is
            // null.
            requestQueue.QueueRequestAndWait(action, CancellationToken.None);
            if (exception != null)
            {
                throw exception;
            }

            instanceParameters = parameters;

            return success;
        }

        /// <summary>
        /// Only these two exception types are captured inside the request and rethrown after the
        /// wait.
        /// </summary>
        public ICompositionCache AddOrUpdateCache(string projectName, Guid templateId)
        {
            ICompositionCache result = null;
            Exception exception = null;

            void action()
            {
                try
                {
                    result = AddOrUpdateCacheInternal(projectName, templateId);
                }
                catch (InvalidCacheStoreException e)
                {
                    exception = e;
                }
                catch (CacheLockException e)
                {
                    exception = e;
                }
            }

            requestQueue.QueueRequestAndWait(action, CancellationToken.None);

            if (exception != null)
            {
                throw exception;
            }

            return result;
        }

        /// <summary>
        /// An unknown project fails the whole call. Otherwise every existing cache, valid or not,
        /// is rebuilt from its template id and gets exactly one entry: either the new cache, or the
        /// old cache with the error. Lock failures are wrapped in InvalidCacheStoreException, so
        /// every failed result carries the same exception type.
        /// </summary>
        public IReadOnlyDictionary<Guid, UpdateCacheResult> UpdateAllExistingCache(string projectName)
        {
            InvalidCacheStoreException exception = null;
            var results = new Dictionary<Guid, UpdateCacheResult>();

            void action()
            {
                if (!cacheStores.TryGetValue(projectName, out ICompositionCacheStore cacheStore))
                {
                    exception = new InvalidCacheStoreException(string.Format(Resources.ErrorMessage_ProjectNotFound, projectName));
                    return;
                }
                IReadOnlyCollection<ICompositionCache> existingCaches = cacheStore.GetAllCaches();
                foreach (ICompositionCache existingCache in existingCaches)
                {
                    try
                    {
                        ICompositionCache newCache = AddOrUpdateCacheInternal(projectName, existingCache.Id);
                        results[existingCache.Id] = new UpdateCacheResult(newCache);
                    }
                    catch (InvalidCacheStoreException e)
                    {
                        results[existingCache.Id] = new UpdateCacheResult(existingCache, e);
                    }
                    catch (CacheLockException e)
                    {
                        results[existingCache.Id] = new UpdateCacheResult(existingCache, new InvalidCacheStoreException(e.Message, e));
                    }
                }
            }
            requestQueue.QueueRequestAndWait(action, CancellationToken.None);

            if (exception != null)
            {
                throw exception;
            }
            return results;
        }

        /// <summary>
        /// Unlike TryGetAllCachesFromProject, this includes invalid caches and throws for an
        /// unknown project instead of returning false.
        /// </summary>
        public IReadOnlyCollection<ICompositionCache> GetAllExistingCache(string projectName)
        {
            return requestQueue.QueueRequestAndWait(() =>
            {
                if (!cacheStores.TryGetValue(projectName, out ICompositionCacheStore cacheStore))
                {
                    throw new InvalidCacheStoreException(string.Format(Resources.ErrorMessage_ProjectNotFound, projectName));
                }
                return cacheStore.GetAllCaches();
            }, CancellationToken.None);
        }

        /// <summary>
        /// Called only from requests on the queue. It finds the project tree, requires exactly one
        /// template with the id and no parse error, and resolves current library item versions. If
        /// the digest and versions still match, it returns the existing cache without writing;
        /// otherwise it takes a write lock and lets the store add or replace the cache.
        /// </summary>
        private ICompositionCache AddOrUpdateCacheInternal(string projectName, Guid templateId)
        {
            scadaSystem.GetProjectTrees(out IReadOnlyCollection<IProjectTree> projectTrees);
            IProjectTree projectTree = projectTrees.FirstOrDefault(tree => tree.ProjectName.Equals(projectName, StringComparison.OrdinalIgnoreCase));
            if (projectTree == null)
            {
                throw new InvalidCacheStoreException(string.Format(Resources.ErrorMessage_ProjectNotFound, projectName));
            }

            // The using block disposes the query even when one of the template checks below
            // throws.
            scadaSystem.CreateQuery("TemplateRepository", out IEntityQueryable queryable);
            IVisualTemplate template;
            string digest;
            using (queryable)
            {
                try
                {
                    var allTemplates = queryable.WhereIsFromProjectTree(projectTree)
                                             .WhereIdMatches(templateId)
                                             .ToList();

                    if (allTemplates.Count == 0)
                    {
                        throw new InvalidCacheStoreException(string.Format(Resources.ErrorMessage_TemplateNotFound, templateId));
                    }
                    // Duplicates are listed as "project: file" lines, at most ten of them. For
                    // example, 12 matches list entries 0 to 9 followed by "...".
                    if (allTemplates.Count > 1)
                    {
                        var templateList = new System.Text.StringBuilder();

                        templateList.AppendLine(Resources.Message_ListTemplates);
                        for (int i = 0; i < allTemplates.Count; i++)
                        {
                            // limit the number of templates we list
                            if (i < 10)
                            {
                                templateList.AppendLine($"  {allTemplates[i].GetProjectName()}: {Path.GetFileName(allTemplates[i].GetPath())}");
                            }
                            else
                            {
                                templateList.AppendLine("...");
                                break;
                            }
                        }

                        throw new InvalidCacheStoreException(string.Format(Resources.ErrorMessage_DuplicateTemplateWithSameId, templateId, templateList, '\n'));
                    }
                    // A template that failed to parse is rejected with its message and line
                    // position instead of being cached.
                    VisualTemplateException templateException = allTemplates[0].GetException();
                    if (templateException != null)
                    {
                        string templateExceptionMessage = string.Format(Resources.ErrorFormat_MessageAndLineInfo,
                            templateException.Message,
                            templateException.LineNumber,
                            templateException.LinePosition,
                            '\n');

                        throw new InvalidCacheStoreException(
                            string.Format(Resources.ErrorMessage_InvalidTemplate, templateId, templateExceptionMessage, '\n'));
                    }

                    template = allTemplates[0].GetTemplate();
                    digest = allTemplates[0].GetDigest();
                }
                catch (SCADASystemException e)
                {
                    throw new InvalidCacheStoreException(Resources.ErrorMessage_SCADASystemError, e);
                }
            }

            // The store lookup happens after the template query, so an unknown store is reported
            // only when the project tree exists.
            if (!cacheStores.TryGetValue(projectName, out ICompositionCacheStore cacheStore))
            {
                throw new InvalidCacheStoreException(string.Format(Resources.ErrorMessage_ProjectNotFound, projectName));
            }

            // may throw exception if libraryItemReferences are invalid
            IReadOnlyDictionary<ICtLibraryItemReference, Guid> libraryItemVersions = GetLibraryItemVersions(template.ContentItems);

            //check if cache is up to date to avoid updating the cache and causing unnecessary recalcs of all containing VDAs
            if (cacheStore.TryGetCache(templateId, out ICompositionCache cache) &&
                cache.IsValid && cache.Metadata.Digest == digest)
            {
                // Reached only when a valid cache with the same digest exists. Each stored item
                // version is compared with the current one, and a removed item or a changed Guid
                // forces an update. For example, stored {A:g1, B:g2} against current {A:g1}
                // updates because B is missing.
                bool shouldUpdateCache = false;
                foreach (var itemReference in cache.Metadata.LibraryItemVersions.Keys)
                {
                    var oldVersion = cache.Metadata.LibraryItemVersions[itemReference];
                    // if something has been deleted, it won't be in newVersion anymore
                    if (!libraryItemVersions.TryGetValue(itemReference, out var newVersion))
                    {
                        shouldUpdateCache = true;
                        break;
                    }
                    if (oldVersion != newVersion)
                    {
                        shouldUpdateCache = true;
                        break;
                    }

                }
                if (!shouldUpdateCache)
                {
                    // Returning the existing cache skips the write lock and the disk write
                    // entirely.
                    return cache;
                }
            }

            //acquire a write lock when adding/updating the cache on disk
            using (CacheLock.AcquireLock(cacheStore.StoreDirectory.FullName, CacheLockMode.Write))
            {
                // The write lock on the store directory is released when the store update returns
                // or throws.
                return cacheStore.AddOrUpdateCache(template, ctLayout, libraryItemVersions);
            }
        }

        /// <summary>
        /// Does no work on the raising thread. It only queues a rebuild of the stores from the
        /// current project list, ignores the event arguments, and skips the rebuild if the project
        /// query fails.
        /// </summary>
        private void OnProjectChangedAsync(object sender, EntityChangedEventArgs args)
        {
            requestQueue.QueueRequest(
                    () =>
                    {
                        IError error = scadaSystem.GetProjects(out _, out IReadOnlyCollection<IEntity> projectEntities);
                        if (error.ErrorCode == ErrorCode.Success)
                        {
                            InitializeCacheStores(projectEntities);
                        }
                    }, CancellationToken.None);
        }

        /// <summary>
        /// Reads each project's PROJECTNAME and Path fields, then gets the store for that path and
        /// name, assigns it and refreshes it. A name that appears twice keeps the last store, and
        /// projects that have disappeared keep their old entries.
        /// </summary>
        private void InitializeCacheStores(IEnumerable<IEntity> projectEntities)
        {
            foreach (IEntity projectEntity in projectEntities)
            {
                string projectName = (string)projectEntity["PROJECTNAME"].Value;
                string projectPath = (string)projectEntity["Path"].Value;

                cacheStores[projectName] = (ICompositionCacheStore)CompositionCacheStore.CreateOrGetInstance(projectPath, projectName, ctLibraryInfo, ctLayout);
                cacheStores[projectName].Refresh(ctLibraryInfo, ctLayout);
            }
        }

        // requestQueue.QueueRequest() is supposed to be set for the following three calls ...
        private bool TryGetCacheFromProjectInternal(string projectName, Guid cacheId, out ICompositionCache matchingCache, out ICompositionCacheStore cacheStore)
        {
            // The store is returned even when the cache is missing, so callers can lock its
            // directory; both outputs are null when the project is unknown.
            if (cacheStores.TryGetValue(projectName, out cacheStore))
            {
                return cacheStore.TryGetCache(cacheId, out matchingCache);
            }

            matchingCache = null;
            return false;
        }

        /// <summary>
        /// An InvalidCacheStoreException from the accessor while reading counts as a miss, so the
        /// caller's search continues with the next project.
        /// </summary>
        private bool TryGetInstanceParametersFromCache(ICompositionCache cache, string instanceHash, out IReadOnlyDictionary<string, object> instanceParameters)
        {
            if (cache.InstanceAccessor.CompositionInstanceExists(instanceHash))
            {
                try
                {
                    instanceParameters = cache.InstanceAccessor.GetCompositionInstanceParameters(instanceHash);
                    return true;
                }
                catch (InvalidCacheStoreException)
                {
                }
            }
            instanceParameters = null;
            return false;
        }


        // Get content version from library
        private IReadOnlyDictionary<ICtLibraryItemReference, Guid> GetLibraryItemVersions(IEnumerable<ICtLibraryItemReference> contentItems)
        {
            // The requests are materialised into a list so the same objects are sent to
            // TryGetContentVersions and then read back for their errors and versions.
            IReadOnlyCollection<CtLibraryItemVersionRequest> libraryItemVersionRequests = contentItems.Select(itemReference => new CtLibraryItemVersionRequest(itemReference)).ToList();

            if (!ctLibraryInfo.TryGetContentVersions(libraryItemVersionRequests))
            {
                IReadOnlyList<CtLibraryItemVersionRequest> failedRequests = libraryItemVersionRequests.Where(req => req.Error != CtLibraryInfoError.Success).ToList();
                // Each failed item is written as Project.Library.Item, and the items are joined
                // with commas.
                string failedRequestItems = string.Join(", ", failedRequests.Select(req => req.ItemReference.Project + "." + req.ItemReference.Library + "." + req.ItemReference.Item));
                // if we fail to query the size of a library item we have to abort the caching of the composition template
                throw new InvalidCacheStoreException(string.Format(Resources.ErrorMessage_FailedToReadContentItemSize, failedRequestItems, '\n'));
            }

            // Keyed with LibraryItemReferenceComparer, so the version lookups in
            // AddOrUpdateCacheInternal match references through that comparer; a repeated
            // reference keeps the last version.
            var libraryItemVersions = new Dictionary<ICtLibraryItemReference, Guid>(LibraryItemReferenceComparer.Instance);
            foreach (CtLibraryItemVersionRequest itemVersionRequest in libraryItemVersionRequests)
            {
                libraryItemVersions[itemVersionRequest.ItemReference] = itemVersionRequest.Version;
            }

            return libraryItemVersions;
        }
    }
}
