/*
 * Runs a DBF-backed SCADA entity system in which entity definitions, repositories, project trees
 * and bulk updates are served through one object. Most public calls run on a single request queue
 * and wait for it, so the repository bag, the disposal flag and the transaction processors are
 * handled from queued work. Calls that only touch project trees go straight to the project
 * repository. Construction builds the project side first, then adds fixed help, function and
 * driver repositories. Other repositories are created lazily, one per entity definition, when
 * first requested. Updates are grouped per project and entity and written as DBF records, then as
 * files. Changed projects are then marked uncompiled and transaction processors are notified.
 * Change events from every repository are re-raised through the queue.
 */
namespace JaldeMex.SCADASystem
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using JaldeMex.Common.FileWatcher;
    using JaldeMex.Common.RequestQueue;
    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.ExpressionParser;
    using JaldeMex.FrmModel.Model;
    using JaldeMex.SCADASystem.CombinedDbfAccess;
    using JaldeMex.SCADASystem.Resources;

    internal class TorlerenSystem : ISystem, IDisposable
    {
        #region ISystem

        /// <summary>
        /// Raised from queued work in EntityChangeDetected with a null sender and the args passed
        /// on unchanged from the repository that reported the change.
        /// </summary>
        public event EventHandler<EntityChangedEventArgs> EntityChangedEvent;

        /// <summary>
        /// Not queued: this returns the same list object the system keeps, which includes the
        /// project definition appended in the constructor, together with a newly constructed error.
        /// </summary>
        public IError GetEntityDefinitions(out IReadOnlyCollection<IEntityDefinition> entityDefs)
        {
            entityDefs = this.entityDefinitions;
            return new TorlerenError();
        }

        /// <summary>
        /// Delegates to the bulk updater directly, outside the request queue.
        /// </summary>
        public void AddDummyRecordToChangesDBF(string projectPath)
        {
            this.bulkUpdater.AddDummyRecord(projectPath);
        }

        /// <summary>
        /// Out parameters cannot be captured by a lambda, so the queued work fills locals that are
        /// copied out after the wait. When disposed, the repository stays null and SystemDisposed
        /// is returned. Otherwise InternalGetRepository may create the repository on first use.
        /// </summary>
        public IError GetRepository(string entityDefinitionRef, out IRepository repository)
        {
            TorlerenError error = new TorlerenError();
            IRepository localRepository = null;
            this.requestQueue.QueueRequestAndWait((Action)(() =>
            {
                if (this.isDisposed)
                {
                    error.ErrorCode = ErrorCode.SystemDisposed;
                    return;
                }

                localRepository = this.InternalGetRepository(entityDefinitionRef, out error);
            }));
            repository = localRepository;
            return error;
        }

        /// <summary>
        /// Forces every definition's repository to exist before taking a snapshot. When disposed,
        /// an empty collection is returned rather than null, together with SystemDisposed.
        /// </summary>
        public IError GetRepositories(out IReadOnlyCollection<IRepository> repositories)
        {
            TorlerenError error = new TorlerenError();
            IReadOnlyCollection<IRepository> localRepositories = null;
            this.requestQueue.QueueRequestAndWait((Action)(() =>
            {
                if (this.isDisposed)
                {
                    localRepositories = new ReadOnlyCollection<IRepository>(new IRepository[] { });
                    error.ErrorCode = ErrorCode.SystemDisposed;
                    return;
                }

                this.CreateAllRepositories();
                // ToList copies the bag, so repositories added later do not show in the returned
                // collection.
                localRepositories = new ReadOnlyCollection<IRepository>(this.repositories.ToList());
            }));
            repositories = localRepositories;
            return error;
        }

        /// <summary>
        /// No disposal check is made here. The repository is added and its change events are
        /// forwarded, and the result is Success in every case.
        /// </summary>
        public IError AddRepository(IRepository repository)
        {
            var retVal = new TorlerenError(ErrorCode.Success);
            this.requestQueue.QueueRequestAndWait((Action)(() =>
            {
                this.repositories.Add(repository);
                repository.EntityChangedEvent += this.EntityChangeDetected;
            }));

            return retVal;
        }

        public IError GetProjectTrees(out IReadOnlyCollection<IProjectTree> projectTrees)
        {
            return this.projectRepository.GetProjectTrees(out projectTrees);
        }

        public IError GetProjects(out IEntityDefinition projectEntityDefinition, out IReadOnlyCollection<IEntity> projectEntities)
        {
            projectEntityDefinition = this.projectRepository.GetEntityDefinition();
            return this.projectRepository.GetAllEntities(out projectEntities);
        }

        /// <summary>
        /// Only the lookup runs on the queue, and the removal after the wait runs on the caller's
        /// thread. Names match case-insensitively on the ProjectName field, and with duplicate
        /// names the first entity found is removed. An unmatched name gives EntityNotFound carrying
        /// that name.
        /// </summary>
        public IError RemoveProject(string projectName)
        {
            TorlerenError error = new TorlerenError();
            IEntity projectEntity = null;

            this.requestQueue.QueueRequestAndWait((Action)(() =>
            {
                if (this.isDisposed)
                {
                    error.ErrorCode = ErrorCode.SystemDisposed;
                    return;
                }

                IReadOnlyCollection<IEntity> projects = this.projectRepository.GetEntities();
                projectEntity = projects.FirstOrDefault(entity => entity["ProjectName"].Value.ToString().Equals(projectName, StringComparison.OrdinalIgnoreCase));
            }));

            if (error.HasError())
            {
                return error;
            }

            if (projectEntity == null)
            {
                error.ErrorCode = ErrorCode.EntityNotFound;
                error.ProjectName = projectName;

                return error;
            }

            return this.projectRepository.RemoveProject(projectEntity);
        }

        public IError UnlinkProjectTree(string projectName)
        {
            return this.projectRepository.UnlinkProjectTree(projectName);
        }

        public IError LinkProjectTree(string projectPath)
        {
            return this.projectRepository.LinkProjectTree(projectPath);
        }

        /// <summary>
        /// Splits the request into project entities and all other entities, and refuses a request
        /// holding both with BulkUpdateMixedEntities. Project-only requests go to the project
        /// repository. Other entities are grouped per project and entity, written by the bulk
        /// updater, and followed by file deletes and writes, repository notifications, uncompile
        /// marking and transaction processors. A preparation warning is carried through as the
        /// result.
        /// </summary>
        public IError UpdateEntities(IBulkUpdate update, bool cascadeUpdates)
        {
            TorlerenBulkUpdate updateProjectNames = new TorlerenBulkUpdate { Updates = new List<IEntity>(), Deletes = new List<IEntity>() };
            TorlerenBulkUpdate updateRepositories = new TorlerenBulkUpdate { Updates = new List<IEntity>(), Deletes = new List<IEntity>() };

            foreach (IEntity updateEntity in update.Updates)
            {
                // First throws when an entity's definition ref is unknown. The refs are compared
                // with == here, so their casing must match exactly.
                IEntityDefinition entityDef = this.entityDefinitions.First(x => x.EntityDefinitionRef == updateEntity.EntityDefinitionRef);
                if (entityDef.EntityDefinitionRef == this.projectRepository.GetEntityDefinition().EntityDefinitionRef)
                {
                    updateProjectNames.Updates.Add(updateEntity);
                }
                else
                {
                    // Only definitions with an EDITCODE field get it recalculated, and the entity
                    // is changed in place before it is queued for writing.
                    if (entityDef.FieldDefinitions.Any(fieldDef => fieldDef.FieldDefinitionRef.Equals("EDITCODE", StringComparison.OrdinalIgnoreCase)))
                    {
                        this.UpdateEntityEditCode(updateEntity, entityDef);
                    }

                    updateRepositories.Updates.Add(updateEntity);
                }
            }

            // Deletes are only routed; their EDITCODE is left untouched.
            foreach (IEntity deleteEntity in update.Deletes)
            {
                IEntityDefinition entityDef = this.entityDefinitions.First(x => x.EntityDefinitionRef == deleteEntity.EntityDefinitionRef);
                if (entityDef.EntityDefinitionRef == this.projectRepository.GetEntityDefinition().EntityDefinitionRef)
                {
                    updateProjectNames.Deletes.Add(deleteEntity);
                }
                else
                {
                    updateRepositories.Deletes.Add(deleteEntity);
                }
            }

            if ((updateProjectNames.Updates.Count != 0 || updateProjectNames.Deletes.Count != 0) && (updateRepositories.Updates.Count != 0 || updateRepositories.Deletes.Count != 0))
            {
                return new TorlerenError(ErrorCode.BulkUpdateMixedEntities);
            }

            if (updateProjectNames.Updates.Count != 0 || updateProjectNames.Deletes.Count != 0)
            {
                return this.projectRepository.UpdateEntities(updateProjectNames);
            }

            // Every dictionary is keyed by a header of the form project name, backslash, entity
            // ref, as split below, and the keys compare case-insensitively. PrepareUpdateData
            // fills them.
            Dictionary<string, ICollection<EntityUpdate>> dictAdds = new Dictionary<string, ICollection<EntityUpdate>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ICollection<EntityUpdate>> dictUpdates = new Dictionary<string, ICollection<EntityUpdate>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ICollection<EntityUpdate>> dictDeletes = new Dictionary<string, ICollection<EntityUpdate>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ICollection<Tuple<string, byte[]>>> fileUpdates = new Dictionary<string, ICollection<Tuple<string, byte[]>>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ICollection<string>> fileDeletes = new Dictionary<string, ICollection<string>>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> headersUsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> repositoriesAffected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var err = TorlerenSystemUpdateHelper.PrepareUpdateData(this, updateRepositories, dictAdds, dictUpdates, dictDeletes, fileUpdates, fileDeletes, headersUsed, repositoriesAffected, cascadeUpdates);
            // Errors from preparation other than warnings are returned at once, before anything is
            // written.
            if (err.ErrorCode == ErrorCode.Success || err.Severity == ErrorSeverity.Warning)
            {
                List<DbfBulkUpdate> dbfBulkUpdates = new List<DbfBulkUpdate>();
                HashSet<string> projectsAffected = new HashSet<string>();

                // Each header becomes one DbfBulkUpdate, and missing dictionary entries become
                // empty lists so the loops below need no null checks. For example, header
                // "P1\Tags" finds project P1, takes PathToDBF from its Path field and sets
                // EntityRef to "Tags".
                foreach (var headerUsed in headersUsed)
                {
                    string[] headerSplit = headerUsed.Split('\\');
                    IEntity entityProject = this.projectRepository.GetEntities().FirstOrDefault(entity => ((string)entity["PROJECTNAME"].Value).Equals(headerSplit[0], StringComparison.OrdinalIgnoreCase));
                    if (entityProject == null)
                    {
                        // One unknown project aborts the whole update before any record or file is
                        // written.
                        return new TorlerenError(ErrorCode.EntityNotFound, 0, ErrorSeverity.Error, ScadaSystemResources.Error_SaveFailed + string.Format(ScadaSystemResources.Error_InvalidProject, headerSplit[0]), headerSplit[0], "ProjectRepository");
                    }

                    projectsAffected.Add(headerSplit[0]);

                    DbfBulkUpdate dbfBulkUpdate = new DbfBulkUpdate
                    {
                        PathToDBF = (string)entityProject["Path"].Value,
                        ProjectName = (string)entityProject["PROJECTNAME"].Value,
                        EntityRef = headerSplit[1],
                        Adds = dictAdds.ContainsKey(headerUsed) ? dictAdds[headerUsed] : new List<EntityUpdate>(),
                        Updates = dictUpdates.ContainsKey(headerUsed) ? dictUpdates[headerUsed] : new List<EntityUpdate>(),
                        Deletes = dictDeletes.ContainsKey(headerUsed) ? dictDeletes[headerUsed] : new List<EntityUpdate>(),
                        FileUpdates = fileUpdates.ContainsKey(headerUsed) ? fileUpdates[headerUsed] : new List<Tuple<string, byte[]>>(),
                        FileDeletes = fileDeletes.ContainsKey(headerUsed) ? fileDeletes[headerUsed] : new List<string>()
                    };

                    dbfBulkUpdates.Add(dbfBulkUpdate);
                }

                this.requestQueue.QueueRequestAndWait(() =>
                {
                    // Select is deferred, so this lookup runs again each time one of the loops
                    // below enumerates it.
                    var repositoriesUpdated = repositoriesAffected.Select(repName => this.GetRepository(repName) as TorlerenRepository);

                    foreach (TorlerenRepository rep in repositoriesUpdated)
                    {
                        // Each affected repository gets BeginUpdate before the write, and is later
                        // closed by either EndUpdate or UpdateFailed.
                        rep.BeginUpdate();
                    }

                    // Records are written before any file work, and file work runs only when this
                    // write reports Success.
                    TorlerenError result = this.bulkUpdater.BulkUpdateRecords(dbfBulkUpdates);
                    if (result.ErrorCode == ErrorCode.Success)
                    {
                        // prepareErr keeps the preparation result, Success or a warning, so that a
                        // file-step result can be told apart from it. IError values are compared
                        // by reference below.
                        var prepareErr = err;
                        foreach (var dbfBulkUpdate in dbfBulkUpdates)
                        {
                            foreach (var fileDelete in dbfBulkUpdate.FileDeletes)
                            {
                                // The first failing delete stops the remaining deletes of this
                                // bulk update.
                                err = this.entityFileAccess.DeleteFile(dbfBulkUpdate.ProjectName, fileDelete, dbfBulkUpdate.EntityRef);
                                if (err.ErrorCode != ErrorCode.Success)
                                {
                                    break;
                                }
                            }

                            // When no file step ran, err is still prepareErr, so a preparation
                            // warning does not stop the loop. Only a failure produced by a file
                            // step ends it, which leaves later bulk updates' files untouched.
                            if (err != prepareErr && err.ErrorCode != ErrorCode.Success)
                            {
                                break;
                            }

                            foreach (var fileUpdate in dbfBulkUpdate.FileUpdates)
                            {
                                err = this.entityFileAccess.WriteFileData(dbfBulkUpdate.ProjectName, fileUpdate.Item1, dbfBulkUpdate.EntityRef, fileUpdate.Item2);
                                if (err.ErrorCode != ErrorCode.Success)
                                {
                                    break;
                                }
                            }

                            if (err != prepareErr && err.ErrorCode != ErrorCode.Success)
                            {
                                break;
                            }
                        }

                        // File steps that all succeeded keep the warning from preparation.
                        if (err.ErrorCode == ErrorCode.Success)
                        {
                            err = prepareErr;
                        }

                        // EndUpdate receives every bulk update and the cascade flag, even when a
                        // file step failed.
                        foreach (var rep in repositoriesUpdated)
                        {
                            rep.EndUpdate(dbfBulkUpdates, cascadeUpdates);
                        }

                        // With includeParents set, each project tree that contains an affected
                        // project is marked uncompiled as well.
                        this.MarkProjectsAsUncompiled(projectsAffected, true);
                    }
                    else
                    {
                        // A failed write replaces err. No file is touched and no project is marked
                        // uncompiled.
                        err = result;
                        foreach (var rep in repositoriesUpdated)
                        {
                            rep.UpdateFailed();
                        }
                    }

                    // Processors are only notified when the outcome is Success or a warning. Each
                    // gets the adds, deletes and updates of every bulk update, together with the
                    // final err.
                    if (this.transactionProcessors.Any())
                    {
                        if (err.ErrorCode == ErrorCode.Success || err.Severity == ErrorSeverity.Warning)
                        {
                            // The try wraps the whole loop, so one throwing processor also skips
                            // every processor after it.
                            try
                            {
                                foreach (var processor in this.transactionProcessors)
                                {
                                    processor.ProcessTransaction(
                                        dbfBulkUpdates.SelectMany(bu => {
                                            var added = bu.Adds.Select(a => new EntityTransaction()
                                            {
                                                EntityDefinitionRef = a.EntityDefinitionRef,
                                                ProjectName = a.ProjectName,
                                                PrimaryKey = a.PrimaryKey,
                                                OldFields = a.OldFields,
                                                NewFields = a.DbfUpdate.Fields,
                                                Error = a.Error,
                                                Type = EntityTransactionType.Add
                                            });
                                            var deleted = bu.Deletes.Select(d => new EntityTransaction()
                                            {
                                                EntityDefinitionRef = d.EntityDefinitionRef,
                                                ProjectName = d.ProjectName,
                                                PrimaryKey = d.PrimaryKey,
                                                OldFields = d.OldFields,
                                                NewFields = null,
                                                Error = new TorlerenError(),
                                                Type = EntityTransactionType.Delete
                                            });
                                            var updated = bu.Updates.Select(u => new EntityTransaction()
                                            {
                                                EntityDefinitionRef = u.EntityDefinitionRef,
                                                ProjectName = u.ProjectName,
                                                PrimaryKey = u.PrimaryKey,
                                                OldFields = u.OldFields,
                                                NewFields = u.DbfUpdate.Fields,
                                                Error = u.Error,
                                                Type = u.Indirect ? EntityTransactionType.IndirectUpdate : EntityTransactionType.Update
                                            });
                                            return added.Union(deleted).Union(updated).ToList();
                                        }),
                                        err);
                                }
                            }
                            catch
                            {
                                // Processor threw exception but shouldn't crash us
                            }
                        }
                    }
                });

                // err was captured by the queued lambda, so this returns the value it was left
                // with there.
                return err;
            }
            else
            {
                return err;
            }
        }

        /// <summary>
        /// Runs on the queue and makes no duplicate check. A processor registered twice is notified
        /// twice, and one unregister call removes only one of its entries.
        /// </summary>
        public IError RegisterTransactionProcessor(ITransactionProcessor transactionProcessor)
        {
            this.requestQueue.QueueRequestAndWait((Action)(() => this.transactionProcessors.Add(transactionProcessor)));
            return new TorlerenError();
        }

        /// <summary>
        /// Reports TransactionProcessorDoesntExist when no registered entry matched.
        /// </summary>
        public IError UnregisterTransactionProcessor(ITransactionProcessor transactionProcessor)
        {
            TorlerenError error = new TorlerenError();
            this.requestQueue.QueueRequestAndWait((Action)(() =>
            {
                if (!this.transactionProcessors.Remove(transactionProcessor))
                {
                    error.ErrorCode = ErrorCode.TransactionProcessorDoesntExist;
                }
            }));
            return error;
        }

        /// <summary>
        /// Included projects are resolved before queueing, and a SCADASystemException from that
        /// step becomes the returned error. Every TorlerenRepository then indexes the project plus
        /// its included projects, and the first failure stops the loop and is returned. Other
        /// repository types, such as the help repositories, are skipped.
        /// </summary>
        public IError IndexRepositories(string projectName)
        {
            IError error = new TorlerenError();
            IReadOnlyCollection<string> includedProjects;
            try
            {
                includedProjects = this.GetIncludedProjects(projectName, true);
            }
            catch (SCADASystemException e)
            {
                return e.Error;
            }

            // The requested project is listed first, followed by its included projects.
            List<string> projectNames = new List<string> { projectName }.Concat(includedProjects).ToList();
            this.requestQueue.QueueRequestAndWait((Action)(() =>
                {
                    if (this.isDisposed)
                    {
                        error = new TorlerenError(ErrorCode.SystemDisposed);
                        return;
                    }

                    this.CreateAllRepositories();
                    IEnumerable<TorlerenRepository> torlerenRepositories = this.repositories.OfType<TorlerenRepository>();
                    foreach (var repository in torlerenRepositories)
                    {
                        error = repository.IndexProjects(projectNames);
                        if (error.ErrorCode != ErrorCode.Success)
                        {
                            return;
                        }
                    }
                }));
            return error;
        }

        /// <summary>
        /// Runs on the queue and may create the repository. A null lookup result or a repository
        /// that is not an IEntityQueryableSource both end with UnsupportedOperation, which replaces
        /// any code set by the lookup.
        /// </summary>
        public IError CreateQuery(string repositoryRef, out IEntityQueryable entityQuery)
        {
            TorlerenError error = new TorlerenError();
            IEntityQueryable query = null;
            this.requestQueue.QueueRequestAndWait((Action)(() =>
            {
                if (this.isDisposed)
                {
                    error = new TorlerenError(ErrorCode.SystemDisposed);
                    return;
                }

                var repositorySource = this.InternalGetRepository(repositoryRef, out error) as IEntityQueryableSource;
                if (repositorySource == null)
                {
                    error = new TorlerenError(ErrorCode.UnsupportedOperation);
                    return;
                }

                // The static factory is shared by all instances.
                query = queryFactory.Create(repositorySource);
            }));

            entityQuery = query;
            return error;
        }

        public IError SuspendProjectRepositoryRefresh()
        {
            return this.projectRepository.SuspendRefresh();
        }

        public IError ResumeProjectRepositoryRefresh()
        {
            return this.projectRepository.ResumeRefresh();
        }

        #endregion;

        #region IDisposable

        /// <summary>
        /// Runs on the queue, and the flag makes repeated calls do nothing. Only repositories
        /// implementing IDisposable are disposed. Afterwards the queued calls that check the flag
        /// return SystemDisposed, and EnumerateEntities throws.
        /// </summary>
        public void Dispose()
        {
            this.requestQueue.QueueRequestAndWait((Action)(() =>
            {
                if (this.isDisposed)
                {
                    return;
                }

                this.isDisposed = true;

                foreach (var repository in this.repositories.OfType<IDisposable>())
                {
                    repository.Dispose();
                }
            }));
        }

        #endregion;

        #region Public Methods

        /// <summary>
        /// With includeParents set, every tree that ContainsProject reports as holding any affected
        /// project contributes its own project entity. Otherwise only the named projects are used,
        /// matched ignoring case with the current culture, and unknown names are dropped. Only
        /// entities whose IsCompiled is currently true are cloned with false and sent in one
        /// update, so the originals are not changed. The update is sent even when it is empty.
        /// </summary>
        public IError MarkProjectsAsUncompiled(IEnumerable<string> projectsAffected, bool includeParents)
        {
            IReadOnlyCollection<IProjectTree> projectTrees;
            TorlerenBulkUpdate updateProjectNames = new TorlerenBulkUpdate { Updates = new List<IEntity>(), Deletes = new List<IEntity>() };
            this.projectRepository.GetProjectTrees(out projectTrees);

            IEnumerable<IEntity> projects;

            if (includeParents)
            {
                projects = projectTrees.Where(t => t.ContainsProject(p => (string)p["PROJECTNAME"].Value, projectsAffected.ToList())).Select(t => t.ProjectEntity);
            }
            else
            {
                projects = projectsAffected
                            .Select(p => projectTrees.FirstOrDefault(t => string.Equals(t.ProjectName, p, StringComparison.CurrentCultureIgnoreCase))?.ProjectEntity)
                            .Where(e => e != null);
            }

            foreach (var project in projects)
            {
                if ((bool)project["IsCompiled"].Value)
                {
                    IEntity newProject = project.Clone();
                    newProject["IsCompiled"].Value = false;
                    updateProjectNames.Updates.Add(newProject);
                }
            }

            return this.projectRepository.UpdateEntities(updateProjectNames);
        }

        /// <summary>
        /// Unites the projects reached by a depth-first walk of every tree that contains
        /// projectName. The HashSet drops exact duplicates but compares case-sensitively, and it
        /// defines no order for the returned list.
        /// </summary>
        public List<string> GetAllRelevantProjects(string projectName)
        {
            this.projectRepository.GetProjectTrees(out IReadOnlyCollection<IProjectTree> projectTrees);
            IEnumerable<IProjectTree> trees = projectTrees.Where(p => p.ContainsProject(x => (string)x["PROJECTNAME"].Value, new List<string> { projectName }));

            var uniqueProjects = new HashSet<string>();
            trees.ToList().ForEach(t => { uniqueProjects.UnionWith(t.DepthFirstTraversal().Select(x => x.ProjectName)); });
            return uniqueProjects.ToList();
        }

        /// <summary>
        /// Copies the bag without going through the queue.
        /// </summary>
        public IReadOnlyCollection<IRepository> GetCreatedRepositories()
        {
            return this.repositories.ToList();
        }

        /// <summary>
        /// Not queued: the disposal flag is read directly. An unknown repositoryRef throws
        /// InvalidEntityDefinition. Projects are resolved eagerly by ToList, so an unknown project
        /// throws EntityNotFound before enumeration starts.
        /// </summary>
        public IEnumerable<IEntity> EnumerateEntities(string repositoryRef, IEnumerable<string> projects, IEnumerable<string> fields, bool lockDbf)
        {
            if (this.isDisposed)
            {
                throw new ObjectDisposedException(nameof(ISystem));
            }

            IEntityDefinition entityDef = this.entityDefinitions.FirstOrDefault(x => string.Equals(x.EntityDefinitionRef, repositoryRef, StringComparison.OrdinalIgnoreCase));
            if (entityDef == null)
            {
                throw new SCADASystemException(new TorlerenError(ErrorCode.InvalidEntityDefinition));
            }

            this.projectRepository.GetProjectTrees(out IReadOnlyCollection<IProjectTree> projectTrees);
            // ToDictionary throws when two trees share a project name ignoring case.
            var projectEntities = projectTrees.ToDictionary(x => x.ProjectName, x => x.ProjectEntity, StringComparer.OrdinalIgnoreCase);
            var projectPairs = projects.Select(p =>
            {
                if (!projectEntities.TryGetValue(p, out var project))
                {
                    throw new SCADASystemException(new TorlerenError(ErrorCode.EntityNotFound));
                }

                // The DBF path is the project's Path joined with the ref and given a DBF
                // extension. For example, "Proj1" and "Tags" give "Proj1\Tags.DBF".
                return (p, this.DataAccessFactory.GetDbfDataAccess(Path.ChangeExtension(Path.Combine((string)project["Path"].Value, repositoryRef), "DBF")));
            }).ToList();

            var factory = new TorlerenEntityFactory(entityDef, fields);
            return new EntitiesEnumerable(projectPairs, factory, this.GetEntityFileAccess(projectEntities.Values), lockDbf);
        }
        #endregion;

        #region Private Methods

        /// <summary>
        /// Sets bit Index-1 for every read-only field. For example, read-only fields at indexes 1
        /// and 3 set bits 0 and 2, giving 5, which is stored as "5".
        /// </summary>
        private void UpdateEntityEditCode(IEntity entity, IEntityDefinition entityDef)
        {
            long editCode = 0;
            // PROJECTNAME is excluded here with a case-sensitive comparison.
            List<IFieldDefinition> fields = entityDef.FieldDefinitions.Where(f => f.FieldDefinitionRef != "PROJECTNAME").ToList();
            foreach (var field in fields)
            {
                if (entity[field.Index].GetFieldProperty<bool>("ReadOnly"))
                {
                    editCode |= (1L << (field.Index - 1));
                }
            }

            // An existing EDITCODE value is left unchanged when no field is read-only, unless the
            // entity is linked: its read-only flags then stand for the whole code, so 0 is written.
            var linked = (entity["LINKED"]?.Value as string)?.Trim();
            // Null, empty and "0" all count as unlinked. A LINKED value of " 1 " trims to "1" and
            // forces the write.
            if (editCode != 0 || linked is not null and not "" and not "0")
            {
                entity["EDITCODE"].Value = editCode.ToString();
            }
        }

        /// <summary>
        /// Creates the indexer first because every CombinedDbf, including those made later in
        /// CreateRepository, uses it. First throws when no "Include" definition was supplied. The
        /// Include repository starts with no project entities and no file access. The
        /// ProjectRepository wraps it, both are added to the bag with their events forwarded, and
        /// RefreshAsync is called without using its result.
        /// </summary>
        private void InitialiseProjects()
        {
            this.dbfIndexer = new DbfIndexer(100, this.DataAccessFactory.Encoding);

            TorlerenEntityDefinition projectEntityDef = (TorlerenEntityDefinition)this.entityDefinitions.First(def => def.EntityDefinitionRef.Equals("Include", StringComparison.OrdinalIgnoreCase));
            // An empty key definition means no key field, and every field except PROJECTNAME is
            // stored.
            CombinedDbf projectsCombinedDbf = new CombinedDbf(this.dbfIndexer, this.DataAccessFactory, new List<IEntity>(), new KeyDefinition { KeyName = null, KeySize = 0 }, projectEntityDef.FieldDefinitions.Where(x => !x.FieldDefinitionRef.Equals("PROJECTNAME", StringComparison.OrdinalIgnoreCase)).Select(x => x.FieldDefinitionRef).ToList(), projectEntityDef.EntityDefinitionRef);
            TorlerenRepository projectEntityRepository = new TorlerenRepository(this, projectEntityDef, new TorlerenEntityFactory(projectEntityDef, null), new List<IEntity>(), this.DataAccessFactory, null, this.fileWatcherFactory, new RequestQueue($"{projectEntityDef.EntityDefinitionRef}.Queue.{Guid.NewGuid()}"), projectsCombinedDbf);
            projectEntityRepository.EntityChangedEvent += this.EntityChangeDetected;
            this.repositories.Add(projectEntityRepository);
            this.projectRepository = new ProjectRepository(this.systemFullPath, this.fileWatcherFactory, new RequestQueue($"ProjectRepository.Queue.{Guid.NewGuid()}"), this, projectEntityRepository);
            this.repositories.Add(this.projectRepository);
            this.projectRepository.EntityChangedEvent += this.EntityChangeDetected;
            this.projectRepository.RefreshAsync();
        }

        /// <summary>
        /// Called from queued work in GetRepository and CreateQuery. Existing repositories are
        /// matched by ref ignoring case, so repositories without a definition, such as SCADAHELP,
        /// are still found. An unknown ref returns null with InvalidEntityDefinition.
        /// </summary>
        IRepository InternalGetRepository(string entityDefinitionRef, out TorlerenError result)
        {
            result = new TorlerenError();

            IRepository repository = this.repositories.FirstOrDefault(x => string.Equals(x.RepositoryRef, entityDefinitionRef, StringComparison.OrdinalIgnoreCase));
            if (repository != null)
            {
                return repository;
            }

            IEntityDefinition def = this.entityDefinitions.FirstOrDefault(x => string.Equals(x.EntityDefinitionRef, entityDefinitionRef, StringComparison.OrdinalIgnoreCase));
            if (def == null)
            {
                result.ErrorCode = ErrorCode.InvalidEntityDefinition;
                return null;
            }

            repository = this.CreateRepository(def);
            return repository;
        }

        /// <summary>
        /// Creates only repositories that are missing, so repeated calls add nothing.
        /// </summary>
        void CreateAllRepositories()
        {
            foreach (IEntityDefinition entityDefinition in this.entityDefinitions)
            {
                IRepository repository = this.repositories.FirstOrDefault(x => string.Equals(x.RepositoryRef, entityDefinition.EntityDefinitionRef, StringComparison.OrdinalIgnoreCase));
                if (repository == null)
                {
                    this.CreateRepository(entityDefinition);
                }
            }
        }

        /// <summary>
        /// Takes a snapshot of the project trees and their entities when the repository is created.
        /// A key is set only when IndexMode is not NoIndex, and PROJECTNAME and FILEDATA are left
        /// out of the stored fields. The cast throws for definitions that are not
        /// TorlerenEntityDefinition.
        /// </summary>
        private TorlerenRepository CreateRepository(IEntityDefinition entityDefinition)
        {
            this.projectRepository.GetProjectTrees(out IReadOnlyCollection<IProjectTree> projectTrees);
            List<IEntity> projectEntities = projectTrees.Select(x => x.ProjectEntity).ToList();

            var keyDef = new KeyDefinition { KeyName = null, KeySize = 0 };
            if (((TorlerenEntityDefinition)entityDefinition).IndexMode != IndexModes.NoIndex)
            {
                keyDef.KeyName = ((TorlerenEntityDefinition)entityDefinition).KeyField;
                keyDef.KeySize = ((TorlerenEntityDefinition)entityDefinition).KeyFieldLength;
            }

            List<string> remainingFields = entityDefinition.FieldDefinitions.Select(x => x.FieldDefinitionRef).Where(x => !x.Equals("PROJECTNAME", StringComparison.OrdinalIgnoreCase) && !x.Equals("FILEDATA", StringComparison.OrdinalIgnoreCase)).ToList();
            var combinedDbf = new CombinedDbf(this.dbfIndexer, this.DataAccessFactory, projectEntities, keyDef, remainingFields, entityDefinition.EntityDefinitionRef);
            var requestQueue = new RequestQueue($"TorlerenRepository.{entityDefinition.EntityDefinitionRef}.Queue.{Guid.NewGuid()}");
            try
            {
                // The factory and repository are built while the new queue is locked to this
                // thread. The finally unlocks it even if a constructor throws.
                requestQueue.LockQueueToCurrentThread();

                IEntityFactory entityFactory = entityDefinition.CreateEntityFactory(this.projectRepository, requestQueue);

                var repo = new TorlerenRepository(this, (TorlerenEntityDefinition)entityDefinition, entityFactory, projectEntities.ToList(), this.DataAccessFactory, this.GetEntityFileAccess(projectEntities), this.fileWatcherFactory, requestQueue, combinedDbf);
                repo.EntityChangedEvent += this.EntityChangeDetected;
                this.repositories.Add(repo);

                // The repository is added to the bag and wired for events before it receives the
                // project trees.
                repo.UpdateProjectTree(projectTrees);
                return repo;
            }
            finally
            {
                requestQueue.UnlockQueue();
            }
        }

        /// <summary>
        /// The first call creates the shared instance from its own project entities and hands it to
        /// the project repository. Later calls return that same instance and ignore their argument.
        /// </summary>
        private IEntityFileAccess GetEntityFileAccess(IEnumerable<IEntity> projectEntities)
        {
            if (this.entityFileAccess == null)
            {
                this.entityFileAccess = new EntityFileAccess(projectEntities, this.entityDefinitions);
                this.projectRepository.EntityFileAccess = this.entityFileAccess;
            }

            return this.entityFileAccess;
        }

        /// <summary>
        /// Queues without waiting, so the reporting repository is not blocked. Include changes
        /// rebuild the include hierarchy before subscribers are told.
        /// </summary>
        private void EntityChangeDetected(object sender, EntityChangedEventArgs args)
        {
            this.requestQueue.QueueRequest(() =>
            {
                if (args.RepositoryRef.Equals("Include", StringComparison.OrdinalIgnoreCase))
                {
                    this.projectRepository.UpdateIncludeHierachy();
                }

                this.EntityChangedEvent?.Invoke(null, args);
            });
        }
        #endregion

        #region Variables

        private static readonly EntityQueryableFactory queryFactory = new EntityQueryableFactory();

        private readonly string systemFullPath;
        private readonly string binPath;

        private readonly List<IEntityDefinition> entityDefinitions = new List<IEntityDefinition>();
        /// <summary>
        /// Entries are never removed in this class, and lookups take the first match in the bag's
        /// enumeration order.
        /// </summary>
        private readonly ConcurrentBag<IRepository> repositories = new ConcurrentBag<IRepository>();
        /// <summary>
        /// A single queue serialises all system-level work. Each repository gets its own queue.
        /// </summary>
        private readonly IRequestQueue requestQueue = new RequestQueue($"TorlerenSystem.Queue.{Guid.NewGuid()}");
        private readonly IFileWatcherFactory fileWatcherFactory;
        private readonly IDbfBulkUpdater bulkUpdater;

        private DbfIndexer dbfIndexer;
        private ProjectRepository projectRepository;
        private IEntityFileAccess entityFileAccess;
        /// <summary>
        /// Read and changed only inside queued work.
        /// </summary>
        private List<ITransactionProcessor> transactionProcessors = new List<ITransactionProcessor>();
        /// <summary>
        /// Set only on the queue, but EnumerateEntities reads it directly.
        /// </summary>
        private bool isDisposed;

        #endregion;

        #region Properties

        internal IDbfDataAccessFactory DataAccessFactory { get; private set; }

        internal List<string> SpecialProjects { get; private set; }

        /// <summary>
        /// Reads the project repository directly, without queueing.
        /// </summary>
        public bool IsSuspendedProjectRepositoryRefresh
        {
            get
            {
                return this.projectRepository.IsSuspended;
            }
        }

        internal VariableParser Parser { get; private set; }

        #endregion

        #region Constructor
        /// <summary>
        /// The path, data access factory and definitions are validated. binPath, configPath and
        /// fileWatcherFactory are not. The project side and the fixed repositories are built on the
        /// queue, and the project definition is appended after the supplied ones. The bulk updater
        /// is created after that queued work, which does not use it.
        /// </summary>
        public TorlerenSystem(string systemFullPath, IEnumerable<IEntityDefinition> entityDefinitions, string binPath, string configPath, IDbfDataAccessFactory dataAccessFactory, IFileWatcherFactory fileWatcherFactory, List<string> specialProjects)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(systemFullPath, nameof(systemFullPath));
            ThrowHelper.ThrowIfArgumentNull(dataAccessFactory, nameof(dataAccessFactory));
            ThrowHelper.ThrowIfArgumentNullOrEmpty(entityDefinitions, nameof(entityDefinitions));

            this.DataAccessFactory = dataAccessFactory;
            this.systemFullPath = systemFullPath;
            this.binPath = binPath;

            this.fileWatcherFactory = fileWatcherFactory;

            this.entityDefinitions.AddRange(entityDefinitions);

            this.requestQueue.QueueRequestAndWait(
                () =>
                {
                    this.InitialiseProjects();

                    //Add in project entity definition
                    this.entityDefinitions.Add(this.projectRepository.GetEntityDefinition());

                    // Add the SCADAHELP repository here, without a corresponding EntityDefinition for performance
                    this.repositories.Add(new ScadaHelpRepository("SCADAHELP", Path.Combine(this.binPath, "ScadaHelp.dbf"), this.DataAccessFactory));
                    this.repositories.Add(new ScadaHelpRepository("HELP", Path.Combine(this.binPath, "Help.dbf"), this.DataAccessFactory));
                    this.repositories.Add(new FunctionListRepository(Path.Combine(this.binPath, "Func0.dbf"), this.DataAccessFactory));
                    // These fixed repositories have no entity definition, so CreateAllRepositories
                    // never builds them. DrvType is read from configPath, and the others from
                    // binPath.
                    this.repositories.Add(new DrvTypeRepository(Path.Combine(configPath, "DrvType.dbf"), this.DataAccessFactory));
                }, System.Threading.CancellationToken.None);

            this.bulkUpdater = new DbfBulkUpdater(this.DataAccessFactory);
            this.SpecialProjects = specialProjects;
            this.Parser = new VariableParser();
        }

        #endregion;
    }

    /// <summary>
    /// Holds one project's changes to one entity DBF as built in UpdateEntities. FileUpdates pair
    /// the name passed to WriteFileData with the bytes to write, and FileDeletes hold the names
    /// passed to DeleteFile.
    /// </summary>
    internal class DbfBulkUpdate
    {
        internal string PathToDBF { get; set; }

        internal string EntityRef { get; set; }

        internal string ProjectName { get; set; }

        internal ICollection<EntityUpdate> Adds { get; set; }

        internal ICollection<EntityUpdate> Updates { get; set; }

        internal ICollection<EntityUpdate> Deletes { get; set; }

        internal ICollection<Tuple<string, byte[]>> FileUpdates { get; set; }

        internal ICollection<string> FileDeletes { get; set; }

        internal IError Error { get; set; }
    }
}
