using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Server.Model.Interfaces;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    internal class SummaryDataAccess : HistoricDataAccess
    {
        // Evaluates if the alarm field is Start time, because of API filter is done on Start time 
        protected override bool IsIndexField(AlarmFields fieldName)
        {
            // Only STARTTIME is treated as an index field.
            return fieldName == AlarmFields.STARTTIME;
        }

        private readonly CacheUpdateMode _updateMode;
        private readonly CacheInsertPositions _insertPositions;

        private QueryOptions _updateQueryOptions;
        private IAlarmFilter _updateQueryFilter;

        private readonly IAlarmSummarySubscription _alarmSummarySubscription;
        private readonly IRefreshCacheFilterFactory _refreshCacheFilterFactory;

        /// <summary>
        /// Set on the first refresh only, so the update query and event registrations are created
        /// once; release unregisters only when this is true.
        /// </summary>
        private bool _isInitialized;
        // Indicates a sync event has been raised but has not started processing
        private bool _pendingNonMainSync;
        // If insert events were received and a batch of events has been processed, sorting, filtering and merging is
        // needed with the current cache data. This flag is set from OnNonMainSynced and cleared after processing a 
        // a batch of insert events.
        private bool _isMergeRequired;

        /// <summary>
        /// A null refresh cache filter factory makes a non-main sync fall back to a full refresh.
        /// </summary>
        internal SummaryDataAccess(ITaskQueue taskQueue, IServerConnector connector, IAlarmFilter filter,
            int defaultLocaleId, IDataAccessQueryBuilder queryBuilder, IAlarmSummarySubscription alarmSummarySubscription,
            IRefreshCacheFilterFactory refreshCacheFilterFactory, CacheUpdateMode updateMode, CacheInsertPositions insertPositions, int handle)
            : base(taskQueue, connector, filter, defaultLocaleId, queryBuilder, handle)
        {
            _updateMode = updateMode;
            _insertPositions = insertPositions;
            _alarmSummarySubscription = alarmSummarySubscription;
            _refreshCacheFilterFactory = refreshCacheFilterFactory;
        }

        protected override IEnumerator<ITask> ReleaseTasks(IterativeTask task)
        {
            if (_isValid)
            {
                // Base resources are released before the events are unregistered; the unregister
                // calls match the registrations made in RefreshTasks under the same mode check.
                yield return new IterativeTask(TaskQueue, (t) => base.ReleaseTasks(t));
                if (_isInitialized && _updateMode != CacheUpdateMode.Disabled)
                {
                    _alarmSummarySubscription.AlarmsChanged.Unregister(OnAlarmsChanged);
                    _alarmSummarySubscription.NonMainSynced.Unregister(OnNonMainSynced);
                }
            }
        }

        protected override IEnumerator<ITask> RefreshTasks(IterativeTask task)
        {
            // On an initial refresh set up the update query parameters and register for change and non-main sync events.
            if (!_isInitialized)
            {
                _isInitialized = true;

                // Only MatchQuery keeps the row, area and category filters on key queries, so rows
                // that no longer match drop out of the results and can be removed from the cache.
                var filterDeletedCAERecords = _updateMode == CacheUpdateMode.MatchQuery;

                _updateQueryOptions = new QueryOptions
                {
                    FilterDeletedCAERecords = filterDeletedCAERecords
                };

                // create an api filter to query database rows for a list of keys
                _updateQueryFilter = new AlarmFilter(TaskQueue, Filter.Type,
                    filterDeletedCAERecords ? Filter.RowFiltersAsString : null, // rowfilter
                    Filter.FieldNamesAsString, // fields
                    Filter.OrderbyKeysAsString, // order by key
                    Filter.ClusterNamesAsString,
                    0, -1,
                    filterDeletedCAERecords ? Filter.AreaFilterAsString : null, // area filter
                    filterDeletedCAERecords ? Filter.CategoryFilterAsString : null, // category filter
                    Filter.DefaultSortingMode,
                    Filter.DefaultSortingField,
                    Filter.DefaultCaeSortingMode,
                    Filter.DefaultCaeSortingField,
                    Filter.DefaultHistoricSortingTimeRange);

                if (_updateMode != CacheUpdateMode.Disabled)
                {
                    _alarmSummarySubscription.AlarmsChanged.Register(TaskQueue, OnAlarmsChanged);
                    _alarmSummarySubscription.NonMainSynced.Register(TaskQueue, OnNonMainSynced);
                }
            }

            // Do an initial refresh which clears the cache and repopulates with new data from the database.
            _isMergeRequired = true;
            // Runs on the sequential queue so a refresh cannot interleave with queued change or
            // sync handling.
            yield return new IterativeTask(_sequentialCompletionTaskQueue, RefreshTasksInternal);
        }

        /// <summary>
        /// If the database changes outside the current process, the cache would need to be refreshed. This method
        /// filters updates to a queue to ensure staggered calls to refresh.
        /// </summary>
        /// <param name="arg">object contains an event arguments from IAlarmSummarySubscription.NonMainSynced</param>
        private void OnNonMainSynced(object arg)
        {
            // method is called on the subscription processing task queue so the queue can handle rapid calls
            _pendingNonMainSync = true;
            // push the event handling to a sequential queue
            new IterativeTask(_sequentialCompletionTaskQueue, (t) => { return OnNonMainSyncedTasks(); }).Enqueue();
        }

        /// <summary>
        /// Several sync events may queue this task; the pending flag lets only the first one still
        /// pending do the work, and the rest exit early.
        /// </summary>
        private IEnumerator<ITask> OnNonMainSyncedTasks()
        {
            if(!_isValid || !_pendingNonMainSync)
            {
                yield break;
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("SummaryDataAccess.OnNonMainSyncedTasks"));
            
            // If the summary data access uses a filter based on live data and the database is out of date the
            // filter must be update before refresh is called. 
            // GetRefreshFilter call may update the filter with results from a message query. While the message query 
            // is processed/awaiting this this method could be called repeatedly.
            if (_refreshCacheFilterFactory != null)
            {
                // Cleared before awaiting the filter, so a sync raised while it is fetched sets the
                // flag again and its queued task makes a fresh pass.
                _pendingNonMainSync = false;
                var getFilterTask = _refreshCacheFilterFactory.GetRefreshFilter(Data);
                yield return getFilterTask;

                // object may be invalided while waiting for GetRefreshFilter
                if (!_isValid)
                {
                    yield break;
                }

                var refreshFilter = getFilterTask.Prop1;
                // A null refresh filter means no query, no cache change and no data ready event.
                if (refreshFilter != null)
                {
                    // query for all rows matching the refresh filter
                    var queryTask = new IterativeTask<List<IAlarmRow>>(TaskQueue, (t) => { return QueryTasks(t, refreshFilter); });
                    yield return queryTask;

                    if (!_isValid)
                    {
                        yield break;
                    }

                    var updatedEvents = queryTask.Prop1;
                    List<IAlarmRow> rowsToRemoveList = null;

                    // Cached rows missing from the refresh result no longer match and are removed
                    // before the updated rows are merged.
                    if (_updateMode == CacheUpdateMode.MatchQuery)
                    {
                        // The refresh filter is used for a query minus rows that represent clearedRowKeys. This is done
                        // on the raw dataset so the query can be converted to an api query to check what rows were removed
                        rowsToRemoveList = GetExcludedRows(Data, updatedEvents).ToList();
                        RemoveRowsFromCache(rowsToRemoveList);
                    }
                    // Sets the isSorted & isDelete flags and issues data ready events
                    UpdateCacheRows(updatedEvents);

                    LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms"),
                        LoggingHelper.FormattedMethodName("SummaryDataAccess.OnNonMainSyncedTasks"),
                        FormatHelper.Create("Issuing data ready. Updated count = {0}, removed count = {1}", updatedEvents.Count, rowsToRemoveList?.Count ?? 0));

                    // DataAccess.OnDataReady passes an event on only while State is Refreshing.
                    State = AlarmViewState.Refreshing;
                    // Both lists go out in one event; removed is null unless in MatchQuery mode.
                    OnDataReady(false, updatedEvents, rowsToRemoveList, DataReadyType.Alarm, new[] { ClusterName });
                }
            }
            else
            {
                // No filter available, reissue the summary refresh. Note: pending non main sync will be cleared but
                // if another event is received it will be triggered again.
                _pendingNonMainSync = false;
                // Runs on TaskQueue, not the sequential queue, since this task already holds the
                // sequential queue.
                yield return new IterativeTask(TaskQueue, RefreshTasksInternal);
            }
        }

        /// <summary>
        /// Catch all alarm changes and updates summary cache. CacheUpdateMode decides how to update cache:
        /// 1. Adds and changed are processed first, cleared are removed from the cache
        /// 2. Adds are not checked against the cellar or type area and added to sorted positions in the cache
        /// 3. Adds are checked against the type area and cellar and the cache is merged with existing sorted positions
        ///    for sorted caches
        /// </summary>
        /// <param name="args">event arguments from the subscription data set provided by the callback</param>
        private void OnAlarmsChanged(AlarmSummaryChangedEventArgs args)
        {
            // method is called on the subscription processing task queue so the queue can handle rapid calls
            // push the event handling to a sequential queue
            new IterativeTask(_sequentialCompletionTaskQueue, (t) => { return OnAlarmsChangedTasks(args); }).Enqueue();
        }

        /// <summary>
        /// Runs serially on the sequential queue; each batch query is awaited, so validity is
        /// rechecked after every await.
        /// </summary>
        private IEnumerator<ITask> OnAlarmsChangedTasks(AlarmSummaryChangedEventArgs args)
        {
            // early out if cache already released
            if (!_isValid)
            {
                yield break;
            }

            var updatedEvents = new List<IAlarmRow>();
            // Removed records become key-only rows holding cluster and invariant id, and record id
            // where the pair overload applies.
            var rowsToRemoveList = CreateKeyAlarmRows(args.RemovedRecords); // cleared events
            List<IAlarmRow> addedKeyRows = new List<IAlarmRow>(); // new events
            var changedKeyRows = CreateKeyAlarmRows(args.ChangedRecords);

            // Added records are only used in MatchQuery and InCache modes; in Disabled and Sorted
            // modes they are ignored here.
            if(args.AddedRecords.Any() &&
                (_updateMode == CacheUpdateMode.MatchQuery || _updateMode == CacheUpdateMode.InCache))
            {
                if (_isMergeRequired)
                {
                    // A merge is still required for a previous non main sync refresh so all rows are changed rows for this batch. The
                    // merge is still required for changed items to override any added rows
                    changedKeyRows.AddRange(CreateKeyAlarmRows(args.AddedRecords));
                } else
                {
                    addedKeyRows.AddRange(CreateKeyAlarmRows(args.AddedRecords));
                }
            }
            // _isMergeRequired is only set in OnNonMainSynced, once a new batch of events has been issued - the first
            // event batch handled will require a full merge to update the refreshed cache.
            _isMergeRequired = false;

            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("SummaryDataAccess.OnAlarmsChangedTasks"),
                FormatHelper.Create("Add count = {0}, Change count = {1}, Remove count = {2}", addedKeyRows.Count, changedKeyRows.Count, rowsToRemoveList.Count));

            // Add events need no sorting or filtering Added rows are only processed for CacheUpdateMode MatchQuery and
            // InCache this simply adds the row to the front or back of the cache
            if (addedKeyRows.Any())
            {
                const int batchSize = 150;
                // Ceiling division: 301 keys give (301 - 1) / 150 + 1 = 3 batches of 150, 150 and
                // 1. The list is known to be non-empty here, so the count is at least 1.
                var batches = (addedKeyRows.Count - 1) / batchSize + 1;
                for (int i = 0; i < batches; i++)
                {
                    var start = i * batchSize;
                    // The last batch takes only the remainder, so GetRange never runs past the
                    // list end.
                    var batchKeyRows = addedKeyRows.GetRange(start, Math.Min(batchSize, addedKeyRows.Count - start));

                    // The shared update filter gets its keys replaced per batch; this is sound
                    // only because batches run one after another.
                    var queryTask = new IterativeTask<List<IAlarmRow>>(TaskQueue, (t) => { return QueryKeyRowsTasks(t, _updateQueryFilter, batchKeyRows); });
                    yield return queryTask;
                    // this object may have been released while querying
                    if (!_isValid)
                    {
                        yield break;
                    }

                    // Rows are placed by the cache ordering without a merge, which assumes new
                    // alarms sort at one end.
                    if (IsNewestAtFront)
                    {
                        DataAccessCacheHelper.AddToCachedTableStartAtFront(Data, queryTask.Prop1, Filter.OrderbyKeyList, _insertPositions);
                    }
                    else
                    {
                        DataAccessCacheHelper.AddToCachedTableStartAtBack(Data, queryTask.Prop1, Filter.OrderbyKeyList, _insertPositions);
                    }

                    // add rows to list for data ready event
                    updatedEvents.AddRange(queryTask.Prop1);
                }
            }

            // Query for changed rows in batches of 150 keys. Some providers query by an IN statement so this limits
            // the impact of the query. 
            if (changedKeyRows.Any())
            {
                const int batchSize = 150;
                var batches = (changedKeyRows.Count -1) / batchSize + 1;
                for (int i = 0; i < batches; i++)
                {
                    var start = i * batchSize;
                    var batchKeyRows = changedKeyRows.GetRange(start, Math.Min(batchSize, changedKeyRows.Count - start));

                    var queryTask = new IterativeTask<List<IAlarmRow>>(TaskQueue, (t) => { return QueryKeyRowsTasks(t, _updateQueryFilter, batchKeyRows); });
                    yield return queryTask;
                    // this object may have been released while querying
                    if (!_isValid)
                    {
                        yield break;
                    }

                    // A shorter result means the mode's filters excluded some keys; those cached
                    // rows are then treated as removed.
                    if (_updateMode == CacheUpdateMode.MatchQuery && batchKeyRows.Count != queryTask.Prop1.Count)
                    {
                        // The api query is a historic key query with filters added for CacheUpdateMode MatchQuery. If the
                        // row no longer exists in the response for these rows they are a result of the filters and will
                        // be removed from the cache.
                        var excludedRows = GetExcludedRows(batchKeyRows, queryTask.Prop1).ToList();
                        if (excludedRows.Any())
                        {
                            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms"),
                                LoggingHelper.FormattedMethodName("SummaryDataAccess.OnAlarmsChangedTasks"),
                                FormatHelper.Create("Excluded rows for batch = {0}", excludedRows.Count));

                            // list is only used for the data ready  event if it has any values
                            rowsToRemoveList.AddRange(excludedRows);
                        }
                    }

                    // In Sorted mode the helper may report no change, and then the rows are left
                    // out of the data ready event.
                    if(UpdateCacheRows(queryTask.Prop1))
                    {
                        // add rows to list for data ready event
                        updatedEvents.AddRange(queryTask.Prop1);
                    }
                }
            }

            if (rowsToRemoveList.Any())
            {
                // Removal runs after adds and changes, so a key both changed and removed in one
                // batch ends up marked deleted.
                RemoveRowsFromCache(rowsToRemoveList);
            }

            // optional for SummaryDataAccess, cache may grow unchecked with new alarms without a resize
            if(_insertPositions.HasFlag(CacheInsertPositions.Back) || _insertPositions.HasFlag(CacheInsertPositions.Front))
            {
                ResizeCache();
            }

            // No data ready event is raised when nothing was updated or removed.
            if (updatedEvents.Count > 0 || rowsToRemoveList.Count > 0)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms"),
                    LoggingHelper.FormattedMethodName("SummaryDataAccess.OnAlarmsChangedTasks"),
                    FormatHelper.Create("Issuing data ready. Updated count = {0}, removed count = {1}", updatedEvents.Count, rowsToRemoveList.Count));

                State = AlarmViewState.Refreshing;
                OnDataReady(false, updatedEvents, rowsToRemoveList, DataReadyType.Alarm, new[] { ClusterName });
            }
        }

        /// <summary>
        /// Use the update mode provided in the the constructing factory method to update the cache data
        /// </summary>
        /// <param name="updatedRows">rows to add/update in the cache</param>
        /// <returns></returns>
        private bool UpdateCacheRows(List<IAlarmRow> updatedRows)
        {
            switch(_updateMode)
            {
                case CacheUpdateMode.Sorted:
                    // Sorted mode reports whether the cached table changed; the merge modes always
                    // report true.
                    return DataAccessCacheHelper.UpdateCachedTable(Data, updatedRows, Filter.OrderbyKeyList, Filter.Type, IsNewestAtFront);
                default:
                    // Only MatchQuery checks rows against the area filter during the merge.
                    var checkArea = _updateMode == CacheUpdateMode.MatchQuery;
                    DataAccessCacheHelper.MergeToCachedTable(Data, updatedRows, Filter.OrderbyKeyList, Filter.Type,
                        IsNewestAtFront, _insertPositions, checkArea);
                    return true;
            }
        }

        /// <summary>
        /// Remove rows from cache - marks cache rows that match key values as deleted.
        /// If a rows has dropped out of the cache since the last refresh is is removed from the rowsToRemoveList
        /// to reduce the number of rows posted in the data ready event.
        /// </summary>
        /// <param name="rowsToRemoveList">keys and records to remove from the cache, updated with any rows not removed</param>
        private void RemoveRowsFromCache(List<IAlarmRow> rowsToRemoveList)
        {
            // MatchQuery caches apply the removed rows as deltas to the cache, other caches mark the first matching
            // cache row deleted.
            switch (_updateMode)
            {
                case CacheUpdateMode.MatchQuery:
                {
                    // forces delete on key match in all rows
                    IEnumerable<IAlarmRow> rows = rowsToRemoveList;
                    // A null second argument is passed so every cache row with a matching key is
                    // deleted, not only the first.
                    ApplyDeltasToCache(ref rows, null);
                    return;
                }
                default:
                    // The loop walks backwards so RemoveAt does not shift the entries still to
                    // visit.
                    for (int i = rowsToRemoveList.Count - 1; i >= 0; i--)
                    {
                        var rowToRemove = rowsToRemoveList[i];
                        var row = Data.FirstOrDefault(r => Comparer.Equals(r, rowToRemove));
                        if(row != null)
                        {
                            row.Deleted = true;
                        }
                        else
                        {
                            // Keys not in the cache are dropped from the caller's list so the data
                            // ready event only reports rows that were actually present.
                            rowsToRemoveList.RemoveAt(i);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// This method uses a task to gather a query fortaks on a sorted list of dataaccess queues
        /// </summary>
        /// <param name="task">A task containing the task to gather the sorted rows.</param>
        /// <param name="filterBase">The query filter, copy of the original query used by the refreshed method.</param>
        /// <param name="keyRows">List of rows used as a key query for a historic key api filter</param>
        /// <returns></returns>
        private IEnumerator<ITask> QueryKeyRowsTasks(ITask<List<IAlarmRow>> task, IAlarmFilter filterBase, IEnumerable<IAlarmRow> keyRows)
        {
            // Keys are set on the shared filter before the query is built from it.
            yield return filterBase.SetKeys(keyRows);

            if(!_isValid)
            {
                // On release an empty result is returned so callers reading Prop1 never see null.
                task.Prop1 = new List<IAlarmRow>();
                yield break;
            }

            yield return new IterativeTask(TaskQueue, (t) => { return QueryTasks(task, filterBase); });
        }

        /// <summary>
        /// Run the query to populate table with data rows => task result
        /// </summary>
        /// <param name="task">A task containing the task to query the datarows.</param>
        /// <param name="filter">The query filter, copy of the perent classes _alarmFilter query used by the refresh method.</param>
        /// <returns></returns>
        private IEnumerator<ITask> QueryTasks(ITask<List<IAlarmRow>> task, IAlarmFilter filter)
        {
            // Set before any early exit, so a released object or failed query yields an empty list
            // rather than null.
            task.Prop1 = new List<IAlarmRow>();
            if (!_isValid)
            {
                yield break;
            }

            var query = QueryBuilder.GenerateQuery(filter, ClusterName, _connector.AlarmTagCache.QueryBuilderLocalizedDictionary, _updateQueryOptions);
            // The table is disposed when the query ends; rows are copied into immutable rows first
            // so they outlive it.
            using (var table = DataAccessCacheHelper.CreateCacheTable(FilterType.CAllAlarm))
            {
                var queryTask = Connector.QueryManager.ExecuteQueries(new List<Tuple<string, System.Data.DataTable>>
                    {
                        new Tuple<string, System.Data.DataTable>(query, table)
                    });

                yield return queryTask;

                // check if object is released
                if (!_isValid || !queryTask.Prop1)
                {
                    // A false query result gives an empty list, the same as no matches.
                    yield break;
                }

                QueryBuilder.FormatTable(table);

                // immutable rows are safe for adding to the cache
                foreach (System.Data.DataRow row in table.Rows)
                {
                    task.Prop1.Add(new ImmutableAlarmRow(row));
                }
            }
        }

        /// <summary>
        /// Creates empty rows with cluster name and keys set from invariant ids.
        /// </summary>
        /// <param name="recordIds">invariant ids for rows to create</param>
        private List<IAlarmRow> CreateKeyAlarmRows(IEnumerable<string> recordIds)
        {
            return recordIds.Select((id) =>
            {
                var row = new CacheRowScratch();
                row.SetValue("CLUSTER", ClusterName);
                row.SetValue("INVARIANTRECORDID", id);
                return row;
            }).Cast<IAlarmRow>().ToList();
        }

        /// <summary>
        /// Creates empty rows with cluster name and keys set from invariantid recordid item pairs.
        /// </summary>
        /// <param name="recordIdPairs">invariant id record id item pairs for rows to create</param>
        private List<IAlarmRow> CreateKeyAlarmRows(IEnumerable<Tuple<string, string>> recordIdPairs)
        {
            return recordIdPairs.Select((idPairs) =>
            {
                var row = new CacheRowScratch();
                row.SetValue("CLUSTER", ClusterName);
                row.SetValue("INVARIANTRECORDID", idPairs.Item1);
                row.SetValue("RECORDID", idPairs.Item2);
                return row;
            }).Cast<IAlarmRow>().ToList();
        }

        /// <summary>
        /// Creates empty rows with cluster name and keys set from invariantid recordid datetime item3 triples.
        /// </summary>
        /// <param name="recordIdPairs">invariant id record id item triples for rows to create</param>
        private List<IAlarmRow> CreateKeyAlarmRows(IEnumerable<Tuple<string, string,DateTime>> recordIdPairs)
        {
            // The DateTime in each triple is not used; the rows match those from the pair
            // overload.
            return recordIdPairs.Select((idPairs) =>
            {
                var row = new CacheRowScratch();
                row.SetValue("CLUSTER", ClusterName);
                row.SetValue("INVARIANTRECORDID", idPairs.Item1);
                row.SetValue("RECORDID", idPairs.Item2);
                return row;
            }).Cast<IAlarmRow>().ToList();
        }

        /// <summary>
        /// Returns the rows from the list of changed rows that are not in the filtered rows.
        /// </summary>
        /// <param name="originalRows">list of rows to check</param>
        /// <param name="filteredRows">list to check for rows against</param>
        private IEnumerable<IAlarmRow> GetExcludedRows(List<IAlarmRow> originalRows,
            List<IAlarmRow> filteredRows)
        {
            // Matching uses only InvariantRecordId. Each original is checked against every
            // filtered row, so the cost grows with the product of the two list sizes.
            return originalRows.Where((originalRow) =>
                filteredRows.All((filteredRow) => filteredRow.InvariantRecordId != originalRow.InvariantRecordId));
        }
    }
}
