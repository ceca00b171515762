/*
 * Combines one DBF table, held once per project, into per-project in-memory indexes of chosen
 * columns, and answers counts, filtered and sorted row lists and column values from them. Each
 * project gets an IndexGatherer when it is added. BuildBaseIndex gathers missing projects or
 * columns into combinedIndex on demand. GetView filters and sorts those rows into lists that are
 * cached in a six-entry least-recently-used FilteredViewCollection, keyed by the sort and filter
 * text. Update applies bulk deletes, adds and field changes to the base indexes and cached views,
 * marking views dirty when their rows may no longer match, and IndexDbfs runs key-column indexing
 * tasks through the IDbfIndexer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace JaldeMex.SCADASystem.CombinedDbfAccess
{
    internal class CombinedDbf
    {
        /// <summary>
        /// Caps the view cache: once six views are stored, adding another evicts the one whose last
        /// add or read has the oldest timestamp.
        /// </summary>
        private const int MaxViewCount = 6;

        /// <summary>
        /// One gatherer per project name, ignoring case, made in the constructor or in AddProject.
        /// BuildBaseIndex reads this dictionary with the indexer, so every project it is given must
        /// have an entry here.
        /// </summary>
        private readonly Dictionary<string, IndexGatherer> indexGatherers = new Dictionary<string, IndexGatherer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Base index per project: all rows of that project's table, with values only for the
        /// columns gathered so far. A successful regather replaces the whole entry.
        /// </summary>
        private readonly Dictionary<string, DbfIndex> combinedIndex = new Dictionary<string, DbfIndex>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Indexing tasks by project name. Completed tasks stay here until the next IndexDbfs
        /// prunes them, so a project is not given a second task while one is still listed.
        /// </summary>
        private readonly Dictionary<string, IReIndexTask> currentIndexingTasks = new Dictionary<string, IReIndexTask>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Views built by GetView, shared across all the public view, count and field calls.
        /// </summary>
        private readonly FilteredViewCollection lastFilteredViewCollection = new FilteredViewCollection(MaxViewCount);

        private readonly IDbfIndexer dbfIndexer;
        private readonly IDbfDataAccessFactory dataAccessFactory;
        private readonly KeyDefinition key;
        /// <summary>
        /// Position of the key column in columnNames, or -1 when it is absent. IndexDbfs uses it as
        /// the position of the key value in each gathered row's Values.
        /// </summary>
        private readonly int keyColumnIndex;
        private readonly List<IEntity> projectEntities;
        private readonly string dbfName;
        private readonly List<string> columnNames;
        /// <summary>
        /// Keyed by the filter object itself, so lookups rely on the filter's Equals and
        /// GetHashCode. Each entry holds the first filter instance seen and the project names it
        /// matched.
        /// </summary>
        private readonly Dictionary<IEntityFilter, Tuple<IEntityFilter, IReadOnlyCollection<string>>> cachedFilters = new Dictionary<IEntityFilter, Tuple<IEntityFilter, IReadOnlyCollection<string>>>();

        /// <summary>
        /// Creates no index here; rows are gathered only when a count, view or indexing call first
        /// needs them.
        /// </summary>
        public CombinedDbf(IDbfIndexer dbfIndexer, IDbfDataAccessFactory dataAccessFactory, IReadOnlyCollection<IEntity> projectEntities, KeyDefinition key, List<string> columnNames, string dbfName)
        {
            this.dbfIndexer = dbfIndexer;
            this.dataAccessFactory = dataAccessFactory;
            // A private copy, so AddProject and RemoveProject change this list and not the
            // caller's collection.
            this.projectEntities = projectEntities.ToList();
            this.key = key;
            this.columnNames = columnNames;
            this.dbfName = dbfName;
            this.keyColumnIndex = this.columnNames.FindIndex(x => x.Equals(this.key.KeyName, StringComparison.OrdinalIgnoreCase));
            foreach (var projectEntity in projectEntities)
            {
                // The table path is the project's Path joined with the table name, plus the .DBF
                // extension.
                var dbfDataAccess = this.dataAccessFactory.GetDbfDataAccess(Path.Combine(projectEntity["Path"].Value.ToString(), dbfName) + ".DBF");
                this.indexGatherers[projectEntity["ProjectName"].Value.ToString()] = new IndexGatherer(dbfDataAccess, projectEntity["ProjectName"].Value.ToString(), columnNames);
            }
        }

        /// <summary>
        /// Counts the rows the filter matches across its projects, gathering indexes as needed.
        /// Requested projects that do not exist turn the result into a PartialSuccess carrying one
        /// ItemNotFound per missing project.
        /// </summary>
        public TorlerenError GetCount(IEntityFilter newEntityFilter, IList<SortDefinition> sortDefinitions, out int count)
        {
            // Splits the filter's project names into known and unknown ones, with case-sensitive
            // Except. For example, names [A, B] with only A loaded give found [A] and missing [B].
            var cachedFilter = this.GetCachedEquivalentOfTheNewFilter(newEntityFilter, out var matchingProjects);
            var allProjects = this.projectEntities.Select(x => (string)x["PROJECTNAME"].Value).ToList();
            var nonExistentRequestedProjects = matchingProjects.Except(allProjects).ToList();
            var foundProjects = matchingProjects.Except(nonExistentRequestedProjects).ToList();
            // Gathers the filter's own columns, leaving out the virtual PROJECTNAME, so that the
            // count below can read them.
            var result = this.BuildBaseIndex(foundProjects, cachedFilter.Fields.Where(x => !x.Equals("PROJECTNAME", StringComparison.OrdinalIgnoreCase)).ToList());
            // A filter on any field other than PROJECTNAME needs the rows tested, so the count is
            // taken from a full (and cached) view.
            bool requiresViewCreation = cachedFilter.Fields.Any(x => x != "PROJECTNAME");
            if (requiresViewCreation)
            {
                result = GetView(foundProjects, sortDefinitions, cachedFilter, out var view);
                count = view?.Count ?? 0;
            }
            else
            {
                // A pure project filter needs no row tests: the count is the sum of the base index
                // sizes. A project with no base index, because its gathering failed, adds 0. For
                // example, A with 120 rows and a failed B give 120.
                count = foundProjects.Sum(project => this.combinedIndex.TryGetValue(project, out var dbfIndex) ? dbfIndex.Index.IndexedFields.Count : 0);
            }
            if (!nonExistentRequestedProjects.Any())
            {
                return result;
            }

            // Only the inner errors of result are kept; its own code is replaced by
            // PartialSuccess.
            var compoundError = new TorlerenError(ErrorCode.PartialSuccess, 0, ErrorSeverity.Warning, string.Empty, string.Empty, string.Empty);
            var innerErrors = result.InnerErrors.ToList();
            innerErrors.AddRange(nonExistentRequestedProjects.Select(project => new TorlerenError(ErrorCode.ItemNotFound, 0, ErrorSeverity.Information, string.Empty, project, this.dbfName)));
            compoundError.InnerErrors = innerErrors;
            return compoundError;
        }

        /// <summary>
        /// Drops the cached view for this filter and sort if it has been marked dirty, so that the
        /// next GetView rebuilds it from the base indexes.
        /// </summary>
        public TorlerenError InvalidateDirtyView(IEntityFilter newEntityFilter, IList<SortDefinition> sortDefinitions)
        {
            var cachedFilter = this.GetCachedEquivalentOfTheNewFilter(newEntityFilter, out var matchingProjects);
            var allProjects = this.projectEntities.Select(x => (string)x["PROJECTNAME"].Value).ToList();
            var nonExistentRequestedProjects = matchingProjects.Except(allProjects).ToList();
            var foundProjects = matchingProjects.Except(nonExistentRequestedProjects).ToList();

            var result = this.InvalidateDirtyView(foundProjects, sortDefinitions, cachedFilter);
            if (!nonExistentRequestedProjects.Any())
            {
                return result;
            }
            var compoundError = new TorlerenError(ErrorCode.PartialSuccess, 0, ErrorSeverity.Warning, string.Empty, string.Empty, string.Empty);
            var innerErrors = new List<IError>();
            innerErrors.AddRange(nonExistentRequestedProjects.Select(project => new TorlerenError(ErrorCode.ItemNotFound, 0, ErrorSeverity.Information, string.Empty, project, this.dbfName)));
            // A plain Success from the private call is not listed; anything else is added after
            // the ItemNotFound entries.
            if (result.ErrorCode != ErrorCode.Success)
            {
                innerErrors.Add(result);
            }
            compoundError.InnerErrors = innerErrors;
            return compoundError;
        }

        public TorlerenError GetFields(IEntityFilter newEntityFilter, IList<SortDefinition> sortDefinitions, string columnName, out List<string> fieldValues)
        {
            // A column the table does not hold, such as FILEDATA, has no values to give and cannot
            // be gathered.
            if (!columnName.Equals("PROJECTNAME", StringComparison.OrdinalIgnoreCase) && !this.columnNames.Contains(columnName, StringComparer.OrdinalIgnoreCase))
            {
                fieldValues = new List<string>();
                return new TorlerenError(ErrorCode.E_InvalidPropertyName);
            }

            // The view may come straight from the cache, so its rows can predate columns gathered
            // since then.
            var result = GetView(newEntityFilter, sortDefinitions, out var view);
            if (view.Count == 0)
            {
                fieldValues = new List<string>();
                return result;
            }

            if (columnName.Equals("PROJECTNAME", StringComparison.OrdinalIgnoreCase))
            {
                // PROJECTNAME is not a stored column; each row carries its project name.
                fieldValues = view.Select(fields => fields.ProjectName).ToList();
                return result;
            }

            // Column positions come from whichever project index comes first.
            var columnCaseLookup = this.combinedIndex.First().Value.IndexedColumns.Select(i => i.ColumnName.ToUpperInvariant()).ToList();
            // fieldIndex is the column's position in that project's column list, compared in upper
            // case so that case is ignored.
            var fieldIndex = columnCaseLookup.IndexOf(columnName.ToUpperInvariant());

            // A reused filter or view may have been gathered without this column, so each row's
            // value is read from the base index, which gathers the column where it is missing.
            this.BuildBaseIndex(view.Select(fields => fields.ProjectName).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), new List<string> { columnName });
            // Each row is found again in its project's base index:
            // RecordIndexToListIndex[project][RowNumber] gives the list position. For example, a
            // row of A with RowNumber 42 that sits at position 7 reads Values[fieldIndex] of
            // IndexedFields[7].
            fieldValues = view.Select(fields =>
            {
                var index = this.combinedIndex[fields.ProjectName].Index;
                return index.IndexedFields[index.RecordIndexToListIndex[fields.ProjectName][fields.RowNumber]].Values[fieldIndex];
            }).ToList();
            return result;
        }

        /// <summary>
        /// Public entry that resolves the filter to its cached equivalent and project names, then
        /// builds or reuses the view.
        /// </summary>
        public TorlerenError GetView(IEntityFilter newEntityFilter, IList<SortDefinition> sortDefinitions, out List<DbfIndex.IndexedFields> view)
        {
            var cachedFilter = this.GetCachedEquivalentOfTheNewFilter(newEntityFilter, out var matchingProjects);
            var allProjects = this.projectEntities.Select(x => (string)x["PROJECTNAME"].Value).ToList();
            var nonExistentRequestedProjects = matchingProjects.Except(allProjects).ToList();
            var foundProjects = matchingProjects.Except(nonExistentRequestedProjects).ToList();
            var result = this.GetView(foundProjects, sortDefinitions, cachedFilter, out view);
            if (!nonExistentRequestedProjects.Any())
            {
                return result;
            }
            var compoundError = new TorlerenError(ErrorCode.PartialSuccess, 0, ErrorSeverity.Warning, string.Empty, string.Empty, string.Empty);
            var innerErrors = result.InnerErrors.ToList();
            innerErrors.AddRange(nonExistentRequestedProjects.Select(project => new TorlerenError(ErrorCode.ItemNotFound, 0, ErrorSeverity.Information, string.Empty, project, this.dbfName)));
            compoundError.InnerErrors = innerErrors;
            return compoundError;
        }

        /// <summary>
        /// Returns all rows of the named projects, unsorted. A ProjectFilter over the found names
        /// stands in as the filter, so the cache key is built from that filter's text.
        /// </summary>
        public TorlerenError GetView(IReadOnlyCollection<string> requestedProjects, out List<DbfIndex.IndexedFields> view)
        {
            var allProjects = this.projectEntities.Select(x => (string)x["PROJECTNAME"].Value).ToList();
            var nonExistentRequestedProjects = requestedProjects.Except(allProjects).ToList();
            var foundProjects = requestedProjects.Except(nonExistentRequestedProjects).ToList();
            var result = this.GetView(foundProjects, new List<SortDefinition>(), new ProjectFilter(foundProjects), out view);
            if (!nonExistentRequestedProjects.Any())
            {
                return result;
            }
            var compoundError = new TorlerenError(ErrorCode.PartialSuccess, 0, ErrorSeverity.Warning, string.Empty, string.Empty, string.Empty);
            var innerErrors = result.InnerErrors.ToList();
            innerErrors.AddRange(nonExistentRequestedProjects.Select(project => new TorlerenError(ErrorCode.ItemNotFound, 0, ErrorSeverity.Information, string.Empty, project, this.dbfName)));
            compoundError.InnerErrors = innerErrors;
            return compoundError;
        }

        /// <summary>
        /// Applies each project's bulk update to its base index and to every cached view that
        /// includes the project. Projects with no base index are skipped, because nothing is cached
        /// for them.
        /// </summary>
        public void Update(ICollection<DbfBulkUpdate> bulkUpdates)
        {
            // Removes deleted rows from one index or view and returns how many went. For example,
            // 10 rows with 2 matching deletes return 2.
            Func<DbfBulkUpdate, DbfIndex.MappedIndex, int> deleteRecordsFunc = (update, view) =>
            {
                // Project no longer in the view due to a filter
                if (!view.RecordIndexToListIndex.TryGetValue(update.ProjectName, out var projectLookup))
                {
                    // Project no longer in the view due to a filter
                    return 0;
                }

                // Row count before removal; the difference after filtering is the number deleted.
                int deletedRecords = view.IndexedFields.Count;

                foreach (var entityUpdate in update.Deletes)
                {
                    // Mark the record for removal
                    if (projectLookup.TryGetValue(entityUpdate.DbfUpdate.RowIndex, out var listIndex))
                    {
                        var row = view.IndexedFields[listIndex];
                        // The row is marked rather than removed at once, so the list positions
                        // held in projectLookup stay valid while later deletes in the same update
                        // are looked up. It is written back so the change lands in the list even
                        // when IndexedFields is a value type.
                        row.RowNumber = -1;
                        view.IndexedFields[listIndex] = row;
                    }
                }

                view.IndexedFields = view.IndexedFields.Where(x => x.RowNumber != -1).ToList();
                // Called after the list is replaced, because the positions of the remaining rows
                // have shifted.
                view.RefreshIndexLookup();
                return deletedRecords - view.IndexedFields.Count;
            };

            // Appends one row per add, with one slot per column in the column list. Only slots for
            // indexed columns named in the update are filled; the rest stay null.
            Func<DbfBulkUpdate, DbfIndex.MappedIndex, List<DbfIndex.IndexedColumn>, List<DbfIndex.IndexedFields>> addRecordsFunc = (update, view, indexedColumns) =>
            {
                List<DbfIndex.IndexedFields> newRows = new List<DbfIndex.IndexedFields>();
                foreach (var entityUpdate in update.Adds)
                {
                    DbfIndex.IndexedFields indexedFields = new DbfIndex.IndexedFields
                    {
                        ProjectName = update.ProjectName,
                        RowNumber = entityUpdate.DbfUpdate.RowIndex,
                        Values = new List<string>(new string[indexedColumns.Count])
                    };

                    for (int ci = 0; ci < indexedColumns.Count; ci++)
                    {
                        if (!indexedColumns[ci].IsIndexed)
                        {
                            continue;
                        }

                        if (entityUpdate.DbfUpdate.Fields.TryGetValue(indexedColumns[ci].ColumnName, out string value))
                        {
                            indexedFields.Values[ci] = value;
                        }
                    }

                    newRows.Add(indexedFields);
                }

                foreach (var newRow in newRows)
                {
                    view.IndexedFields.Add(newRow);
                    // New rows go at the end with no sorting or filtering, and the lookup points
                    // the row number at the new last position.
                    view.RecordIndexToListIndex[update.ProjectName][newRow.RowNumber] = view.IndexedFields.Count - 1;
                }

                return newRows;
            };

            // Walks each update whose row is in the index, and hands every field that names an
            // indexed column to fieldProcessor with the old value, the new value and the row and
            // column positions. Fields for unindexed or unknown columns are skipped. A false from
            // the processor ends the whole walk for this bulk update.
            Action<DbfBulkUpdate, DbfIndex.MappedIndex, List<DbfIndex.IndexedColumn>, Func<string, string, int, int, bool>> fieldUpdateAction = (update, view, indexedColumns, fieldProcessor) =>
            {
                foreach (var entityUpdate in update.Updates)
                {
                    if (view.RecordIndexToListIndex.TryGetValue(update.ProjectName, out var projectLookup) &&
                        projectLookup.TryGetValue(entityUpdate.DbfUpdate.RowIndex, out int filteredIndex))
                    {
                        foreach (var field in entityUpdate.DbfUpdate.Fields)
                        {
                            int columnIndex = indexedColumns.FindIndex(x => x.IsIndexed && x.ColumnName.Equals(field.Key, StringComparison.OrdinalIgnoreCase));
                            if (columnIndex == -1)
                            {
                                continue;
                            }

                            var oldValue = view.IndexedFields[filteredIndex].Values[columnIndex];
                            var newValue = field.Value;
                            if (!fieldProcessor(oldValue, newValue, filteredIndex, columnIndex))
                            {
                                return;
                            }
                        }
                    }
                }
            };

            // Writes every changed field into the index and returns true when the key column's
            // value changed. The comparison ignores case: "Pump1" to "PUMP1" does not count, while
            // "Pump1" to "Pump2" does.
            Func<DbfBulkUpdate, DbfIndex.MappedIndex, List<DbfIndex.IndexedColumn>, bool> updateFields = (update, view, indexedColumns) =>
            {
                bool reindexDbfRequired = false;

                // Update all our caches
                fieldUpdateAction(update, view, indexedColumns, (oldValue, newValue, filteredIndex, columnIndex) =>
                {
                    if (!string.Equals(oldValue, newValue, StringComparison.OrdinalIgnoreCase))
                    {
                        if (indexedColumns[columnIndex].ColumnName.Equals(this.key.KeyName, StringComparison.OrdinalIgnoreCase))
                        {
                            reindexDbfRequired = true;
                        }
                    }

                    view.IndexedFields[filteredIndex].Values[columnIndex] = newValue;

                    return true;
                });

                return reindexDbfRequired;
            };

            // Decides whether a view may no longer hold the right rows. An indexed field change
            // makes the view dirty when the new value differs from the row's value in the view.
            // The same holds when the row is filtered out of the view but present in the base
            // index, since it might now match. The view is also dirty when the row is in neither,
            // or when the project has no base index.
            Func<DbfBulkUpdate, DbfIndex.MappedIndex, List<DbfIndex.IndexedColumn>, string, bool> checkViewDirtyFunc = (update, view, indexedColumns, keyName) =>
            {
                bool isViewDirty = false;
                foreach (var entityUpdate in update.Updates)
                {
                    if (isViewDirty)
                    {
                        break;
                    }

                    if (!this.combinedIndex.TryGetValue(update.ProjectName, out var baseIndex))
                    {
                        isViewDirty = true;
                        break;
                    }

                    // The project's lookup is read with the indexer, so the base index is expected
                    // to hold an entry for its own project.
                    var baseIndexLookup = baseIndex.Index.RecordIndexToListIndex[update.ProjectName];
                    if (view.RecordIndexToListIndex.TryGetValue(update.ProjectName, out var projectIndexLookup))
                    {
                        foreach (var field in entityUpdate.DbfUpdate.Fields)
                        {
                            int columnIndex = indexedColumns.FindIndex(x => x.IsIndexed && x.ColumnName.Equals(field.Key, StringComparison.OrdinalIgnoreCase));
                            if (columnIndex == -1)
                            {
                                continue;
                            }

                            string currentValue;
                            string newValue;
                            if (projectIndexLookup.TryGetValue(entityUpdate.DbfUpdate.RowIndex, out var filteredIndex))
                            {
                                currentValue = view.IndexedFields[filteredIndex].Values[columnIndex];
                                newValue = field.Value;
                            }
                            else if (baseIndexLookup.TryGetValue(entityUpdate.DbfUpdate.RowIndex, out var baseListIndex))
                            {
                                currentValue = baseIndex.Index.IndexedFields[baseListIndex].Values[columnIndex];
                                newValue = field.Value;
                            }
                            else
                            {
                                isViewDirty = true;
                                break;
                            }

                            // A null current value never marks the view dirty. This comparison is
                            // case-sensitive, unlike the key check in updateFields.
                            if (currentValue != null && !currentValue.Equals(newValue))
                            {
                                isViewDirty = true;
                                break;
                            }
                        }
                    }
                }

                return isViewDirty;
            };

            foreach (var projectUpdate in bulkUpdates)
            {
                List<DbfIndex.IndexedColumn> indexedColumnNames;
                if (this.combinedIndex.TryGetValue(projectUpdate.ProjectName, out var dbfIndex))
                {
                    indexedColumnNames = dbfIndex.IndexedColumns;

                    var filteredViews = this.lastFilteredViewCollection.GetAllViews(new List<string>{ projectUpdate.ProjectName });
                    // Views are checked before the base index changes, so the comparison is
                    // against the old values.
                    foreach (var filteredView in filteredViews.Where(filteredView => checkViewDirtyFunc(projectUpdate, filteredView.Item2, indexedColumnNames, this.key.KeyName)))
                    {
                        this.lastFilteredViewCollection.SetDirty(filteredView.Item1);
                    }

                    var baseIndex = dbfIndex.Index;
                    // The order is deletes, then adds, then field updates, so an update can reach
                    // a row added in the same bulk update.
                    deleteRecordsFunc(projectUpdate, baseIndex);
                    addRecordsFunc(projectUpdate, baseIndex, indexedColumnNames);
                    updateFields(projectUpdate, baseIndex, indexedColumnNames);

                    // The view list is fetched again, because SetDirty does not remove views.
                    // Views get only deletes and adds here; field changes reach them through the
                    // dirty marking above.
                    foreach (var filteredView in this.lastFilteredViewCollection.GetAllViews(new List<string>{ projectUpdate.ProjectName }))
                    {
                        // Update all our caches
                        deleteRecordsFunc(projectUpdate, filteredView.Item2);
                        // Added rows sit unsorted and unfiltered at the end of the view, so the
                        // view is marked dirty.
                        if (addRecordsFunc(projectUpdate, filteredView.Item2, indexedColumnNames).Count > 0)
                        {
                            this.lastFilteredViewCollection.SetDirty(filteredView.Item1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the key column and every column already gathered for the listed projects, then
        /// clears the whole base index. Only the listed projects are regathered with that column
        /// set; the others are gathered again on their next use. For example, A with [TAG, DESC]
        /// and B with [TAG, UNIT] are both regathered with [TAG, DESC, UNIT].
        /// </summary>
        public void ReIndex(List<string> projectNames)
        {
            HashSet<string> columnsIndexed = new HashSet<string>();
            if (this.key.KeyName != null)
            {
                columnsIndexed.Add(this.key.KeyName);
            }
            foreach (var project in projectNames)
            {
                if (this.combinedIndex.TryGetValue(project, out var currentIndex))
                {
                    columnsIndexed.UnionWith(currentIndex.IndexedColumns.Select(x => x.ColumnName));
                }
            }

            this.combinedIndex.Clear();

            this.BuildBaseIndex(projectNames, columnsIndexed.ToList());
        }

        /// <summary>
        /// Registers a project's table and resets both caches, because stored filter project lists
        /// and views were computed without it. It returns early only when a base index already
        /// exists under that name.
        /// </summary>
        public void AddProject(IEntity projectEntity)
        {
            string projectName = (string)projectEntity["PROJECTNAME"].Value;
            if (this.combinedIndex.ContainsKey(projectName))
            {
                return;
            }

            // Path.ChangeExtension appends "DBF" after a dot when the table name has no extension,
            // giving the same path form as the constructor's.
            string dbfPath = Path.ChangeExtension(Path.Combine((string)projectEntity["Path"].Value, this.dbfName), "DBF");
            this.projectEntities.Add(projectEntity);
            IDbfDataAccess dbfDataAccess = this.dataAccessFactory.GetDbfDataAccess(dbfPath);
            this.indexGatherers[projectName] = new IndexGatherer(dbfDataAccess, projectName, this.columnNames);

            this.cachedFilters.Clear();
            this.lastFilteredViewCollection.Clear();
        }

        /// <summary>
        /// Removes the project from the entity list, the gatherers and the base index, then resets
        /// both caches so that no filter or view still refers to it.
        /// </summary>
        public void RemoveProject(IEntity projectEntity)
        {
            this.projectEntities.RemoveAll(x => ((string)x["PROJECTNAME"].Value).Equals((string)projectEntity["PROJECTNAME"].Value, StringComparison.OrdinalIgnoreCase));
            this.indexGatherers.Remove((string)projectEntity["PROJECTNAME"].Value);
            this.combinedIndex.Remove((string)projectEntity["PROJECTNAME"].Value);

            this.cachedFilters.Clear();
            this.lastFilteredViewCollection.Clear();
        }

        /// <summary>
        /// Starts indexing by key column for the named projects whose index the IDbfIndexer reports
        /// as not current, then waits for the tracked tasks. It returns Success at once when there
        /// is no key or nothing is out of date.
        /// </summary>
        public TorlerenError IndexDbfs(List<string> projectNames)
        {
            var result = new TorlerenError();

            if (this.key.KeyName == null)
            {
                return result;
            }

            // projectNames.Contains compares names case-sensitively.
            var unindexedProjects = this.projectEntities
                .Where(projectEntity => projectNames.Contains((string)projectEntity["PROJECTNAME"].Value) && 
                                    !this.dbfIndexer.IndexIsCurrent((string)projectEntity["Path"].Value, this.dbfName)).ToList();

            if (unindexedProjects.Count == 0)
            {
                return result;
            }

            // Makes sure each unindexed project has a base index with at least the key column,
            // because the loop below reads combinedIndex for each of them. A project whose
            // gathering failed (one without the table, say) has no entry and is skipped.
            this.BuildBaseIndex(unindexedProjects.Select(x => x["PROJECTNAME"].Value.ToString()).ToList(), new List<string>());

            // Finished tasks are pruned first, so a project whose last run ended can be indexed
            // again.
            foreach(var kvp in this.currentIndexingTasks.Where(kvp => kvp.Value.IsComplete).ToList())
            {
                this.currentIndexingTasks.Remove(kvp.Key);
            }

            // A project is skipped when it still has a listed task or when no base index could be
            // gathered for it.
            foreach (var unindexedProject in unindexedProjects.Where(unindexedProject => !this.currentIndexingTasks.ContainsKey(unindexedProject["PROJECTNAME"].Value.ToString()) && this.combinedIndex.ContainsKey(unindexedProject["PROJECTNAME"].Value.ToString())))
            {
                // Each row is passed as its key value and a 1-based record number. For example,
                // RowNumber 0 is sent as record 1.
                this.currentIndexingTasks[unindexedProject["PROJECTNAME"].Value.ToString()] = this.dbfIndexer.IndexDbf(this.combinedIndex[unindexedProject["PROJECTNAME"].Value.ToString()].Index.IndexedFields.Select(x => Tuple.Create(x.Values[this.keyColumnIndex], x.RowNumber + 1)), this.key, unindexedProject["Path"].Value.ToString(), this.dbfName);
            }

            // Waits on every listed task, including ones started by earlier calls. The first
            // failure becomes the result, tagged with the project whose Path matches the task's
            // repository path, and ends the wait loop.
            foreach (var indexTask in this.currentIndexingTasks.Values)
            {
                indexTask.WaitForCompletion();
                if (indexTask.Result.ErrorCode != ErrorCode.Success)
                {
                    result = indexTask.Result;
                    var project = this.projectEntities.FirstOrDefault(x => ProjectRepository.ComparePathsEqual((string)x["Path"].Value, indexTask.RespositoryPath));
                    if (project == null)
                    {
                        break;
                    }
                    result.ProjectName = (string)project["PROJECTNAME"].Value;
                    result.EntityDefinitionRef = project.EntityDefinitionRef;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Blocks until every listed task finishes. It removes none of them; IndexDbfs prunes them
        /// later.
        /// </summary>
        public void WaitForIndexingComplete()
        {
            foreach (var indexTask in this.currentIndexingTasks.Values)
            {
                indexTask.WaitForCompletion();
            }
        }

        /// <summary>
        /// The view key is the text of each sort definition, in order, followed by the filter's
        /// text; a null filter adds nothing. Two requests share a cached view only when these
        /// strings are identical.
        /// </summary>
        private static string GenerateViewKey(IEnumerable<SortDefinition> sortDefinitions, IEntityFilter filter)
        {
            return string.Concat(sortDefinitions.Select(x => x.ToString())) + filter?.ToString();
        }

        private IEnumerable<DbfIndex.IndexedFields> GetFilteredViewFromIndexes(IEnumerable<DbfIndex> dbfIndexes, IEntityFilter filter)
        {
            // Each row is wrapped with its project's column list so the filter can read values by
            // column name. The rows it keeps are then unwrapped, and OfType drops anything it
            // returns that is not a WrappedIndexedFields. The result is lazy until the caller
            // calls ToList.
            return filter.Filter(dbfIndexes.SelectMany(x => x.Index.IndexedFields.Select(f => new WrappedIndexedFields(x.IndexedColumns, f)))).OfType<WrappedIndexedFields>().Select(d => d.Original);
        }

        /// <summary>
        /// With no projects, nothing is removed. Otherwise the view under this sort and filter key
        /// is removed only when it is marked dirty.
        /// </summary>
        private TorlerenError InvalidateDirtyView(IReadOnlyCollection<string> projects, IList<SortDefinition> sortedColumns, IEntityFilter filter)
        {
            var result = new TorlerenError();

            if (projects.Count == 0)
            {
                return result;
            }

            var key = GenerateViewKey(sortedColumns, filter);
            if (this.lastFilteredViewCollection.IsViewDirty(key))
            {
                this.lastFilteredViewCollection.RemoveView(key);
            }

            return result;
        }

        /// <summary>
        /// Builds a view for the found projects. It first tries the cache, then the cached view
        /// sorted the opposite way, and otherwise gathers the needed columns, filters and sorts.
        /// The outcome is cached only on full success.
        /// </summary>
        private TorlerenError GetView(IReadOnlyCollection<string> projects, IList<SortDefinition> sortedColumns, IEntityFilter filter, out List<DbfIndex.IndexedFields> view)
        {
            var result = new TorlerenError();

            // No projects give an empty view, which is not cached.
            if (projects.Count == 0)
            {
                view = new List<DbfIndex.IndexedFields>();
                return result;
            }

            // combine sort fields and filter table fields
            var columns = sortedColumns.Select(c => c.ColumnName).Concat(filter.Fields).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            string key = GenerateViewKey(sortedColumns, filter);
            // On a hit, the cached list itself is handed out, not a copy.
            if (this.lastFilteredViewCollection.TryGetView(key, out List<DbfIndex.IndexedFields> cachedView))
            {
                view = cachedView;
                return result;
            }
            // A request with a TelerikFieldDescriptorsFilter first purges every view marked dirty.
            if (filter is TelerikFieldDescriptorsFilter)
            {
                this.lastFilteredViewCollection.RemoveDirtyViews();
            }
            // Only applicable when only one sortColumn is defined
            if (sortedColumns.Count == 1 && !this.lastFilteredViewCollection.IsEmpty)
            {
                // Only a single-column sort can be reversed from its opposite; the cache must also
                // hold at least one view.
                var sortDef = sortedColumns.Last();
                // If the view sorted the opposite way is cached, reverse it instead of sorting again
                var toggledSortFields = sortDef.SortAscending ? sortDef.SortAscending = false : sortDef.SortAscending = true;
                var newFilterKey = GenerateViewKey(sortedColumns, filter);
                if (this.lastFilteredViewCollection.TryGetView(newFilterKey, out cachedView))
                {
                    // The reversed copy of the opposite view is used. For example, ascending [A1,
                    // B2, C3] becomes [C3, B2, A1]. The opposite entry is then replaced by this
                    // one.
                    view = cachedView.AsEnumerable().Reverse().ToList();
                    this.lastFilteredViewCollection.RemoveView(newFilterKey);
                    this.lastFilteredViewCollection.AddView(key, projects.ToList(), view);
                    // Restores the caller's sort direction, which may be asked for again.
                    toggledSortFields = sortDef.SortAscending ? sortDef.SortAscending = false : sortDef.SortAscending = true;
                    return result;
                }
                // No opposite view was found, so the caller's direction is restored before
                // building the view normally.
                toggledSortFields = sortDef.SortAscending ? sortDef.SortAscending = false : sortDef.SortAscending = true;
            }
            // Gathers the sort and filter columns, without PROJECTNAME, and then keeps only
            // projects whose base index exists after gathering.
            var filterColumns = columns.Where(x => !x.Equals("PROJECTNAME", StringComparison.OrdinalIgnoreCase)).ToList();
            result = this.BuildBaseIndex(projects.ToList(), filterColumns);
            var foundIndexes = projects.Where(project => this.combinedIndex.ContainsKey(project)).Select(project => this.combinedIndex[project]).ToList();

            // This check is case-sensitive, so a lower-case projectname field counts as a filter
            // on row values.
            bool filtering = filter.Fields.Any(field => field != "PROJECTNAME");
            if (sortedColumns.Count == 0)
            {
                // Not sorted, return all matching records
                if (filtering)
                {
                    cachedView = GetFilteredViewFromIndexes(foundIndexes, filter).ToList();
                }
                else
                {
                    cachedView = foundIndexes.SelectMany(x => x.Index.IndexedFields).ToList();
                }
                // Unsorted rows come out in project order, and in base index order within each
                // project.
                return CacheView(result, projects, key, cachedView, out view);
            }
            // No project could be gathered: there is nothing to sort, and the result tells why.
            if (foundIndexes.Count == 0)
            {
                view = new List<DbfIndex.IndexedFields>();
                return result;
            }
            // The sort column is looked up in the first project's column list, ignoring case. A
            // result of -1 is treated as a sort on the virtual PROJECTNAME column.
            var columnIndex = foundIndexes.First().IndexedColumns.FindIndex(x => x.ColumnName.Equals(sortedColumns[0].ColumnName, StringComparison.OrdinalIgnoreCase));
            if (columnIndex == -1)
            {
                // Sorting on project name which is a virtual not a real column.
                foundIndexes = sortedColumns[0].SortAscending ? foundIndexes.OrderBy(x => x.ProjectName).ToList() : foundIndexes.OrderByDescending(x => x.ProjectName).ToList();

                if (sortedColumns.Count == 1)
                {
                    // No need to go any further.
                    if (filtering)
                    {
                        cachedView = GetFilteredViewFromIndexes(foundIndexes, filter).ToList();
                    }
                    else
                    {
                        cachedView = foundIndexes.SelectMany(x => x.Index.IndexedFields).ToList();
                    }
                    return CacheView(result, projects, key, cachedView, out view);
                }
            }
            IEnumerable<DbfIndex.IndexedFields> indexedFields;
            // Rows are materialised once before the sort, so the filter runs only once.
            if (filtering)
            {
                indexedFields = GetFilteredViewFromIndexes(foundIndexes, filter).ToList();
            }
            else
            {
                indexedFields = foundIndexes.SelectMany(x => x.Index.IndexedFields).ToList();
            }
            // Values are compared as strings with the default comparer, so "10" sorts before "9".
            // OrderBy is stable, which keeps the earlier order among equal values.
            var sortedFileds = sortedColumns[0].SortAscending
                ? indexedFields.OrderBy(x => columnIndex == -1 ? x.ProjectName : x.Values[columnIndex])
                : indexedFields.OrderByDescending(x => columnIndex == -1 ? x.ProjectName : x.Values[columnIndex]);

            // Create and sort the list based on the first sort column so far
            var columnNames = foundIndexes.First().IndexedColumns.Select(x => x.ColumnName.ToUpperInvariant()).ToList();
            // Later sort columns are looked up in the first project's column list. A column that
            // is not found sorts by project name instead.
            for (var sortIndex = 1; sortIndex < sortedColumns.Count; sortIndex++)
            {
                // Declared inside the loop so each ThenBy lambda captures its own column position,
                // since the sort runs later, in ToList.
                int sortColumnIndex = columnNames.IndexOf(sortedColumns[sortIndex].ColumnName.ToUpperInvariant());
                // We've sorted, now we need to re-sort on the next column but keep the order we've gathered so far.
                if (sortedColumns[sortIndex].SortAscending)
                {
                    sortedFileds = sortedFileds.ThenBy(x => sortColumnIndex == -1 ? x.ProjectName : x.Values[sortColumnIndex]);
                }
                else
                {
                    sortedFileds = sortedFileds.ThenByDescending(x => sortColumnIndex == -1 ? x.ProjectName : x.Values[sortColumnIndex]);
                }
            }

            // Send it back as a list so that it's not doing all the sorting for each iteration.
            cachedView = sortedFileds.ToList();
            return CacheView(result, projects, key, cachedView, out view);
        }

        /// <summary>
        /// Caches the view only when gathering fully succeeded. A partial result is still returned,
        /// but it is rebuilt on the next request so that failed projects are tried again.
        /// </summary>
        private TorlerenError CacheView(TorlerenError result, IReadOnlyCollection<string> projects, string key, List<DbfIndex.IndexedFields> sortedView, out List<DbfIndex.IndexedFields> view)
        {
            if (result.ErrorCode == ErrorCode.Success)
            {
                this.lastFilteredViewCollection.AddView(key, projects.ToList(), sortedView);
            }

            view = sortedView;
            return result;
        }

        /// <summary>
        /// Makes sure each listed project has a base index holding the requested columns. A project
        /// with no index is gathered with the key column plus the requested ones. An indexed
        /// project that lacks some requested column as indexed is regathered only when every
        /// requested column is in its column list. Failed projects keep any old index and are
        /// reported as BulkFetchRequired.
        /// </summary>
        private TorlerenError BuildBaseIndex(List<string> projects, List<string> columns)
        {
            var result = new TorlerenError();

            var gatherersToIndex = new Dictionary<string, IndexGatherer>();
            var columnsToIndex = new Dictionary<string, HashSet<string>>();
            foreach (var project in projects)
            {
                if (!this.combinedIndex.TryGetValue(project, out var currentIndex))
                {
                    gatherersToIndex[project] = this.indexGatherers[project];
                    columnsToIndex[project] = new HashSet<string>();
                    if (this.key.KeyName != null)
                    {
                        columnsToIndex[project].Add(this.key.KeyName);
                    }
                    columnsToIndex[project].UnionWith(columns);
                    continue;
                }
                var indexedColumns = currentIndex.IndexedColumns.Where(x => x.IsIndexed).Select(x => x.ColumnName).ToList();
                // Example: with TAG indexed and DESC listed but not indexed, a request for DESC
                // regathers [TAG, DESC]. A request for a column not in the list at all gathers
                // nothing.
                if (columns.Except(indexedColumns, StringComparer.OrdinalIgnoreCase).Any())
                {
                    var indexedColumnsAll = currentIndex.IndexedColumns.Select(x => x.ColumnName).ToList();
                    if (!columns.Except(indexedColumnsAll, StringComparer.OrdinalIgnoreCase).Any())
                    {
                        // Hit is either a sort or a field that isn't indexed on this cache
                        gatherersToIndex[project] = this.indexGatherers[project];
                        columnsToIndex[project] = new HashSet<string>();
                        columnsToIndex[project].UnionWith(indexedColumns);
                        columnsToIndex[project].UnionWith(columns);
                    }
                }
            }

            // Everything needed is already indexed, so the result is Success.
            if (gatherersToIndex.Count == 0)
            {
                return result;
            }

            var failedProjectsList = new List<string>();
            var indexes = new List<DbfIndex>();
            foreach (var kvp in gatherersToIndex)
            {
                var project = kvp.Key;
                var dataAccess = kvp.Value;

                // Each project is gathered on its own; a failure does not stop the rest.
                var subResult = dataAccess.IndexColumns(columnsToIndex[project].ToList(), out var projectIndex);
                if (subResult.ErrorCode == ErrorCode.Success)
                {
                    indexes.Add(projectIndex);
                }
                else
                {
                    failedProjectsList.Add(project);
                }
            }

            foreach (var dbfIndex in indexes)
            {
                // Stored under the name the index reports, replacing any older index for that
                // project.
                this.combinedIndex[dbfIndex.ProjectName] = dbfIndex;
            }

            if (failedProjectsList.Count > 0)
            {
                var failedProjects = failedProjectsList.ToList();
                result.ErrorCode = ErrorCode.PartialSuccess;
                result.Severity = ErrorSeverity.Warning;
                // One BulkFetchRequired entry per project entity whose name matches a failed
                // project, ignoring case.
                result.InnerErrors = this.projectEntities.Where(x => failedProjects.Any(y => ((string)x["PROJECTNAME"].Value).Equals(y, StringComparison.OrdinalIgnoreCase))).Select(x => new TorlerenError(ErrorCode.BulkFetchRequired, 0, ErrorSeverity.Information, string.Empty, (string)x["PROJECTNAME"].Value, this.dbfName)).ToList();
            }
            return result;
        }

        /// <summary>
        /// The first time a filter is seen, this computes the names of the projects it matches and
        /// stores them. Later filters that compare equal get the first instance and its stored
        /// names back. That instance's text then builds the view key, and the stored names stand
        /// until AddProject or RemoveProject clear the cache.
        /// </summary>
        private IEntityFilter GetCachedEquivalentOfTheNewFilter(IEntityFilter newEntityFilter, out IReadOnlyCollection<string> matchingProjects)
        {
            if (this.cachedFilters.TryGetValue(newEntityFilter, out var subTypePair))
            {
                matchingProjects = subTypePair.Item2;
                return subTypePair.Item1;
            }
            matchingProjects = newEntityFilter.FilterByProjectName(this.projectEntities).Select(projectEntity => projectEntity["PROJECTNAME"].Value.ToString()).ToList();
            this.cachedFilters[newEntityFilter] = Tuple.Create((IEntityFilter)newEntityFilter, matchingProjects);
            return newEntityFilter;
        }

        /// <summary>
        /// Least-recently-used cache of built views. Four structures share the view key: the rows
        /// wrapped with their lookup, the project names each view covers, the last-use timestamps
        /// and the set of keys marked dirty.
        /// </summary>
        internal sealed class FilteredViewCollection
        {
            private readonly Dictionary<string, DbfIndex.MappedIndex> filteredViews = new Dictionary<string, DbfIndex.MappedIndex>(StringComparer.Ordinal);
            private readonly Dictionary<string, List<string>> projectList = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            /// <summary>
            /// Last add or read time per key, in UtcNow ticks; the smallest value is evicted first.
            /// </summary>
            private readonly Dictionary<string, ulong> filteredViewKeys = new Dictionary<string, ulong>(StringComparer.Ordinal);
            private readonly HashSet<string> dirtyViews = new HashSet<string>();
            private readonly int maxSize;

            public FilteredViewCollection(int maxSize)
            {
                this.maxSize = maxSize;
            }

            public bool IsEmpty => this.filteredViews.Count == 0;

            public void AddView(string key, List<string> projectList, List<DbfIndex.IndexedFields> view)
            {
                // The rows are wrapped with the view's project list, and their lookup is refreshed
                // so Update can find rows by project and row number.
                var wrapped = new DbfIndex.MappedIndex(projectList) {IndexedFields = view};
                wrapped.RefreshIndexLookup();

                // When the cache is full, the entry with the oldest timestamp goes first. For
                // example, with six views, the one read longest ago is dropped before the new one
                // is stored.
                if (this.filteredViewKeys.Count >= this.maxSize)
                {
                    // Remove least recently used
                    var orderedKeys = this.filteredViewKeys.OrderBy(x => x.Value);
                    string leastRecentlyUsedKey = orderedKeys.First().Key;
                    this.projectList.Remove(leastRecentlyUsedKey);
                    this.filteredViews.Remove(leastRecentlyUsedKey);
                    this.filteredViewKeys.Remove(leastRecentlyUsedKey);
                }
                this.projectList[key] = projectList;
                this.filteredViews[key] = wrapped;
                this.filteredViewKeys[key] = (ulong)DateTime.UtcNow.Ticks;
            }

            public bool TryGetView(string key, out DbfIndex.MappedIndex view)
            {
                if (!this.filteredViews.TryGetValue(key, out view))
                {
                    return false;
                }
                // A hit refreshes the timestamp, so views in steady use are not evicted.
                this.filteredViewKeys[key] = (ulong) DateTime.UtcNow.Ticks;
                return true;
            }

            /// <summary>
            /// Returns the row list of a cached view and refreshes its timestamp like the other
            /// overload.
            /// </summary>
            public bool TryGetView(string key, out List<DbfIndex.IndexedFields> view)
            {
                view = null;
                var result = TryGetView(key, out DbfIndex.MappedIndex outView);
                if (!result)
                {
                    return false;
                }
                view = outView.IndexedFields;
                return true;
            }

            public bool TryGetProjectList(string key, out List<string> projectList)
            {
                return this.projectList.TryGetValue(key, out projectList);
            }

            /// <summary>
            /// Returns every view whose project list shares at least one name with the given list,
            /// compared case-sensitively.
            /// </summary>
            public List<Tuple<string, DbfIndex.MappedIndex>> GetAllViews(List<string> projectList)
            {
                var results = new List<Tuple<string, DbfIndex.MappedIndex>>();
                foreach (var project in this.projectList)
                {
                    if (project.Value.Any(projectList.Contains))
                    {
                        results.Add(Tuple.Create(project.Key, this.filteredViews[project.Key]));
                    }
                }

                return results;
            }

            /// <summary>
            /// Empties the views, project lists and timestamps.
            /// </summary>
            public void Clear()
            {
                this.projectList.Clear();
                this.filteredViewKeys.Clear();
                this.filteredViews.Clear();
            }

            /// <summary>
            /// Removes the view from all four structures, including its dirty mark.
            /// </summary>
            public void RemoveView(string key)
            {
                this.projectList.Remove(key);
                this.filteredViews.Remove(key);
                this.filteredViewKeys.Remove(key);
                this.dirtyViews.Remove(key);
            }

            /// <summary>
            /// Keys that are not stored are ignored, so only cached views can be marked.
            /// </summary>
            public void SetDirty(string key)
            {
                if (!this.filteredViews.ContainsKey(key))
                {
                    return;
                }
                this.dirtyViews.Add(key);
            }

            public bool IsViewDirty(string key)
            {
                return this.dirtyViews.Contains(key);
            }

            /// <summary>
            /// Drops every dirty view from the cache, then empties the dirty set.
            /// </summary>
            public void RemoveDirtyViews()
            {
                foreach (var key in this.dirtyViews)
                {
                    this.projectList.Remove(key);
                    this.filteredViews.Remove(key);
                    this.filteredViewKeys.Remove(key);
                }
                this.dirtyViews.Clear();
            }
        }
    }
}
