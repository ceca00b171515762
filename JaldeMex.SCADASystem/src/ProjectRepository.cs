namespace JaldeMex.SCADASystem
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Security;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using JaldeMex.Common.FileWatcher;
    using JaldeMex.Common.RequestQueue;
    using JaldeMex.FrmModel;
    using JaldeMex.FrmModel.Model;
    using JaldeMex.SCADASystem.Resources;
    using SocialExplorer.IO.FastDBF;

    /// <summary>
    /// Represents a collection of projects
    /// </summary>
    internal class ProjectRepository : IProjectRepository
    {      
        private enum RepositoryState
        {
            Uninitialized = 0,
            Current = 1,
            Failed = 2
        }

        private const string MasterDbf = "MASTER.DBF";
        private const string ProjectCit = "PROJECT.CIT";

        private static readonly IEqualityComparer<IEntity> entityComparer = new EntityFieldComparer();
   
        /// <summary>
        /// The dictionary key is the owning project and the value is the watcher for changes to the PROJECT.CIT file
        /// </summary>
        private readonly IDictionary<string, IWatcher> projectCitWatchers = new Dictionary<string, IWatcher>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The current list of project entities
        /// </summary>
        private List<IEntity> projectEntities = new List<IEntity>();

        /// <summary>
        /// The current list of project trees
        /// </summary>
        private IReadOnlyCollection<IProjectTree> projectTrees = new List<IProjectTree>();

        private readonly TorlerenSystem system;
        private readonly IRequestQueue requestQueue;
        private readonly string masterFullPath;
        private readonly IFileWatcherFactory fileWatcherFactory;
        private readonly IEntityDefinition projectEntityDefinition;
        private readonly IWatcher masterDbfFileWatcher;
        private readonly TorlerenRepository includeRepository;
        private long isRefeshing;

        private long isUpdatingIncludeHeirachy;
        private FileStream masterDbfStream;
        private DbfFile masterDbf;
        private bool isDisposed;
        private RepositoryState state;
        private bool bSuspendRefresh = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectRepository"/> class.
        /// </summary>
        /// <param name="masterFullPath">The full path to where the MASTER.DBF is located</param>
        /// <param name="fileWatcherFactory">Constructor of file watchers</param>
        /// <param name="requestQueue">The request queue used to communicate with a thread that mutes related to these repositories.</param>
        /// <param name="system">A collection of repositories that offer access to project, field, and indexing information.</param>
        /// <param name="includeRepository">A reference to the repository responsible for modifying the include hierarchy</param>
        public ProjectRepository(
            string masterFullPath,
            IFileWatcherFactory fileWatcherFactory,
            IRequestQueue requestQueue,
            TorlerenSystem system,
            TorlerenRepository includeRepository)
        {
            this.includeRepository = includeRepository;
            this.system = system;
            this.requestQueue = requestQueue;
            this.fileWatcherFactory = fileWatcherFactory;
            this.masterFullPath = masterFullPath;
            // Entities are keyed on the PATH field. This matches Refresh, which uses the
            // upper-case path as the entity Id.
            projectEntityDefinition = new TorlerenEntityDefinition(
                GetFormDefinition(),
                new List<string> { "PATH" },
                new List<string>(),
                null);

            RepositoryRef = "ProjectRepository";
            isRefeshing = 0L;
            isUpdatingIncludeHeirachy = 0L;
            state = RepositoryState.Uninitialized;

            // The watcher on MASTER.DBF lives as long as the repository. Refresh rebuilds only the
            // per-project PROJECT.CIT watchers.
            masterDbfFileWatcher = CreateFileWatcher(this.masterFullPath, MasterDbf);
            // A change to the include hierarchy triggers the same coalesced refresh as a change to
            // a file.
            this.includeRepository.EntityChangedEvent += OnProjectHierarchyChanged;
        }

        /// <summary>
        /// Event that notifies if an IEntityRepository has Changed.
        /// </summary>
        public event EventHandler<EntityChangedEventArgs> EntityChangedEvent;

        /// <summary>
        /// Event that notifies when the project tree has changed.
        /// </summary>
        public event EventHandler<ProjectTreeChangedEventArgs> ProjectTreeChangedEvent;

        /// <summary>
        /// Gets a value indicating whether or not the point of view is suspended from updating when the underlying data changes.
        /// </summary>
        /// <remarks>
        /// While suspended calls to functions such as GetEntities, GetEntityCount, RefreshView, and GetOffsetFromEntity will
        /// not return meaningful results.  Also, events will not be fired until the call to ResumeRefresh.
        /// </remarks>
        public bool IsSuspended => bSuspendRefresh;

        public string RepositoryRef { get; set; }

        public IEntityFileAccess EntityFileAccess { get; set; }

        /// <summary>
        /// Compares two paths for equivalency.
        /// </summary>
        /// <param name="path1">The first path.</param>
        /// <param name="path2">The second path.</param>
        /// <returns>true if the paths match, otherwise false.</returns>
        public static bool ComparePathsEqual(string path1, string path2)
        {
            return Path.GetFullPath(new Uri(path1).LocalPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Equals(
                    Path.GetFullPath(new Uri(path2).LocalPath)
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the count of the number of entities that are associated with the passed in linq expression.
        /// </summary>
        /// <param name="expression">The linq expression to filter by.</param>
        /// <param name="count">The count out value.</param>
        /// <returns>An error if one occurs, otherwise TorlerenError.None.</returns>
        public IError GetEntityCount(Expression expression, out int count)
        {
            count = 0;
            return new TorlerenError(ErrorCode.TorlerenObjectOrMethodNotSupported);
        }

        /// <summary>
        /// Gets the count of the number of entities that are associated with the given projects.
        /// </summary>
        /// <param name="projects">The collection of projects to filter by.</param>
        /// <param name="count">The count out value.</param>
        /// <returns>An error if one occurs, otherwise TorlerenError.None.</returns>
        public IError GetEntityCount(ICollection<string> projects, out int count)
        {
            count = 0;
            return new TorlerenError(ErrorCode.TorlerenObjectOrMethodNotSupported);
        }

        /// <summary>
        /// Gets the given number entities starting from a certain offset that are associated with the passed in linq expression.
        /// </summary>
        /// <param name="expression">The linq expression to filter by.</param>
        /// <param name="startAt">The offset to start retrieving from.</param>
        /// <param name="count">The maximum number of entities to retrieve.</param>
        /// <param name="entities">The list of entities out value.</param>
        /// <returns>An error if one occurs, otherwise TorlerenError.None.</returns>
        public IError GetEntities(Expression expression, int startAt, int count, out IReadOnlyCollection<IEntity> entities)
        {
            entities = new List<IEntity>();
            return new TorlerenError(ErrorCode.TorlerenObjectOrMethodNotSupported);
        }

        /// <summary>
        /// Retrieves the given number entities starting from a certain offset that are associated with the passed in linq expression.
        /// </summary>
        /// <param name="projects">The collection of projects to filter by.</param>
        /// <param name="startAt">The offset to start retrieving from.</param>
        /// <param name="count">The maximum number of entities to retrieve.</param>
        /// <param name="entities">The list of entities out value.</param>
        /// <returns>An error if one occurs, otherwise TorlerenError.None.</returns>
        public IError GetEntities(ICollection<string> projects, int startAt, int count, out IReadOnlyCollection<IEntity> entities)
        {
            entities = new List<IEntity>();
            return new TorlerenError(ErrorCode.TorlerenObjectOrMethodNotSupported);
        }
        
        /// <summary>
        /// Updates the contents of the view to contain the entities associated with the linq expression. 
        /// Useful with BulkRetrieve in cases where the user wants to bunch the processing of entities, but
        /// doesn't have ownership of the current expression.
        /// </summary>
        /// <param name="expression">The linq expression to filter by.</param>
        /// <returns>An error if one occurs, otherwise TorlerenError.None.</returns>
        public IError RefreshView(Expression expression)
        {
            return new TorlerenError(ErrorCode.TorlerenObjectOrMethodNotSupported);
        }

        /// <summary>
        /// Retrieves all entities associated with the collection of projects.
        /// </summary>
        /// <param name="projects">The collection of projects to filter by.</param>
        /// <param name="entities">The list of entities out value.</param>
        /// <returns>An error if one occurs, otherwise TorlerenError.None.</returns>
        public IError GetAllEntities(ICollection<string> projects, out IReadOnlyCollection<IEntity> entities)
        {
            entities = new List<IEntity>();
            return new TorlerenError(ErrorCode.TorlerenObjectOrMethodNotSupported);
        }

        /// <summary>
        /// Gets all of the entities that are stored within the repository.
        /// </summary>
        /// <param name="entities">The list of entities out value.</param>
        /// <returns>An error if one occurs, otherwise TorlerenError.None.</returns>
        public IError GetAllEntities(out IReadOnlyCollection<IEntity> entities)
        {
            TorlerenError result = new TorlerenError();
            var outEntities = new List<IEntity>();
            this.requestQueue.QueueRequestAndWait(
                () =>
                {
                    if (this.isDisposed)
                    {
                        result.ErrorCode = ErrorCode.RepositoryIsDisposing;
                        return;
                    }

                    // Reading while the state is not Current triggers a reload first, so the first
                    // read after construction loads MASTER.DBF.
                    if (this.state != RepositoryState.Current)
                    {
                        result = this.Refresh();
                        if (result.ErrorCode != ErrorCode.NoError)
                        {
                            return;
                        }
                    }

                    foreach (var projectEntity in this.projectEntities)
                    {
                        outEntities.Add(projectEntity.Clone());
                    }
                },
                CancellationToken.None);
            entities = outEntities;
            return result;
        }

        /// <summary>
        /// Gets an entity based upon its ID property.
        /// </summary>
        /// <param name="id">The Id for the entity to retrieve.</param>
        /// <param name="entity">The found entity out value.</param>
        /// <returns>An error if one occurs, otherwise TorlerenError.None.</returns>
        public IError GetEntityById(string id, out IEntity entity)
        {
            entity = null;
            return new TorlerenError(ErrorCode.TorlerenObjectOrMethodNotSupported);
        }

        /// <summary>
        /// Imports entries into the repository.
        /// </summary>
        /// <param name="entities">The list of entities being imported.</param>
        /// <param name="firstBatch">Signifies if this is the first batch of entities from a series of batches</param>
        /// <param name="lastBatch">Signifies if this is the last batch of entities from a series of batches</param>
        /// <returns>An error if one occurs, otherwise TorlerenError.None.</returns>
        public IError Import(IEnumerable<IDictionary<string, string>> entities, bool firstBatch, bool lastBatch)
        {
            return new TorlerenError(ErrorCode.TorlerenObjectOrMethodNotSupported);
        }

        /// <summary>
        /// Cancels an ongoing import operation.
        /// </summary>
        /// <returns>An error if one occurs, otherwise TorlerenError.None.</returns>
        public IError ImportCancel()
        {
            return new TorlerenError(ErrorCode.TorlerenObjectOrMethodNotSupported);
        }

        /// <summary>
        /// Gets the offset in number of entries from an entry Id.
        /// </summary>
        /// <param name="expression">The linq expression used to query the database.</param>
        /// <param name="entityId">The entityId of the entry to find.</param>
        /// <param name="offset">The offset from the entry id.</param>
        /// <returns>An error, otherwise TorlerenError.None if the operation is successful.</returns>
        public IError GetOffsetFromEntityId(Expression expression, string entityId, out int offset)
        {
            offset = -1;
            return new TorlerenError(ErrorCode.TorlerenObjectOrMethodNotSupported);
        }

        /// <summary>
        /// Updates a collection of entities.
        /// </summary>
        /// <param name="update">The update to perform.</param>
        /// <returns>An error if one occurs, otherwise TorlerenError.None.</returns>
        public IError UpdateEntities(IBulkUpdate update)
        {
            TorlerenError result = new TorlerenError();
            if (!update.Updates.Any() && !update.Deletes.Any())
            {
                return result;
            }

            this.requestQueue.QueueRequestAndWait(
                () =>
                {
                    if (this.isDisposed)
                    {
                        result.ErrorCode = ErrorCode.RepositoryIsDisposing;
                        return;
                    }

                    // Deletes are refused here, and RemoveProject is used instead. The check comes
                    // before any update, so a mixed batch changes nothing.
                    if (update.Deletes.Count() > 0)
                    {
                        result.ErrorCode = ErrorCode.IllegalOperation;
                        return;
                    }

                    foreach (var updateEntity in update.Updates)
                    {
                        if (updateEntity.Id == string.Empty)
                        {
                            result.ErrorCode = ErrorCode.IllegalOperation;
                            return;
                        }

                        var entityInFile = this.projectEntities.FirstOrDefault(x => x.Id == updateEntity.Id);
                        if (entityInFile == null)
                        {
                            result.ErrorCode = ErrorCode.IllegalOperation;
                            return;
                        }

                        // The properties are read dynamically by name. A missing member, or a
                        // value of the wrong type, throws a runtime binder exception that is not
                        // caught here.
                        dynamic entity = updateEntity;
                        var projectProperties = new ProjectProperties()
                        {
                            IsCompiled = (bool)entity.IsCompiled,
                            Description = (string)entity.Description,
                            MajorRevision = (string)entity.MajorRevision,
                            MinorRevision = (string)entity.MinorRevision,
                            Date = (string)entity.Date,
                            Time = (string)entity.Time,
                            Version = (string)entity.Version,
                            TemplateStyle = (string)entity.TemplateStyle,
                            Resolution = (int)entity.Resolution,
                            ShowsTitle = (bool)entity.ShowsTitle,
                            IsReadOnly = (bool)entity.IsReadOnly,
                            Background = (int)entity.Background,
                            BackGroundColor = (int)entity.BackGroundColor,
                            Privilege = (string)entity.Privilege,
                            ProjectOID = (string)entity.ProjectOID,
                            Name = (string)entity.ProjectName,
                            ProjectGUID = (string)entity.ProjectGUID,
                        };

                        try
                        {
                            using (CitFileAccess fileAccess = new CitFileAccess((string)entityInFile["Path"].Value, Encoding.Default))
                            {
                                int res = fileAccess.SetProperties(projectProperties);
                                if (res != 0)
                                {
                                    result.HResult = res;
                                    result.ErrorCode = ErrorCode.ProjectUpdatePropertyError;
                                    return;
                                }
                            }

                            // After the properties are written, MASTER.DBF is renamed using the
                            // PROJECTNAME value. If that name did not change, no record is
                            // touched.
                            result = this.RenameProject((string)entityInFile["PROJECTNAME"].Value, (string)updateEntity["PROJECTNAME"].Value);
                        }
                        catch (HRException ex)
                        {
                            // An HRException does not stop the loop, so later updates still run. A
                            // later success can then overwrite this error in result.
                            result.HResult = ex.hr;
                            result.ErrorCode = ErrorCode.ProjectUpdatePropertyError;
                        }
                    }

                    // The Modified event fires even when an update failed partway through.
                    this.EntityChanged(EntityChangedEventAction.Modified);
                },
                CancellationToken.None);
            return result;
        }

        /// <summary>
        /// Gets the Entity definition for the entities within this repository.
        /// </summary>
        /// <returns>The Entity Definition for this repository.</returns>
        public IEntityDefinition GetEntityDefinition()
        {
            return this.projectEntityDefinition;
        }

        /// <summary>
        /// Retrieves all entities matching the criteria in the restart information as well as updating the view when changes occur.
        /// </summary>
        /// <returns>The matching entities.</returns>
        public IReadOnlyCollection<IEntity> GetEntities()
        {
            var projectEntities = new List<IEntity>();

            this.requestQueue.QueueRequestAndWait(
                () =>
                {
                    if (this.isDisposed)
                    {
                        throw new ObjectDisposedException("ProjectRepository");
                    }

                    if (this.state != RepositoryState.Current)
                    {
                        // Unlike GetAllEntities, a refresh error here is ignored, and an empty
                        // list is returned.
                        this.Refresh();
                    }

                    this.projectEntities.ForEach(e => projectEntities.Add(e.Clone()));
                },
                CancellationToken.None);

            return projectEntities;
        }

        /// <summary>
        /// Removes a project from the set of defined projects
        /// </summary>
        /// <param name="projectEntity">The project entity to remove.</param>
        /// <returns>An error if one occurs, otherwise TorlerenError.None.</returns>
        public IError RemoveProject(IEntity projectEntity)
        {
            TorlerenError result = new TorlerenError();
            this.requestQueue.QueueRequestAndWait(() =>
            {
                if (this.isDisposed)
                {
                    result.ErrorCode = ErrorCode.RepositoryIsDisposing;
                    return;
                }

                string projectIdentifier = (string)projectEntity["PROJECTNAME"].Value;

                // Open MASTER.DBF for read/write
                this.masterDbfStream = File.Open(
                    ExistingFile.Resolve(Path.Combine(this.masterFullPath, MasterDbf)),
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.ReadWrite);
                
                this.masterDbf = new DbfFile(this.system.DataAccessFactory.Encoding);
                this.masterDbf.Open(this.masterDbfStream);
                DbfRecord record = this.masterDbf.ReadNext();
                
                while (record != null)
                {
                    // Only the first live record whose name matches, ignoring case, is handled.
                    // The loop then breaks.
                    if (!record.IsDeleted
                        && record[0].TrimEnd().Equals(projectIdentifier, StringComparison.OrdinalIgnoreCase))
                    {
                        /* If we find the project we are removing, then
                         * 1) Remove the file watcher
                         * 2) Fire the notification that entities have changed
                         * 3) Remove the physical files of the actual project
                         * 4) Update MASTER.DBF with the deleted bit so we don't display the entity
                         * 5) Break to indicate we are done
                         */
                        if (this.projectCitWatchers.TryGetValue(projectIdentifier, out IWatcher watcher))
                        {
                            watcher.Dispose();
                            this.projectCitWatchers.Remove(projectIdentifier);
                        }

                        // Listeners are told of the deletion before the files are removed, so this
                        // event fires even if deleting the files fails later.
                        this.EntityChanged(EntityChangedEventAction.Deleted);
                        string projectPath = record[2].TrimEnd();
                        if (!Path.IsPathRooted(projectPath))
                        {
                            projectPath = Path.Combine(this.masterFullPath, projectPath);
                        }

                        try
                        {
                            // We rename and delete separately to detect error conditions.
                            string[] fileList = Directory.GetFiles(projectPath, ProjectCit);
                            // PROJECT.CIT is deleted first and on its own, so a locked project
                            // file is found before the folder is moved. File.Delete is tried up to
                            // 3 times, 1 second apart.
                            for (int i = 0; i < fileList.Length; i++)
                            {
                                string file = fileList[i];

                                // Retry 3 times if the file is in use and will not open the first time
                                Retry.Do(() => File.Delete(file), TimeSpan.FromSeconds(1));
                            }

                            // The folder is first moved to a random name next to it, then deleted.
                            // A failure partway through therefore leaves no half-deleted folder
                            // under the project's own path. If the random name is taken, the temp
                            // folder is tried instead.
                            string parentDirectory = Path.GetFullPath(Path.Combine(projectPath, ".."));
                            string tempPath = Path.Combine(parentDirectory, Path.GetRandomFileName());
                            while (Directory.Exists(tempPath))
                            {
                                tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                            }

                            Directory.Move(projectPath, tempPath);
                            RecursiveDelete(projectIdentifier, tempPath);                            
                        }
                        catch (IOException ex)
                        {
                            result = new TorlerenError(ErrorCode.ProjectFileIsInUseByAnotherApplication) 
                            { 
                                Message = string.Format(CultureInfo.CurrentUICulture, ScadaSystemResources.Error_ProjectDeleteFailed, projectIdentifier, projectPath, ex.Message)
                            };
                        }
                        catch (SecurityException ex)
                        {
                            result = new TorlerenError(ErrorCode.ProjectFileIsInUseByAnotherApplication)
                            {
                                Message = string.Format(CultureInfo.CurrentUICulture, ScadaSystemResources.Error_ProjectDeleteFailed, projectIdentifier, projectPath, ex.Message)
                            };
                        }
                        catch (SCADASystemException ex)
                        {
                            result = (TorlerenError)ex.Error;
                        }

                        // The record is marked deleted even if deleting the files failed. In that
                        // case the project disappears from the list, and the error is still
                        // returned.
                        record.IsDeleted = true;
                        this.masterDbf.Update(record);
                        break;
                    }

                    record = this.masterDbf.ReadNext();
                }

                this.masterDbf.Close();
                var oldProjectEntities = this.projectEntities.ToList();
                // The project is dropped from memory by name, and the include hierarchy and other
                // repositories are updated to match.
                this.projectEntities.RemoveAll(entity => ((string)entity["PROJECTNAME"].Value).Equals((string)projectEntity["PROJECTNAME"].Value, StringComparison.OrdinalIgnoreCase));
                if (this.InternalProjectChangeDetected(oldProjectEntities))
                {
                    this.EntityChanged(EntityChangedEventAction.Modified);
                }
            },
            CancellationToken.None);
            return result;
        }

        /// <summary>
        /// Cleans up unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.requestQueue.QueueRequestAndWait(
                () => 
                {
                    if (this.isDisposed)
                    {
                        return;
                    }

                    // Setting the flag inside the queue means later queued operations see it and
                    // stop. Dispose can safely be called twice.
                    this.isDisposed = true;
                    this.ClearWatchers();
                    this.includeRepository.EntityChangedEvent -= this.OnProjectHierarchyChanged;
                    this.DisposeWatcher(this.masterDbfFileWatcher);
                },
                CancellationToken.None);
        }

        /// <summary>
        /// Returns a list of the current projects and their hierarchy.
        /// </summary>
        /// <param name="projectTrees">Out parameter that will contain a read only collection of IProjectTree.</param>
        /// <returns>If an error occurs an IError will be returned with some indication of an error, otherwise TorlerenError.None.</returns>
        public IError GetProjectTrees(out IReadOnlyCollection<IProjectTree> projectTrees)
        {
            IError result = new TorlerenError();
            projectTrees = new List<IProjectTree>();
            IReadOnlyCollection<IProjectTree> allProjects = projectTrees;
            
            this.requestQueue.QueueRequestAndWait(
                () =>
                {
                    if (this.state != RepositoryState.Current)
                    {
                        result = this.Refresh();
                        if (result.HasError())
                        {
                            return;
                        }
                    }

                    // The trees are shared with the cache. Only each ProjectEntity is replaced
                    // with a clone, so callers cannot change the cached entities.
                    allProjects = this.projectTrees;
                    foreach (IProjectTree tree in allProjects)
                    {
                        ((ProjectTree)tree).ProjectEntity = tree.ProjectEntity.Clone();
                    }
                },
                CancellationToken.None);

            projectTrees = allProjects;
            return result;
        }

        /// <summary>
        /// Updates the include hierarchy.
        /// </summary>
        public void UpdateIncludeHierachy()
        {
            // The flag means at most one hierarchy update is waiting in the queue at a time. It is
            // cleared before the work runs, so a change that arrives during the update queues one
            // more.
            if (Interlocked.CompareExchange(ref this.isUpdatingIncludeHeirachy, 1L, 0L) == 0L)
            {
                this.requestQueue.QueueRequest(
                    () =>
                    {
                        Interlocked.CompareExchange(ref this.isUpdatingIncludeHeirachy, 0L, 1L);
                        // The current list is passed as the old list, so no projects count as
                        // added or removed. Only the tree and the other repositories are brought
                        // up to date.
                        this.InternalProjectChangeDetected(this.projectEntities);
                    },
                    CancellationToken.None);
            }
        }

        /// <summary>
        /// Refreshes the repository asynchronously.
        /// </summary>
        /// <returns>The TorlerenError describing the result of the operation.</returns>
        public Task<TorlerenError> RefreshAsync()
        {
            return this.requestQueue.QueueRequest<TorlerenError>(Refresh, CancellationToken.None);
        }

        /// <summary>
        /// Modifies the master.dbf and the working Projects so that the project hierarchy contains only the project referenced by
        /// parentProject and its leaf children that are not referenced by other projects.
        /// </summary>
        /// <param name="parentProject">The project from which to remove the hierarchy.</param>
        /// <returns>A result containing all errors that occurred while performing this operation.  TorlerenError.ErrorCode will be NoError if no errors occurred.</returns>
        public TorlerenError UnlinkProjectTree(string parentProject)
        {
            TorlerenError response = new TorlerenError { ErrorCode = ErrorCode.NoError };
            this.requestQueue.QueueRequestAndWait(
                () =>
                {
                    // The tree is built fresh from the current entities and include links; the
                    // cached projectTrees are not used.
                    IProjectTree tree = this.InternalGetProjectTrees().FirstOrDefault(t => t.ProjectName.Equals(parentProject, StringComparison.OrdinalIgnoreCase));
                    if (tree == null)
                    {
                        // The project was not found.
                        response.ErrorCode = ErrorCode.EntityNotFound;
                        return;
                    }

                    /*
                     * We are building the new tree structure with a breadth first traversal of graph.
                     * treesToUnlinkWhite is a list of projects whose links to their parents will be removed.
                     * graphTraversal enumerates the projects in a breadth first manner.
                     */
                    IEnumerator<IProjectTree> graphTraversal = tree.BreadthFirstTraversal().GetEnumerator();
                    // The first element of the traversal is the root itself, so the root is always
                    // unlinked.
                    graphTraversal.MoveNext();
                    var treesToUnlinkWhite = new List<IProjectTree> { graphTraversal.Current };
                    var visitedGrayTrees = new List<Tuple<List<IProjectTree>, IProjectTree>>();
                    while (graphTraversal.MoveNext())
                    {
                        IProjectTree currentTree = graphTraversal.Current;
                        // "White" means a project all of whose parents are being unlinked, so it
                        // is unlinked too. "Gray" means a project with at least one parent that is
                        // still kept; it waits in visitedGrayTrees with its remaining parents. For
                        // example, if C has parents A (the root) and B, and B is only reached
                        // through A, then C turns white once B turns white.
                        if (currentTree.Parents.All(x => treesToUnlinkWhite.Contains(x)))
                        {
                            treesToUnlinkWhite.Add(currentTree);
                            var grayTreesToRemoveFromQueue = new Queue<IProjectTree>();
                            // Making one tree white can clear the last pending parent of several
                            // gray trees. Each of those is then fed through the same check, so the
                            // change spreads until no gray tree changes.
                            while (true)
                            {
                                foreach (var item in visitedGrayTrees)
                                {
                                    item.Item1.Remove(currentTree);
                                    if (item.Item1.Count == 0)
                                    {
                                        // Since all of this trees parents are unlinked, this tree should be unlinked
                                        treesToUnlinkWhite.Add(item.Item2);
                                        grayTreesToRemoveFromQueue.Enqueue(item.Item2);
                                    }
                                }

                                // Removing trees from visitedGrayTrees that are no longer in a gray state
                                visitedGrayTrees = visitedGrayTrees.Where(x => x.Item1.Count > 0).ToList();

                                // If no more working gray trees, then we are finished.
                                if (grayTreesToRemoveFromQueue.Count == 0)
                                {
                                    break;
                                }

                                currentTree = grayTreesToRemoveFromQueue.Dequeue();
                            }
                        }
                        else
                        {
                            visitedGrayTrees.Add(Tuple.Create(currentTree.Parents.Except(treesToUnlinkWhite).ToList(), currentTree));
                        }
                    }

                    var projectEntitiesToRemove = treesToUnlinkWhite.Select(x => x.ProjectEntity).ToList();
                    if (projectEntitiesToRemove.Count == 0)
                    {
                        return;
                    }

                    // Special projects are never removed from MASTER.DBF, even when they are
                    // inside the unlinked tree.
                    var projectsToRemove = projectEntitiesToRemove.Select(x => (string)x["PROJECTNAME"].Value).Where(x => !this.system.SpecialProjects.Any(project => project.Equals(x, StringComparison.InvariantCultureIgnoreCase))).ToList();
                    try
                    {
                        // Open MASTER.DBF for read/write
                        this.masterDbfStream = File.Open(
                            ExistingFile.Resolve(Path.Combine(this.masterFullPath, MasterDbf)),
                            FileMode.Open,
                            FileAccess.ReadWrite,
                            FileShare.ReadWrite);

                        // Unlike Refresh, this opens MASTER.DBF with the current culture's ANSI
                        // code page rather than the system encoding.
                        this.masterDbf = new DbfFile(Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage));
                        this.masterDbf.Open(this.masterDbfStream);
                    }
                    catch (IOException)
                    {
                        response.ErrorCode = ErrorCode.ProjectMasterFileNotFound;
                        return;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        response.ErrorCode = ErrorCode.ProjectFileNoAccessPermission;
                        return;
                    }

                    try
                    {
                        DbfRecord record = this.masterDbf.ReadNext();
                        while (record != null)
                        {                            
                            if (record.IsDeleted)
                            {
                                record = this.masterDbf.ReadNext();
                                continue;
                            }

                            string recordProjectName = record[0].TrimEnd();
                            // A record is only marked deleted when its project also has a
                            // registered watcher. A listed project whose watcher could not be
                            // created during Refresh therefore stays in MASTER.DBF.
                            if (projectsToRemove.Any(x => x.Equals(recordProjectName, StringComparison.OrdinalIgnoreCase))
                                && this.projectCitWatchers.TryGetValue(recordProjectName, out IWatcher projectWatcher))
                            {
                                projectWatcher.Dispose();
                                this.projectCitWatchers.Remove(recordProjectName);
                                record.IsDeleted = true;
                                this.masterDbf.Update(record);
                            }

                            record = this.masterDbf.ReadNext();
                        }
                    }
                    catch (IOException)
                    {
                        response.ErrorCode = ErrorCode.ProjectMasterFileNotFound;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        response.ErrorCode = ErrorCode.ProjectFileNoAccessPermission;
                    }
                    finally
                    {
                        this.masterDbf.Close();
                    }

                    // This reloads from MASTER.DBF so the removed projects drop out and the tree
                    // change is passed on. Errors returned by this refresh are not added to the
                    // response.
                    this.Refresh();
                },
                CancellationToken.None);

            return response;
        }

        /// <summary>
        /// Create and persist a hierarchy of projects from a root project.
        /// The root of the project hierarchy will be defined by its PROJECT.CIT.INC property so that all projects
        /// (recursive) included therein will be exploded to map the whole trees of relationship.
        /// </summary>
        /// <param name="projectPath">The full path to the root of the project hierarchy</param>
        /// <returns>A result containing all errors that occurred while performing this operation.  TorlerenError.ErrorCode 
        ///          will be NoError if no errors occurred.</returns>
        public TorlerenError LinkProjectTree(string projectPath)
        {
            TorlerenError response = new TorlerenError();
            this.requestQueue.QueueRequestAndWait(() =>
            {
                // The root is matched by full path, ignoring case and trailing separators.
                IEntity rootProject = this.projectEntities.FirstOrDefault(x => ComparePathsEqual(x["Path"].Value.ToString(), projectPath));
                string projectName;
                if (rootProject == null)
                {
                    response = this.LinkProject(NormalizePathEnding(projectPath), out projectName);
                    if (response.ErrorCode != ErrorCode.NoError)
                    {
                        return;
                    }

                    response = this.Refresh();
                    if (response.ErrorCode != ErrorCode.NoError)
                    {
                        return;
                    }
                }
                else
                {
                    projectName = rootProject.GetProjectName();
                }

                // Candidate projects are taken only from the sibling folders of the root. For
                // example, for "C:\Projects\Main" every folder in "C:\Projects" is checked. A
                // folder whose PROJECT.CIT cannot be read is skipped without an error.
                string rootPath = Path.GetFullPath(Path.Combine(projectPath, ".." + Path.DirectorySeparatorChar));
                IEnumerable<string> allProjectPaths = Directory.EnumerateDirectories(rootPath);
                Dictionary<string, string> allProjects = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string projectDirectory in allProjectPaths)
                {
                    ProjectProperties props;
                    try
                    {
                        using (CitFileAccess projectCitFile = new CitFileAccess(projectDirectory, Encoding.Default))
                        {
                            int res = projectCitFile.GetProperties(out props);
                            if (res != 0)
                            {
                                continue;
                            }
                        }
                    }
                    catch (HRException)
                    {
                        continue;
                    }

                    // If two folders declare the same project name, the one enumerated last wins.
                    allProjects[props.Name] = projectDirectory;
                }

                var directoriesToParse = new List<string> { projectName };
                // This is a level-by-level walk of include links, starting from the root's name.
                // Each pass asks the include repository for the projects that the current names
                // include. Names that are already linked or are special projects are filtered out,
                // so the loop ends once no new project is found.
                do
                {
                    var projectsToInclude = new List<string>();
                    var results = this.includeRepository.GetAllEntities(directoriesToParse, out var includeRepositoryProjectsToInclude);
                    if (results.ErrorCode == ErrorCode.NoError)
                    {
                        projectsToInclude.AddRange(includeRepositoryProjectsToInclude.Select(x => (string)x["Name"].Value).Where(x => !this.projectEntities.Any(y => y.GetProjectName().Equals(x, StringComparison.OrdinalIgnoreCase))).Where(x => !this.system.SpecialProjects.Contains(x, StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase));
                    }
                    else
                    {
                        response.InnerErrors = response.InnerErrors.Concat(new List<IError> { results }).ToList();
                    }

                    directoriesToParse.Clear();
                    bool retrieveNewDefinitions = false;
                    foreach (string includeName in projectsToInclude)
                    {
                        IError error = new TorlerenError();
                        if (allProjects.TryGetValue(includeName, out string includePath))
                        {
                            IEntity parentProject = this.projectEntities.FirstOrDefault(x => x.GetProjectName().Equals(includeName, StringComparison.OrdinalIgnoreCase));
                            if (parentProject == null)
                            {
                                error = this.LinkProject(NormalizePathEnding(allProjects[includeName]), out projectName);
                                retrieveNewDefinitions = true;
                            }
                            else
                            {
                                projectName = parentProject.GetProjectName();
                            }

                            if (error.ErrorCode == ErrorCode.NoError)
                            {
                                directoriesToParse.Add(projectName);
                            }
                            else
                            {
                                response.InnerErrors = response.InnerErrors.Concat(new List<IError> { error }).ToList();
                            }

                            // Removing the name means a project reached again through another
                            // include is not linked twice.
                            allProjects.Remove(includeName);
                        }
                        else
                        {
                            // An included name with no matching sibling folder is recorded as
                            // EntityNotFound, and the walk goes on.
                            response.InnerErrors = response.InnerErrors.Concat(new List<IError> { new TorlerenError(ErrorCode.EntityNotFound) }).ToList();
                        }
                    }

                    // This refresh is needed so that the newly linked projects' own includes are
                    // visible to the include repository on the next pass.
                    if (retrieveNewDefinitions)
                    {
                        // Refresh to update include hierarchy (also fires appropriate callbacks)
                        TorlerenError nonLockingRefreshResults = this.Refresh();
                        if (nonLockingRefreshResults.ErrorCode != ErrorCode.NoError)
                        {
                            response = nonLockingRefreshResults;
                            return;
                        }
                    }
                }
                while (directoriesToParse.Count > 0);

                // Create error if any projects found were not able to be linked
                if (response.InnerErrors.Count > 0)
                {
                    response.ErrorCode = ErrorCode.Error;
                }
            },
            CancellationToken.None);

            return response;
        }

        /// <summary>
        /// Suspends refreshing of the project definition repository.
        /// </summary>
        /// <returns>Returns an error if the suspend fails otherwise TorlerenError.None.</returns>
        public TorlerenError SuspendRefresh()
        {
            // This is set without going through the request queue; a refresh already running is
            // not interrupted.
            this.bSuspendRefresh = true;
            return new TorlerenError();
        }

        /// <summary>
        /// Resumes refreshing of the project definition repository.
        /// </summary>
        /// <returns>Returns an error if the resume fails otherwise TorlerenError.None.</returns>
        public TorlerenError ResumeRefresh()
        {
            this.bSuspendRefresh = false;
            this.RefreshAsync();
            return new TorlerenError();
        }

        /// <summary>
        /// Normalizes the path ends to hold a single directory separator character.
        /// </summary>
        /// <param name="path">The path to normalize.</param>
        /// <returns>The normalized path.</returns>
        private static string NormalizePathEnding(string path)
        {
            // For example, "C:\P", "C:\P\\" and "C:\P/" all become "C:\P\".
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Create a form for categories that contain the properties that are displayed for each project.
        /// </summary>
        /// <returns>A project form definition.</returns>
        private static FrmFormDefinition GetFormDefinition()
        {
            FrmFormDefinition projectFormat = new FrmFormDefinition
            {
                MenuName = "Projects",
                TitleName = "Projects",
                DatabaseFileName = "Projects",
                ProjectColumnDisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_Project,
                IndexMode = IndexModes.NotIndexed,
                Fields = new[]
                {
                    new FrmFieldDefinition { Index = 1, Name = "Title", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_Title, Readonly = true, MaxLength = 256 },
                    new FrmFieldDefinition { Index = 2, Name = "Path", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_Path, Readonly = true, MaxLength = 256 },
                    new FrmFieldDefinition { Index = 3, Name = "Status", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_Status, Readonly = true, MaxLength = 256 },
                    new FrmFieldDefinition { Index = 4, Name = "IsCompiled", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_CompilationStatus, Readonly = true },
                    new FrmFieldDefinition { Index = 5, Name = "Description", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_Description, Readonly = true, MaxLength = 256 },
                    new FrmFieldDefinition { Index = 6, Name = "MajorRevision", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_MajorRevision, Readonly = true, MaxLength = 256 },
                    new FrmFieldDefinition { Index = 7, Name = "MinorRevision", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_MinorRevision, Readonly = true, MaxLength = 256 },
                    new FrmFieldDefinition { Index = 8, Name = "Date", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_Date, Readonly = true, MaxLength = 256 },
                    new FrmFieldDefinition { Index = 9, Name = "Time", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_Time, Readonly = true, MaxLength = 256 },
                    new FrmFieldDefinition { Index = 10, Name = "Version", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_ProductVersion, Readonly = true, MaxLength = 256 },
                    new FrmFieldDefinition { Index = 11, Name = "TemplateStyle", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_TemplateStyle, Readonly = true, MaxLength = 256 },
                    new FrmFieldDefinition { Index = 12, Name = "Resolution", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_Resolution, Readonly = true },
                    new FrmFieldDefinition { Index = 13, Name = "ShowsTitle", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_ShowsTitle, Readonly = true },
                    new FrmFieldDefinition { Index = 14, Name = "IsReadOnly", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_IsReadOnly, Readonly = true },
                    new FrmFieldDefinition { Index = 15, Name = "Background", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_Background, Readonly = true },
                    new FrmFieldDefinition { Index = 16, Name = "BackgroundColor", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_BackgroundColor, Readonly = true },
                    new FrmFieldDefinition { Index = 17, Name = "Privilege", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_Privileges, Readonly = true, MaxLength = 256 },
                    new FrmFieldDefinition { Index = 18, Name = "ProjectOID", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_ProjectOID, Readonly = true, MaxLength = 256 },
                    new FrmFieldDefinition { Index = 19, Name = "ProjectGUID", DisplayName = ProjectRepositoryResources.ProjectRepository_DisplayName_ProjectGUID, Readonly = true, MaxLength = 40 },
                }
            };
            return projectFormat;
        }

        /// <summary>
        /// Given a project name and project path, this will recursively delete the project, including all subdirectories with the given
        /// path.  Error checking will be performed.
        /// </summary>
        /// <param name="projectName">A string containing the project name.</param>
        /// <param name="projectPath">A string containing the project path.</param>
        private static void RecursiveDelete(string projectName, string projectPath)
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(projectPath);
                foreach (var directoryItem in directory.GetFileSystemInfos())
                {
                    ProjectRepository.RecursiveDelete(projectName, directoryItem);
                }

                // Attempt to get rid of the readonly attribute on the directory
                directory.Attributes &= ~FileAttributes.ReadOnly;
                directory.Delete();
            }
            catch (IOException e)
            {
                var error = new TorlerenError(ErrorCode.ProjectFileIsInUseByAnotherApplication);
                error.Message = string.Format(CultureInfo.CurrentUICulture, ScadaSystemResources.Error_ProjectDeleteFailed, projectName, projectPath, e.Message);
                // Both IO and security failures are wrapped with the path where they happened.
                // RemoveProject turns them into its returned error.
                throw new SCADASystemException(error);
            }
            catch (SecurityException e)
            {
                var error = new TorlerenError(ErrorCode.ProjectFileIsInUseByAnotherApplication);
                error.Message = string.Format(CultureInfo.CurrentUICulture, ScadaSystemResources.Error_ProjectDeleteFailed, projectName, projectPath, e.Message);
                throw new SCADASystemException(error);
            }
        }

        /// <summary>
        /// Given a project name and file system info, this will recursively delete the project, including all subdirectories with the given
        /// path.  Error checking will be performed.
        /// </summary>
        /// <param name="projectName">A string containing the project name.</param>
        /// <param name="fileSystemInfo">A FileSystemInfo used to determine if the item is a file or folder.</param>
        private static void RecursiveDelete(string projectName, FileSystemInfo fileSystemInfo)
        {
            try
            {
                if (fileSystemInfo is DirectoryInfo directory)
                {
                    RecursiveDelete(projectName, directory.FullName);
                }
                else
                {
                    // Attempt to get rid of the readonly attribute.
                    fileSystemInfo.Attributes &= ~FileAttributes.ReadOnly;
                    fileSystemInfo.Delete();
                }
            }
            catch (IOException e)
            {
                var error = new TorlerenError(ErrorCode.ProjectFileIsInUseByAnotherApplication);
                error.Message = string.Format(CultureInfo.CurrentUICulture, ScadaSystemResources.Error_ProjectDeleteFailed, projectName, fileSystemInfo.FullName, e.Message);
                throw new SCADASystemException(error);
            }
            catch (SecurityException e)
            {
                var error = new TorlerenError(ErrorCode.ProjectFileIsInUseByAnotherApplication);
                error.Message = string.Format(CultureInfo.CurrentUICulture, ScadaSystemResources.Error_ProjectDeleteFailed, projectName, fileSystemInfo.FullName, e.Message);
                throw new SCADASystemException(error);
            }
        }        

        /// <summary>
        /// Refreshes the repository, re-reading all database info
        /// </summary>
        /// <returns>An error if one occurred, otherwise TorlerenError.None.</returns>
        private TorlerenError Refresh()
        {
            TorlerenError result = new TorlerenError();
            // While refresh is suspended this returns success without touching the list, so
            // callers get whatever projects were loaded last. ResumeRefresh queues a full refresh.
            if (this.bSuspendRefresh)
            {
                return result;
            }

            // This is a snapshot taken before the clear, so InternalProjectChangeDetected can tell
            // what was added and what was removed.
            var oldProjectEntities = this.projectEntities.ToList();
            this.projectEntities.Clear();
            // Every PROJECT.CIT watcher is rebuilt from the current MASTER.DBF records. A project
            // removed from the table therefore loses its watcher here.
            this.ClearWatchers();

            var records = new List<Tuple<string, string, string, string>>();
            try
            {
                // Open MASTER.DBF for read-only
                this.masterDbfStream = File.Open(
                    ExistingFile.Resolve(Path.Combine(this.masterFullPath, MasterDbf)),
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite);

                this.projectEntities = new List<IEntity>();
                this.masterDbf = new DbfFile(this.system.DataAccessFactory.Encoding);
                this.masterDbf.Open(this.masterDbfStream);
                DbfRecord record = this.masterDbf.ReadNext();
                while (record != null)
                {
                    if (!record.IsDeleted)
                    {
                        string projectName = record[0].Trim();
                        // The match is exact and case-sensitive, so a record named "SYSTEM" is not
                        // skipped.
                        if (projectName == "System")
                        {
                            // Special case: skip 'System' since it has no project.cit
                            record = this.masterDbf.ReadNext();
                            continue;
                        }

                        string oid = record[1].Trim();
                        string projectPath = record[2].Trim();
                        // A relative path in the table is taken relative to the folder that holds
                        // MASTER.DBF. For example, "Proj1" under "C:\Data" becomes
                        // "C:\Data\Proj1\".
                        if (!Path.IsPathRooted(projectPath))
                        {
                            projectPath = Path.Combine(this.masterFullPath, projectPath);
                        }

                        projectPath = NormalizePathEnding(projectPath);

                        // Rare occurrence when entries in the dbf are filled with spaces causing the project path to be the current working directory
                        string timestamp = record[8].Trim();
                        records.Add(Tuple.Create(projectName, oid, projectPath, timestamp));
                        // A watcher that cannot be created, for example because the folder is
                        // missing, is skipped without failing the refresh. The project still stays
                        // in the records list.
                        try
                        {
                            // Creating the watcher can generate an exception
                            if (!this.projectCitWatchers.TryGetValue(projectName, out IWatcher watcher))
                            {
                                watcher = this.CreateFileWatcher(projectPath, ProjectCit);
                                this.projectCitWatchers.Add(projectName, watcher);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (ex is SecurityException
                                || ex is DirectoryNotFoundException
                                || ex is UnauthorizedAccessException
                                || ex is PathTooLongException
                                || ex is ArgumentException)
                            {
                                // Missing Projects should be listed as projects
                                // Don't throw.
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }

                    record = this.masterDbf.ReadNext();
                }
            }
            catch (DirectoryNotFoundException ex)
            {
                result.ErrorCode = ErrorCode.ProjectMasterFileNotFound;
                result.HResult = ex.HResult;
            }
            catch (FileNotFoundException ex)
            {
                result.ErrorCode = ErrorCode.ProjectMasterFileNotFound;
                result.HResult = ex.HResult;
            }
            catch (IOException ex)
            {
                result.ErrorCode = ErrorCode.ProjectMasterFileNotFound;
                result.HResult = ex.HResult;
            }
            finally
            {
                // masterDbf may still be the object left by an earlier operation when File.Open
                // fails. Close is then called on that older object.
                if (this.masterDbf != null)
                {
                    this.masterDbf.Close();
                }
            }

            if (result.ErrorCode != ErrorCode.NoError)
            {
                // A failed refresh leaves projectEntities empty and fires no events. The next
                // GetEntities, GetAllEntities or GetProjectTrees call tries the refresh again,
                // because the state is not Current.
                this.state = RepositoryState.Failed;
                return result;
            }

            // The state is set to Current before the project files are read. A throw from the
            // parallel pass therefore leaves the repository marked Current, with projectEntities
            // still empty.
            this.state = RepositoryState.Current;

            // Open project files in parallel
            ConcurrentBag<IEntity> projectEntities = new ConcurrentBag<IEntity>();
            // Reading PROJECT.CIT files is the slow part, so it runs in parallel after MASTER.DBF
            // is closed. A project whose file is missing or unreadable is still added with default
            // properties, so it stays listed. Any other exception ends the loop and comes out of
            // Parallel.ForEach as an AggregateException.
            Parallel.ForEach(
                records,
                projectDetails =>
                {
                    var props = new ProjectProperties();
                    string cachedProjectName = projectDetails.Item1;
                    string cachedOid = projectDetails.Item2;
                    string cachedPath = projectDetails.Item3;
                    string cachedTimestamp = projectDetails.Item4;
                    try
                    {
                        using (CitFileAccess fileAccess = new CitFileAccess(cachedPath, Encoding.Default))
                        {
                            fileAccess.GetProperties(out props);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex is HRException
                            || ex is SecurityException
                            || ex is DirectoryNotFoundException
                            || ex is UnauthorizedAccessException
                            || ex is PathTooLongException
                            || ex is ArgumentException)
                        {
                            // Missing Projects should be listed as projects
                        }
                        else
                        {
                            throw;
                        }
                    }

                    projectEntities.Add(
                        new TorlerenEntity(
                            cachedPath.ToUpperInvariant(),
                            this.projectEntityDefinition,
                            new object[]
                            {
                                cachedProjectName,
                                cachedOid,
                                cachedPath,
                                cachedTimestamp,
                                props.IsCompiled,
                                props.Description,
                                props.MajorRevision,
                                props.MinorRevision,
                                props.Date,
                                props.Time,
                                props.Version,
                                props.TemplateStyle,
                                props.Resolution,
                                props.ShowsTitle,
                                props.IsReadOnly,
                                props.Background,
                                props.BackGroundColor,
                                props.Privilege,
                                props.ProjectOID,
                                props.ProjectGUID
                            }));
                });

            var projectEntitesCollection = projectEntities.ToList();
            foreach (var record in records)
            {
                var projectName = record.Item1;
                int hr = projectEntitesCollection.FindIndex(0, x => x.GetProjectName().Equals(projectName, StringComparison.OrdinalIgnoreCase));
                // The two lists hold the same names, since each record added exactly one entity in
                // the parallel pass, so FindIndex finds a match. Removing each match once keeps
                // duplicates paired: two records named "A" take the first and then the second "A"
                // entity. The result follows the MASTER.DBF record order, not the order the
                // parallel pass finished in.
                this.projectEntities.Add(projectEntitesCollection[hr]);
                projectEntitesCollection.RemoveAt(hr);
            }

            // Project changes are pushed to the include repository and all other repositories
            // before any listener is told. The action passed is Deleted even when projects were
            // only added or modified.
            if (this.InternalProjectChangeDetected(oldProjectEntities))
            {
                this.EntityChanged(EntityChangedEventAction.Deleted);
            }

            return result;
        }

        private List<ProjectTree> InternalGetProjectTrees()
        {
            // Each include entity links two project names: column 0 and column 1. The local names
            // are swapped on purpose. The project named in column 0 gets the column 1 project as a
            // child.
            this.includeRepository.GetAllEntities(out IReadOnlyCollection<IEntity> allIncludeEntities);
            List<ProjectTree> trees = this.projectEntities.Select(projectEntity => new ProjectTree(projectEntity["ProjectName"].Value.ToString(), projectEntity)).ToList();
            foreach (var includeEntity in allIncludeEntities)
            {
                var child = (string)includeEntity[0].Value;
                var parent = (string)includeEntity[1].Value;
                IProjectTree parentTree = null;
                IProjectTree childTree = null;
                foreach (var projectTree in trees)
                {
                    // This uses a current-culture comparison, unlike the ordinal comparisons used
                    // elsewhere for project names.
                    if (projectTree.ProjectName.Equals(child, StringComparison.CurrentCultureIgnoreCase))
                    {
                        parentTree = projectTree;
                    }

                    if (projectTree.ProjectName.Equals(parent, StringComparison.CurrentCultureIgnoreCase))
                    {
                        childTree = projectTree;
                    }
                }

                if (parentTree != null && childTree != null && !parentTree.Children.Contains(childTree))
                {
                    // A link is skipped if the would-be child already contains the parent
                    // somewhere below it, so no cycle is ever built.
                    if (!childTree.ContainsProject(e => (string)e["PROJECTNAME"].Value, new List<string> { parentTree.ProjectName }))
                    {
                        parentTree.Children.Add(childTree);
                        childTree.Parents.Add(parentTree);
                    }
                }
            }

            // A project named "Include", if present, becomes a child of every project that has no
            // children. That makes it the shared bottom of every chain.
            ProjectTree parentProject = trees.FirstOrDefault(projectTree => string.Equals(projectTree.ProjectName, "Include", StringComparison.OrdinalIgnoreCase));

            if (parentProject != null)
            {
                foreach (ProjectTree projectTree in trees)
                {
                    // If this node has no children
                    if (!projectTree.Children.Any() && projectTree != parentProject)
                    {
                        projectTree.Children.Add(parentProject);
                        parentProject.Parents.Add(projectTree);
                    }
                }
            }

            return trees;
        }

        private TorlerenError RenameProject(string oldProjectName, string newProjectName)
        {
            TorlerenError result = new TorlerenError();

            try
            {
                this.masterDbfStream = File.Open(ExistingFile.Resolve(Path.Combine(this.masterFullPath, MasterDbf)), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                
                this.masterDbf = new DbfFile(this.system.DataAccessFactory.Encoding);
                this.masterDbf.Open(this.masterDbfStream);
                DbfRecord record = this.masterDbf.ReadNext();
                while (record != null)
                {
                    // Only the first live record whose name matches is renamed. Names are compared
                    // ignoring case, with trailing padding removed.
                    if (!record.IsDeleted && record[0].TrimEnd().Equals(oldProjectName, StringComparison.OrdinalIgnoreCase))
                    {
                        record[0] = newProjectName;
                        this.masterDbf.Update(record);
                        break;
                    }

                    record = this.masterDbf.ReadNext();
                }

                this.masterDbf.Close();
            }
            catch (FileNotFoundException ex)
            {
                result.ErrorCode = ErrorCode.ProjectMasterFileNotFound;
                result.HResult = ex.HResult;
            }
            catch (IOException ex)
            {
                result.ErrorCode = ErrorCode.ProjectMasterFileNotFound;
                result.HResult = ex.HResult;
            }

            return result;
        }

        private bool InternalProjectChangeDetected(List<IEntity> oldProjectEntities)
        {
            var newProject = this.projectEntities;

            // Equality here is decided by EntityFieldComparer, so a project whose fields changed
            // counts both as removed and as added.
            var addedEntities = newProject.Except(oldProjectEntities, entityComparer).ToList();
            var removedEntities = oldProjectEntities.Except(newProject, entityComparer).ToList();
            var includeRepository = this.includeRepository.GetRequestQueue();
            // The include repository's queue is locked to this thread, so its Remove and Add calls
            // run inline and are not queued behind this thread. The queue is unlocked on the early
            // return below, or in the finally block further down.
            includeRepository.LockQueueToCurrentThread();
            foreach (IEntity entity in removedEntities)
            {
                this.includeRepository.RemoveProject(entity);
            }

            foreach (IEntity entity in addedEntities)
            {
                this.includeRepository.AddProject(entity);
            }

            IReadOnlyCollection<IProjectTree> newProjectTrees = this.InternalGetProjectTrees();
            TreeChange treeChange = this.projectTrees.GetProjectTreeChanges(newProjectTrees, entityComparer);
            // If the tree has no changes, no other repository is touched and no event fires.
            if (!treeChange.StructureChanged && treeChange.AddedProjects.Count == 0 && treeChange.DeletedProjects.Count == 0 && treeChange.ModifiedProjects.Count == 0)
            {
                includeRepository.UnlockQueue();
                return false;
            }

            // Columns only need recalculating when the set of projects changes or a project is
            // renamed. A change to fields alone does not require it.
            var shouldCalculateColumns = treeChange.AddedProjects.Count > 0 || treeChange.DeletedProjects.Count > 0 || treeChange.ModifiedProjects.Any(x => !x.OldProject.GetProjectName().Equals(x.NewProject.GetProjectName(), StringComparison.OrdinalIgnoreCase));
            this.projectTrees = newProjectTrees;
            this.includeRepository.UpdateProjectTree(newProjectTrees);

            var allCreatedRepositories = this.system.GetCreatedRepositories();
            // Only pairs whose path or name changed are removed and re-added in the other
            // repositories. Changes to other fields are not passed on here.
            var modifiedProjects = treeChange.ModifiedProjects.Where(entityPair => !ComparePathsEqual(entityPair.OldProject["Path"].Value.ToString(), entityPair.NewProject["Path"].Value.ToString()) || !entityPair.OldProject["PROJECTNAME"].Value.ToString().Equals(entityPair.NewProject["PROJECTNAME"].Value.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
            try
            {
                // All non-Include queues are locked before any repository is changed, so every one
                // of them updates inline on this thread. The finally block unlocks every
                // TorlerenRepository queue, including the Include queue locked above.
                foreach (var repository in allCreatedRepositories.OfType<TorlerenRepository>())
                {
                    if (!repository.RepositoryRef.Equals("Include", StringComparison.OrdinalIgnoreCase))
                    {
                        repository.GetRequestQueue().LockQueueToCurrentThread();
                    }
                }

                foreach (var repository in allCreatedRepositories.OfType<TorlerenRepository>())
                {
                    if (repository.RepositoryRef.Equals("Include", StringComparison.OrdinalIgnoreCase))
                    {
                        // The Include repository has already been given the removed and added
                        // projects and the new tree above, so it only needs the Reset.
                        if (shouldCalculateColumns)
                        {
                            repository.NotifyChange(EntityChangedEventAction.Reset, string.Empty, false);
                        }
                    }
                    else
                    {
                        foreach (var projectPair in modifiedProjects)
                        {
                            repository.RemoveProject(projectPair.OldProject);
                            repository.AddProject(projectPair.NewProject);
                        }

                        foreach (var deletedProject in treeChange.DeletedProjects)
                        {
                            repository.RemoveProject(deletedProject);
                        }

                        foreach (var addedProject in treeChange.AddedProjects)
                        {
                            repository.AddProject(addedProject);
                        }

                        repository.UpdateProjectTree(newProjectTrees);
                        if (shouldCalculateColumns)
                        {
                            repository.NotifyChange(EntityChangedEventAction.Reset, string.Empty, false);
                        }
                    }
                }
            }
            finally
            {
                foreach (TorlerenRepository repository in allCreatedRepositories.OfType<TorlerenRepository>())
                {
                    repository.GetRequestQueue().UnlockQueue();
                }
            }

            // EntityFileAccess is optional, and it gets the same remove and add sequence after the
            // repository queues are unlocked.
            if (this.EntityFileAccess != null)
            {
                foreach (var projectPair in modifiedProjects)
                {
                    this.EntityFileAccess.RemoveProject(projectPair.OldProject);
                    this.EntityFileAccess.AddProject(projectPair.NewProject);
                }

                foreach (var deletedProject in treeChange.DeletedProjects)
                {
                    this.EntityFileAccess.RemoveProject(deletedProject);
                }

                foreach (var addedProject in treeChange.AddedProjects)
                {
                    this.EntityFileAccess.AddProject(addedProject);
                }
            }

            return true;
        }

        /// <summary>
        /// Creates a file watcher.
        /// </summary>
        /// <param name="directory">The directory to watch.</param>
        /// <param name="fileName">The file name to watch.</param>
        /// <returns>The created watcher.</returns>
        private IWatcher CreateFileWatcher(string directory, string fileName)
        {
            IWatcher watcher = this.fileWatcherFactory.CreateFileWatcher(directory, fileName);

            watcher.Changed += this.OnProjectHierarchyChanged;
            watcher.Created += this.OnProjectHierarchyChanged;
            watcher.Deleted += this.OnProjectHierarchyChanged;
            watcher.Renamed += this.OnProjectHierarchyChanged;
            return watcher;
        }

        /// <summary>
        /// Method that handles changes to the DBFs
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The arguments of the event.</param>
        private void OnProjectHierarchyChanged(object sender, EventArgs e)
        {
            // Bursts of watcher events collapse into one queued refresh. The flag is reset at the
            // start of the queued work, so events arriving during a refresh schedule exactly one
            // more.
            if (Interlocked.CompareExchange(ref this.isRefeshing, 1L, 0L) == 0L)
            {
                this.requestQueue.QueueRequest(() =>
                {
                    Interlocked.CompareExchange(ref this.isRefeshing, 0L, 1L);
                    this.Refresh();
                },
                    CancellationToken.None);
            }
        }

        /// <summary>
        /// Calls the entity changed event.
        /// </summary>
        /// <param name="action">The action the change represents.</param>
        private void EntityChanged(EntityChangedEventAction action)
        {
            if (this.EntityChangedEvent != null)
            {
                this.EntityChangedEvent(this, new EntityChangedEventArgs(action, this.RepositoryRef, string.Empty));
            }


            if (this.ProjectTreeChangedEvent != null)
            {
                List<IProjectTree> treeList = new List<IProjectTree>();
                treeList.AddRange(this.projectTrees);
                // The list is a new list, but the tree objects in it are the cached ones. Each
                // entity is cloned before listeners receive the trees.
                foreach (IProjectTree tree in treeList)
                {
                    ((ProjectTree)tree).ProjectEntity = tree.ProjectEntity.Clone();
                }

                this.ProjectTreeChangedEvent(this, new ProjectTreeChangedEventArgs(treeList));
            }
        }

        /// <summary>
        /// Clear the file watcher for project watcher files.
        /// </summary>
        private void ClearWatchers()
        {
            foreach (IWatcher watcher in this.projectCitWatchers.Values)
            {
                this.DisposeWatcher(watcher);
            }

            this.projectCitWatchers.Clear();
        }

        /// <summary>
        /// Disposes of a watcher object.
        /// </summary>
        /// <param name="watcher">The watcher to dispose.</param>
        private void DisposeWatcher(IWatcher watcher)
        {
            watcher.Changed -= this.OnProjectHierarchyChanged;
            watcher.Created -= this.OnProjectHierarchyChanged;
            watcher.Deleted -= this.OnProjectHierarchyChanged;
            watcher.Renamed -= this.OnProjectHierarchyChanged;
            watcher.Dispose();
        }

        /// <summary>
        /// Parses the given project file and links it to existing projects.
        /// </summary>
        /// <param name="projectPath">The path to the project to link.</param>
        /// <param name="projectName">The name of the project that was linked.</param>
        /// <returns>An error if one occurred, otherwise TorlerenError.None.</returns>
        private TorlerenError LinkProject(string projectPath, out string projectName)
        {
            TorlerenError error = new TorlerenError();
            projectName = null;
            ProjectProperties properties;
            try
            {
                using (CitFileAccess projectCitFile = new CitFileAccess(projectPath, Encoding.Default))
                {
                    int res = projectCitFile.GetProperties(out properties);
                    if (res != 0)
                    {
                        error.HResult = res;
                        error.ErrorCode = ErrorCode.ProjectFileLinkFailed;
                        return error;
                    }
                }
            }
            catch (HRException ex)
            {
                error.HResult = ex.hr;
                error.ErrorCode = ErrorCode.ProjectFileLinkFileFromProtectedConfiguration;
                return error;
            }

            // A project whose name is already listed is not added again. Its name is returned with
            // no error.
            if (this.projectEntities.Any(x => x.GetProjectName().Equals(properties.Name, StringComparison.OrdinalIgnoreCase)))
            {
                projectName = properties.Name;
                return error;
            }

            // Open master.dbf for read/write
            try
            {
                this.masterDbfStream = File.Open(
                    ExistingFile.Resolve(Path.Combine(this.masterFullPath, MasterDbf)),
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.ReadWrite);

                this.masterDbf = new DbfFile(Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage));
                this.masterDbf.Open(this.masterDbfStream);
            }
            catch (IOException)
            {
                error.ErrorCode = ErrorCode.ProjectMasterFileNotFound;
                return error;
            }
            catch (UnauthorizedAccessException)
            {
                error.ErrorCode = ErrorCode.ProjectFileNoAccessPermission;
                return error;
            }

            try
            {
                // Only the name and path columns are filled in; the other columns of the new
                // MASTER.DBF record stay at their defaults.
                var newRecord = new DbfRecord(this.masterDbf.Header) { IsDeleted = false };
                newRecord[0] = properties.Name;
                newRecord[2] = projectPath;
                this.masterDbf.Write(newRecord);
                projectName = properties.Name;
            }
            catch (IOException)
            {
                error.ErrorCode = ErrorCode.ProjectMasterFileNotFound;
            }
            catch (UnauthorizedAccessException)
            {
                error.ErrorCode = ErrorCode.ProjectFileNoAccessPermission;
            }
            finally
            {
                this.masterDbf.Close();
            }

            return error;
        }

        /// <summary>
        /// Provides the ability to retry an operation
        /// </summary>
        private static class Retry
        {
            /// <summary>
            /// Runs an action until it succeeds or gives up
            /// </summary>
            /// <param name="action">The action to run</param>
            /// <param name="retryInterval">The delay between attempts</param>
            /// <param name="maxAttemptCount">The maximum number of attempts</param>
            /// <remarks>
            /// On the last exception, the exception is thrown, otherwise any IO or Security exception is ignored
            /// </remarks>
            public static void Do(
                Action action,
                TimeSpan retryInterval,
                int maxAttemptCount = 3)
            {
                Do<object>(() =>
                {
                    action();
                    return null;
                }, retryInterval, maxAttemptCount);
            }

            /// <summary>
            /// Runs a function until it succeeds or gives up
            /// </summary>
            /// <typeparam name="T">The return type of the function</typeparam>
            /// <param name="func">The function to run</param>
            /// <param name="retryInterval">The delay between attempts</param>
            /// <param name="maxAttemptCount">The maximum number of attempts</param>
            /// <returns>The result of the function</returns>
            /// <remarks>
            /// On the last exception, the exception is thrown, otherwise any IO or Security exception is ignored
            /// </remarks>
            public static T Do<T>(
                Func<T> func,
                TimeSpan retryInterval,
                int maxAttemptCount = 3)
            {
                Exception exception = null;

                // For example, with the defaults the action is tried 3 times with 2 waits of
                // retryInterval, so about 2 seconds for a 1-second interval. Only IOException and
                // SecurityException are retried. The last one is rethrown, which resets its stack
                // trace.
                for (int i = 0; i < maxAttemptCount; i++)
                {
                    try
                    {
                        if (i > 0)
                        {
                            Thread.Sleep(retryInterval);
                        }

                        return func();
                    }
                    catch (IOException e)
                    {
                        exception = e;
                    }
                    catch (SecurityException e)
                    {
                        exception = e;
                    }
                }

                if (exception != null)
                {
                    throw exception;
                }

                // This is reached only when maxAttemptCount is 0 or less, because then func is
                // never run.
                return default(T);
            }
        }
    }
}
