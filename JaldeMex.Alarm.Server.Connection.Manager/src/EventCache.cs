/*
 * Keeps a time-ranged cache of alarm event rows for a user session and answers time-window queries
 * for one tag from it, fetching missing history from the server as needed. GetEvents runs
 * GetEventsTasks on a sequential queue, which resolves the tag to a record number and widens the
 * cached range through UpdateCacheRange when the window falls outside it. It then filters the
 * cluster's cached rows and adds the nearest earlier record. Server rows arrive in pages through
 * RequestData and are stored by AddDataToCache. Live changes reported to HandleNewRecordsInRange
 * trigger a fresh RequestData over their time span, and a timer-driven CleanupCache trims old
 * rows. All of this shares the two sorted lists, the cached range bounds and the _isValid flag,
 * which Release clears.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;

using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Server.Model.Interfaces;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// Rows are held twice, once in a per-cluster sorted list and once in a list spanning every
    /// cluster. The code relies on the comparer ordering rows newest first: cleanup removes from
    /// the tail as the oldest rows, and lookups take the last matching row as the earliest.
    /// </summary>
    internal class EventCache : BaseReleasable, IEventCache
    {
        /// <summary>
        /// Unix epoch in UTC. TimeFilter expresses times as seconds since this point, and
        /// GetPreviousRecordTasks uses it both as its lower bound and as the time of its
        /// placeholder row.
        /// </summary>
        private static readonly DateTime EpochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Number of rows _allCacheData is cut back to; cleanup only trims once the count goes
        /// above this.
        /// </summary>
        private const int MaxCacheLength = 100000;
        /// <summary>
        /// Page size for RequestData. A page with fewer rows than this ends the paging loop.
        /// </summary>
        private const int MaxRecordsPerRequest = 50000;

        /// <summary>
        /// Two minutes. Used both as the cleanup timer period and as the grace period after the
        /// last cleanup before rows may be trimmed.
        /// </summary>
        private const int CacheCleanupPeriodMs = 120000;

        /// <summary>
        /// Lower bound of the time range treated as loaded. Both bounds start at construction time,
        /// so the range starts out empty and the first request always loads data.
        /// </summary>
        private DateTime _cacheStartTime;
        /// <summary>
        /// Upper bound of the loaded range. It only moves outward, after RequestData for the newer
        /// slice has finished.
        /// </summary>
        private DateTime _cacheEndTime;
        /// <summary>
        /// Earliest time asked for since the last cleanup. GetEventsTasks lowers it to each
        /// request's start, and cleanup compares it against the trim boundary.
        /// </summary>
        private DateTime _oldestRecordAccessed;
        /// <summary>
        /// Time of the last cleanup run. It stays at default(DateTime) until the first run, so on
        /// that run the two-minute grace check always passes.
        /// </summary>
        private DateTime _oldestRecordAccessTime;
        /// <summary>
        /// GetEvents iterators, Release and the long-lived data access's DataReady handler all run
        /// on this queue instead of the shared one.
        /// </summary>
        private readonly ITaskQueue _sequentialCompletionTaskQueue;
        /// <summary>
        /// Long-lived data access, created on the first range update and given a new filter on
        /// later ones. Its DataReady events drive HandleNewRecordsInRange.
        /// </summary>
        private IDataAccess _dataAccess;
        private TimerTask _cacheCleanupTask;

        /// <summary>
        /// Rows per cluster name, used for all lookups. AddDataToCache adds to a cluster list and
        /// to _allCacheData together, and CleanupCache removes from both.
        /// </summary>
        private readonly Dictionary<string, SortedList<IAlarmRow, IAlarmRow>> _cacheData =
            new Dictionary<string, SortedList<IAlarmRow, IAlarmRow>>();

        /// <summary>
        /// Same rows across all clusters, used only to count and trim the cache.
        /// </summary>
        private readonly SortedList<IAlarmRow, IAlarmRow> _allCacheData =
            new SortedList<IAlarmRow, IAlarmRow>(new ReverseDateComparer());

        /// <summary>
        /// Both range bounds and the access marker start at the current UTC time, so nothing counts
        /// as cached yet.
        /// </summary>
        public EventCache(IUserConnectionSession session, ITaskQueue taskQueue) : base(true)
        {
            Session = session;
            TaskQueue = taskQueue;

            // The sequential queue wraps the given queue. Its name adds the hash code so that each
            // cache instance gets a distinct name.
            _sequentialCompletionTaskQueue = new SequentialCompletionTaskQueue(taskQueue,
                taskQueue.Name + "_SEQ" + GetHashCode());

            _oldestRecordAccessed = DateTime.UtcNow;

            _cacheStartTime = DateTime.UtcNow;
            _cacheEndTime = DateTime.UtcNow;

            // Cleanup runs every two minutes on the shared task queue, not on the sequential one.
            _cacheCleanupTask = new TimerTask(CacheCleanupPeriodMs, CacheCleanupPeriodMs, taskQueue, CleanupCache);
            _cacheCleanupTask.Start(CacheCleanupPeriodMs);
        }

        internal IUserConnectionSession Session { get; set; }
        internal ITaskQueue TaskQueue { get; set; }

        /// <summary>
        /// Returns null once released. Otherwise it returns a task that runs the private Release
        /// iterator on the sequential queue shared with GetEvents work.
        /// </summary>
        public override ITask Release()
        {
            if (!_isValid)
            {
                return null;
            }

            return new IterativeTask(_sequentialCompletionTaskQueue, Release);
        }

        /// <summary>
        /// Returns null after release. The task's Prop1 receives the row list only if
        /// GetEventsTasks reaches its end; an unknown tag or a release midway leaves Prop1 unset.
        /// </summary>
        public virtual ITask<IEnumerable<IAlarmRow>> GetEvents(string cluster, string tag, DateTime start, DateTime end)
        {
            if (!_isValid)
            {
                return null;
            }

            return new IterativeTask<IEnumerable<IAlarmRow>>(_sequentialCompletionTaskQueue,
                parentTask => GetEventsTasks(parentTask, cluster, tag, start, end));
        }

        /// <summary>
        /// Example: with 100500 rows, kickoutTime is the time of the 100000th newest row. The 500
        /// oldest rows are removed only if no request since the last run reached earlier than
        /// kickoutTime and that run was more than two minutes ago. Otherwise they stay until a
        /// later run.
        /// </summary>
        private void CleanupCache(Task t)
        {
            if (!_isValid)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;

            if (_allCacheData.Count > MaxCacheLength)
            {
                DateTime kickoutTime = _allCacheData.Values[MaxCacheLength - 1].RecordTime;
                DateTime accessAdjusted = _oldestRecordAccessTime.AddMilliseconds(CacheCleanupPeriodMs);

                if (_oldestRecordAccessed >= kickoutTime && accessAdjusted < now)
                {
                    // Iterates from the end so that RemoveAt leaves the lower indices valid. Each
                    // row is removed from both lists to keep them in step.
                    for (int i = _allCacheData.Count() - 1; i >= MaxCacheLength; i--)
                    {
                        IAlarmRow row = _allCacheData.Values[i];

                        _allCacheData.RemoveAt(i);
                        _cacheData[row.Cluster].Remove(row);
                    }

                    // Moving the start bound forward means later requests before kickoutTime
                    // reload the trimmed history.
                    _cacheStartTime = kickoutTime;
                }

                // Reset whether or not rows were removed, so that only requests made after this
                // run can hold off the next trim.
                _oldestRecordAccessed = kickoutTime;
            }
            else
            {
                // Under the limit, the marker simply tracks the oldest cached row.
                IAlarmRow oldestRecord = _allCacheData.Values.LastOrDefault();

                if (oldestRecord != null)
                {
                    _oldestRecordAccessed = oldestRecord.RecordTime;
                }
            }

            _oldestRecordAccessTime = now;
        }

        private IEnumerator<ITask> GetEventsTasks(ITask<IEnumerable<IAlarmRow>> parentTask, string cluster, string tag,
            DateTime start, DateTime end, bool addPreviousRecord = true)
        {
            Logger.Write(string.Format("EventCache::GetEventsTasks started" +
                "(cluster= {0}, tag= {1}, start ={2}, end ={3})", cluster, tag, start, end), 0,
                System.Diagnostics.TraceEventType.Verbose, "AlarmServerComms");

            // A null task here ends the iterator with no result.
            ITask<int> getRecNoTask = Session.GetRecordNumberByTag(tag, cluster);

            if (getRecNoTask == null)
            {
                yield break;
            }

            yield return getRecNoTask;

            // A negative record number means the tag did not resolve, so no rows are returned.
            if (!_isValid || getRecNoTask.Prop1 < 0)
            {
                yield break;
            }

            int recNo = getRecNoTask.Prop1;

            // Records how far back this request reaches, so that cleanup keeps those rows.
            if (_oldestRecordAccessed > start)
            {
                _oldestRecordAccessed = start;
            }

            IEnumerable<KeyValuePair<IAlarmRow, IAlarmRow>> view;

            // The cache is only widened when the window extends past either bound. The update runs
            // on the shared queue while this iterator waits for it.
            if (start < _cacheStartTime || end > _cacheEndTime)
            {
                IterativeTask updateTask = new IterativeTask(TaskQueue,
                    task => UpdateCacheRange(start, end));

                yield return updateTask;

                if (!_isValid)
                {
                    yield break;
                }
            }

            // The view is a lazy filter over the cluster's list, so it reflects whatever the
            // update just added.
            view = GetCacheView(cluster, recNo);

            List<IAlarmRow> rows = new List<IAlarmRow>();
            if (view != null)
            {
                // Both bounds are inclusive, and rows stay newest first.
                rows = view
                    .Where(row => row.Value.RecordTime >= start && row.Value.RecordTime <= end)
                    .Select(row => row.Value).ToList();
            }

            // The Realtime Trend control expects an event matching start to be included.
            if (addPreviousRecord)
            {
                // Because rows are newest first, the last one is the earliest in the window.
                // Example: for a start of 10:00, an earliest row at 10:00 needs nothing more,
                // while one at 10:05 triggers a search before 10:00.
                IAlarmRow firstRow = rows.LastOrDefault();
                if (firstRow == null || firstRow.RecordTime != start)
                {
                    // Don't query if available in cache 
                    IAlarmRow closestRecord = null;
                    if (view != null)
                    {
                        // In newest-first order, the first row older than start is the closest
                        // earlier one.
                        closestRecord = view.Where(row => row.Value.RecordTime < start)
                            .Select(row => row.Value).ToList()
                            .FirstOrDefault();
                    }

                    if (closestRecord == null)
                    {
                        // Only goes to the server when the cache has no earlier row for this
                        // record.
                        IterativeTask<IAlarmRow> getPrevRecordTask = new IterativeTask<IAlarmRow>(TaskQueue,
                            (IterativeTask<IAlarmRow> t) => GetPreviousRecordTasks(t, cluster, recNo, start));

                        yield return getPrevRecordTask;

                        if (!_isValid)
                        {
                            yield break;
                        }

                        closestRecord = getPrevRecordTask.Prop1;
                    }

                    if (closestRecord != null)
                    {
                        // Appended last, so it stays in the oldest position of the result.
                        rows.Add(closestRecord);
                    }
                }
            }

            parentTask.Prop1 = rows;

            Logger.Write(string.Format("EventCache::GetEventsTasks (cluster= {0}, tag= {1}, start ={2}, end ={3}) " +
                "=> samples found ={4}", cluster, tag, start, end, rows.Count()), 0,
                System.Diagnostics.TraceEventType.Verbose, "AlarmServerComms");
        }

        /// <summary>
        /// The filter covers the union of the cached and requested ranges. Example: with the cache
        /// at 09:00–10:00 and a request for 08:00–09:30, the filter spans 08:00–10:00. Only the
        /// missing slices are fetched through RequestData, while the long-lived data access watches
        /// the whole span for changes.
        /// </summary>
        private IEnumerator<ITask> UpdateCacheRange(DateTime start, DateTime end)
        {
            string constraintQuery = string.Empty;
            AddConstraint(ref constraintQuery, TimeFilter(true, _cacheStartTime < start ? _cacheStartTime : start));
            AddConstraint(ref constraintQuery, TimeFilter(false, _cacheEndTime > end ? _cacheEndTime : end));

            ConfigFilter filter = new ConfigFilter(TaskQueue);
            FilterModifiedEventArgs args = FilterModifiedEventArgs.CreateBuilder(filter)
                .TypeCheckDefault(FilterType.EventTable)
                .RowFiltersCheckDefault(constraintQuery)
                .FieldNamesCheckDefault("RECORDTIME,SEQNO,COMMENTNO,MESSAGE,STATENUMERIC,RECNO,RECORDID,RECEIPTTIME")
                .Args;

            // The filter's properties must be applied before it is handed to a data access.
            yield return filter.UpdateProperties(args);

            if (_dataAccess == null)
            {
                ITask<IDataAccess> createDaTask = Session.CreateDataAccess(filter);

                if (createDaTask != null)
                {
                    yield return createDaTask;

                    // If release happened during creation, the new data access is released right
                    // away instead of being stored.
                    if (!_isValid)
                    {
                        if (createDaTask.Prop1 != null)
                        {
                            ITask releaseDa = createDaTask.Prop1.Release();
                            if (releaseDa != null)
                            {
                                releaseDa.Enqueue();
                            }
                        }
                        yield break;
                    }

                    _dataAccess = createDaTask.Prop1;
                    // Registered on the sequential queue, so change handling runs alongside
                    // GetEvents work rather than in parallel with it.
                    _dataAccess.DataReady.Register(_sequentialCompletionTaskQueue, HandleNewRecordsInRange);
                }
            }
            else
            {
                ITask setFilterTask = _dataAccess.SetFilter(filter);

                if (setFilterTask != null)
                {
                    yield return setFilterTask;
                }
            }

            // Fetches only the older missing slice. The bound moves only after that fetch
            // completes, and not at all if release interrupts it.
            if (start < _cacheStartTime)
            {
                IterativeTask requestTask = new IterativeTask(TaskQueue,
                    t => RequestData(start, _cacheStartTime));

                yield return requestTask;

                if (!_isValid)
                {
                    yield break;
                }

                _cacheStartTime = start;
            }

            // Fetches only the newer missing slice, from the old end bound up to the requested
            // end.
            if (end > _cacheEndTime)
            {
                IterativeTask requestTask = new IterativeTask(TaskQueue,
                    t => RequestData(_cacheEndTime, end));

                yield return requestTask;

                if (!_isValid)
                {
                    yield break;
                }

                _cacheEndTime = end;
            }
        }

        /// <summary>
        /// A missing cluster gets a fresh, unstored empty list, so the result is never null; it is
        /// simply empty. Evaluation is deferred until the caller enumerates.
        /// </summary>
        private IEnumerable<KeyValuePair<IAlarmRow, IAlarmRow>> GetCacheView(string cluster, int recNo)
        {
            SortedList<IAlarmRow, IAlarmRow> clusterData;
            if (!_cacheData.TryGetValue(cluster, out clusterData))
            {
                clusterData = new SortedList<IAlarmRow, IAlarmRow>(new ReverseDateComparer());
            }

            IEnumerable<KeyValuePair<IAlarmRow, IAlarmRow>> view = clusterData
                .Where(row => row.Value.RecNo == recNo);

            return view;
        }

        /// <summary>
        /// Pages through the server rows in [begin, end] using a temporary data access, at most
        /// 50000 rows per page. Every page is passed to AddDataToCache.
        /// </summary>
        private IEnumerator<ITask> RequestData(DateTime begin, DateTime end)
        {
            if (!_isValid)
            {
                yield break;
            }

            IterativeTask<IAlarmFilter> createFilterTask = new IterativeTask<IAlarmFilter>(TaskQueue,
                t => CreateBoundFilter(t, begin, end, MaxRecordsPerRequest));

            yield return createFilterTask;

            if (!_isValid || createFilterTask.Prop1 == null)
            {
                yield break;
            }

            IAlarmFilter filter = createFilterTask.Prop1;

            ITask<IDataAccess> daTask = Session.CreateDataAccess(filter);

            if (daTask != null)
            {
                yield return daTask;

                if (!_isValid)
                {
                    IDataAccess tempData = daTask.Prop1;
                    if (tempData != null)
                    {
                        ITask releaseDa = tempData.Release();
                        if (releaseDa != null)
                        {
                            releaseDa.Enqueue();
                        }
                    }
                    yield break;
                }

                IDataAccess dataAccess = daTask.Prop1;

                if (dataAccess != null)
                {
                    DateTime earliestTime = begin;
                    bool complete = false;

                    TaskCallbackMethod<IDataReadyEventArgs> callback = (args) =>
                    {
                        // Example: if the first page of 50000 rows ends at 09:12, earliestTime
                        // becomes 09:12 and the next page covers begin to 09:12. A later page with
                        // fewer than 50000 rows, or a Clear, ends the loop.
                        if (args.ReadyType == DataReadyType.Clear ||
                            args.UpdatedEvents.Count() < MaxRecordsPerRequest)
                        {
                            complete = true;
                        }
                        else
                        {
                            // Since the time bounds are inclusive, rows at this boundary time are
                            // read again. AddDataToCache skips rows its cluster list already
                            // holds.
                            earliestTime = args.UpdatedEvents.Last().RecordTime;
                        }

                        AddDataToCache(args);
                    };

                    dataAccess.DataReady.Register(TaskQueue, callback);

                    try
                    {
                        while (!complete)
                        {
                            // Refresh triggers the DataReady callback above, which updates
                            // complete and earliestTime before the check below.
                            ITask getEventsTask = dataAccess.Refresh();

                            if (getEventsTask != null)
                            {
                                yield return getEventsTask;

                                if (!_isValid)
                                {
                                    yield break;
                                }
                            }

                            if (!complete)
                            {
                                // Narrows the next page's upper bound to the last row time seen.
                                createFilterTask = new IterativeTask<IAlarmFilter>(TaskQueue,
                                    t => { return CreateBoundFilter(t, begin, earliestTime, MaxRecordsPerRequest); });

                                yield return createFilterTask;

                                if (!_isValid || createFilterTask.Prop1 == null)
                                {
                                    yield break;
                                }

                                ITask setFilterTask = dataAccess.SetFilter(createFilterTask.Prop1);

                                if (setFilterTask != null)
                                {
                                    yield return setFilterTask;
                                }

                                // A null SetFilter task ends the paging.
                                if (!_isValid || setFilterTask == null) { yield break; }
                            }
                        }
                    }
                    finally
                    {
                        // Runs even if the iterator exits early or is disposed, so the temporary
                        // data access is always unregistered and released.
                        dataAccess.DataReady.Unregister(callback);
                        ITask releaseDa = dataAccess.Release();
                        if (releaseDa != null)
                        {
                            releaseDa.Enqueue();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles live changes without writing them to the cache. It works out which rows are new
        /// and re-requests their time span through RequestData, which then stores them.
        /// </summary>
        private void HandleNewRecordsInRange(IDataReadyEventArgs dataReadyArgs)
        {
            List<IAlarmRow> updateRecords = new List<IAlarmRow>();

            // Track occurrence of acks as this may result in the need for an additional query
            // in order to update displayed fields
            bool extendUpperBound = false;

            // Add new alarms into the cache, skipping transient (also add matching ack record)
            foreach (IAlarmRow row in dataReadyArgs.UpdatedEvents)
            {
                DateTime recordTime = row.RecordTime;
                short newState = row.StateNumeric;

                IEnumerable<KeyValuePair<IAlarmRow, IAlarmRow>> view =
                    GetCacheView(row.Cluster, row.RecNo);

                if (view != null)
                {
                    // Snapshot of the cached rows for this record, newest first, so that it can be
                    // indexed.
                    List<KeyValuePair<IAlarmRow, IAlarmRow>> list = view.ToList();
                    // Ignore new alarm if identical to one already cached
                    int index = list.FindIndex(cacheRow => cacheRow.Value.RecordTime == row.RecordTime);

                    if (index < 0)
                    {
                        updateRecords.Add(row);
                    }
                    else
                    {
                        bool newValue = true;

                        // Although the filter ensures that subsequent results will not be 
                        // received, it is possible that a previous callback may have cached them.
                        while (index < list.Count)
                        {
                            // The post-increment leaves index one past the last cached row
                            // examined. The acknowledge search below starts there.
                            IAlarmRow cacheRow = list[index++].Value;

                            // Exit loop as no identical record has been matched
                            if (cacheRow.RecordTime < recordTime)
                            {
                                break;
                            }

                            // A cached row at the same or a later time, with the same receipt time
                            // and state, marks the incoming row as already cached.
                            if (cacheRow.ReceiptTime == row.ReceiptTime &&
                                cacheRow.StateNumeric == row.StateNumeric)
                            {
                                newValue = false;
                                break;
                            }
                        }

                        if (newValue)
                        {
                            updateRecords.Add(row);
                        }
                    }

                    if (AlarmFilterConstants.GetLogStateType(newState) == LogStateType.Acknowledge)
                    {
                        // Update matching record with ack field (time/ user)
                        if (index >= 0)
                        {
                            // Walks toward older rows and adds the first cached alarm-state row,
                            // so that the refetch range reaches back to the alarm being
                            // acknowledged. When no cached row shared the time, index is -1 and
                            // this is skipped.
                            for (int i = index; i < list.Count; i++)
                            {
                                IAlarmRow cacheRow = list[i].Value;
                                // Break on first alarm as transients will not cause overwrite
                                if (AlarmFilterConstants.GetLogStateType(cacheRow.StateNumeric) ==
                                    LogStateType.Alarm)
                                {
                                    updateRecords.Add(cacheRow);
                                    break;
                                }
                            }
                        }
                        extendUpperBound = true;
                    }
                }
                else
                {
                    updateRecords.Add(row);
                }
            }

            if (updateRecords.Any())
            {
                IOrderedEnumerable<IAlarmRow> sorted = updateRecords
                    .OrderBy(row => row.RecordTime);

                DateTime requestStart = sorted.First().RecordTime;
                DateTime requestEnd = sorted.Last().RecordTime;

                // For acknowledges, the refetch also runs up to the cache end.
                if (extendUpperBound && _cacheEndTime > requestEnd)
                {
                    // Acks received for new records will have parent alarm located before cache end
                    requestEnd = _cacheEndTime;
                }

                // Add millisecond buffers on either side to ensure that matching parent alarms
                // are not left off the trend and acknowledges are not missed in acknowledge
                // grids.
                requestStart = requestStart.AddMilliseconds(-1);
                // Example: new rows at 10:00:00.000 and 10:00:05.000 give a request for
                // 09:59:59.999 to 10:00:05.001.
                requestEnd = requestEnd.AddMilliseconds(1);

                // Enqueued on the shared queue without waiting for it; the captured bounds are
                // locals, fixed at this point.
                IterativeTask task = new IterativeTask(TaskQueue, t => { return RequestData(requestStart, requestEnd); });
                task.Enqueue();
            }
        }

        // This method adds new event data lines to the cache
        private void AddDataToCache(IDataReadyEventArgs dataReadyArgs)
        {
            // Clear and empty updates leave the cache unchanged.
            if (dataReadyArgs == null || dataReadyArgs.ReadyType == DataReadyType.Clear)
            {
                // Clear only is passed if large number of clusters included as
                // optimisation to requery
                return;
            }

            if (dataReadyArgs.UpdatedEvents == null || !dataReadyArgs.UpdatedEvents.Any())
            {
                // Cannot determine whether data remains in the cache or not
                return;
            }

            // Creates a cluster's list on first use and adds each row to both lists. Rows that the
            // cluster list's comparer already holds are skipped.
            foreach (IAlarmRow row in dataReadyArgs.UpdatedEvents)
            {
                SortedList<IAlarmRow, IAlarmRow> clusterData;
                if (!_cacheData.TryGetValue(row.Cluster, out clusterData))
                {
                    clusterData = new SortedList<IAlarmRow, IAlarmRow>(new ReverseDateComparer());
                    _cacheData[row.Cluster] = clusterData;
                }

                if (!clusterData.Keys.Contains(row))
                {
                    clusterData.Add(row, row);
                    _allCacheData.Add(row, row);
                }
            }
        }

        /// <summary>
        /// Finds the latest row for one record at or before the given time. It asks the server for
        /// a single row between the epoch and that time, and returns a placeholder when none is
        /// found. The result is returned to the caller but is not added to the cache.
        /// </summary>
        private IEnumerator<ITask> GetPreviousRecordTasks(ITask<IAlarmRow> parentTask, string cluster, int recNo,
            DateTime beforeThisTime)
        {
            if (!_isValid)
            {
                yield break;
            }

            List<IAlarmRow> previousRecords = new List<IAlarmRow>();

            // When the cached range already starts at or before the epoch, no server query is made
            // and the placeholder is used.
            if (_cacheStartTime > EpochStart)
            {
                IterativeTask<IAlarmFilter> createFilterTask = new IterativeTask<IAlarmFilter>(TaskQueue,
                    t => CreateBoundFilter(t, EpochStart, beforeThisTime, 1, cluster, recNo));

                yield return createFilterTask;

                if (!_isValid)
                {
                    yield break;
                }

                if (createFilterTask.Prop1 == null)
                {
                    yield break;
                }

                IAlarmFilter filter = createFilterTask.Prop1;
                ITask<IDataAccess> createDaTask = Session.CreateDataAccess(filter);

                if (createDaTask != null)
                {
                    yield return createDaTask;

                    if (!_isValid && createDaTask.Prop1 != null)
                    {
                        createDaTask.Prop1.Release().Enqueue();
                        yield break;
                    }


                    IDataAccess da = createDaTask.Prop1;

                    if (da != null)
                    {
                        IDataReadyEventArgs readyArgs = null;
                        // Keeps only the latest DataReady arguments, whose rows become the
                        // candidates.
                        TaskCallbackMethod<IDataReadyEventArgs> callback = (args) => { readyArgs = args; };

                        try
                        {
                            da.DataReady.Register(TaskQueue, callback);
                            ITask getDataTask = da.Refresh();

                            if (getDataTask != null)
                            {
                                yield return getDataTask;

                                if (!_isValid)
                                {
                                    yield break;
                                }
                            }
                        }
                        finally
                        {
                            // Unregisters and releases the data access on every exit from the try
                            // block, including an early release.
                            da.DataReady.Unregister(callback);
                            da.Release().Enqueue();
                        }

                        if (readyArgs != null)
                        {
                            previousRecords.AddRange(readyArgs.UpdatedEvents);
                        }
                    }
                }
            }

            // The placeholder sits at the epoch with RECORDID -1 and state 0, so the caller always
            // receives a row before start.
            if (!previousRecords.Any())
            {
                DataTable table = CreateEmptyTable();

                // The values set here match the columns of CreateEmptyTable.
                DataRow start = table.NewRow();
                start["CLUSTER"] = cluster;
                start["RECNO"] = recNo;
                start["RECORDID"] = -1;
                start["SEQNO"] = 0;
                start["COMMENTNO"] = 0;
                start["MESSAGE"] = string.Empty;
                start["RECORDTIME"] = EpochStart;
                start["STATENUMERIC"] = 0;
                table.Rows.Add(start);

                previousRecords.Add(new AlarmRow(start));
            }

            // With maxRows of 1, the server returns at most one row.
            parentTask.Prop1 = previousRecords.FirstOrDefault();
        }

        /// <summary>
        /// Builds and applies a filter for event rows with a nonzero state or comment number inside
        /// [begin, end]. A cluster and record constraint is added only when both are given.
        /// Example: times of epoch+100s and epoch+200s with no cluster give the row filter
        /// "STATENUMERIC &gt; 0 OR COMMENTNO &gt; 0;RECORDTIME &gt;= 100;RECORDTIME &lt;= 200".
        /// </summary>
        private IEnumerator<ITask> CreateBoundFilter(ITask<IAlarmFilter> parentTask, DateTime begin,
            DateTime end, int maxRows = -1, string cluster = null, int recNo = -1)
        {
            string rowFilters = string.Format("{0} > 0 OR {1} > 0", "STATENUMERIC", "COMMENTNO");

            if (recNo != -1 && cluster != null)
            {
                AddConstraint(ref rowFilters, string.Format("{0} = {1}", "CLUSTER", cluster));
                AddConstraint(ref rowFilters, string.Format("{0} = {1}", "RECNO", recNo));
            }

            AddConstraint(ref rowFilters, TimeFilter(true, begin));
            AddConstraint(ref rowFilters, TimeFilter(false, end));

            // The doubled braces produce the literal text "{RECORDTIME, 0}".
            string orderby = string.Format("{{{0}, {1}}}", "RECORDTIME", 0);

            ConfigFilter filter = new ConfigFilter(TaskQueue);
            FilterModifiedEventArgs args = FilterModifiedEventArgs.CreateBuilder(filter)
                .TypeCheckDefault(FilterType.EventTableOnly)
                .RowFiltersCheckDefault(rowFilters)
                .OrderbyKeysCheckDefault(orderby)
                .FieldNamesCheckDefault("RECORDTIME,SEQNO,COMMENTNO,MESSAGE,STATENUMERIC,RECNO,RECORDID,RECEIPTTIME")
                .MaxRowsCheckDefault(maxRows)
                .Args;

            yield return filter.UpdateProperties(args);

            parentTask.Prop1 = filter;
        }

        /// <summary>
        /// Column types line up with the values set on the placeholder row in
        /// GetPreviousRecordTasks.
        /// </summary>
        private DataTable CreateEmptyTable()
        {
            DataTable table = new DataTable();

            table.Columns.Add("CLUSTER", typeof(string));
            table.Columns.Add("RECNO", typeof(int));
            table.Columns.Add("RECORDID", typeof(string));
            table.Columns.Add("SEQNO", typeof(ulong));
            table.Columns.Add("COMMENTNO", typeof(int));
            table.Columns.Add("MESSAGE", typeof(string));
            table.Columns.Add("RECORDTIME", typeof(DateTime));
            table.Columns.Add("STATENUMERIC", typeof(short));

            return table;
        }

        /// <summary>
        /// Null or empty constraints are ignored, and ";" is placed only between parts. Example: ""
        /// plus "A" gives "A", and adding "B" then gives "A;B".
        /// </summary>
        private static void AddConstraint(ref string filter, string constraint)
        {
            if (!string.IsNullOrEmpty(constraint))
            {
                if (!string.IsNullOrEmpty(filter))
                {
                    filter += ";";
                }

                filter += constraint;
            }
        }

        private static string TimeFilter(bool greater, DateTime time)
        {
            // Server currently only supports GT and LT - but the intent of this code
            // will not change when the ops are updated to match Alarm Server

            // The filter will be adjusted in the request time cache to ensure that
            // only distinct intervals are requested (start cached EQ true, end cached
            // EQ false) 

            string filterOp;
            double filterTime;
            if (greater)
            {
                // Whole and fractional seconds since the epoch. Example: 90.5 seconds after the
                // epoch gives "RECORDTIME >= 90.5".
                filterTime = time.Subtract(EpochStart).TotalSeconds;
                filterOp = ">=";
            }
            else
            {
                filterTime = time.Subtract(EpochStart).TotalSeconds;
                filterOp = "<=";
            }

            // Ensure that filter is within range for filter type
            if (filterTime > int.MaxValue)
            {
                // Values are clamped to 0 through int.MaxValue seconds, so times before the epoch
                // become 0.
                filterTime = int.MaxValue;
            }

            if (filterTime < 0)
            {
                filterTime = 0;
            }

            // The invariant culture keeps "." as the decimal separator in fractional seconds.
            return string.Format(CultureInfo.InvariantCulture,
                "{0} {1} {2}", "RECORDTIME", filterOp, filterTime);
        }

        /// <summary>
        /// Does its work only once, on the sequential queue. It stops the timer, clears the
        /// per-cluster map, and unregisters and releases the long-lived data access. Clearing
        /// _isValid then makes every pending iterator stop at its next check.
        /// </summary>
        private IEnumerator<ITask> Release(IterativeTask task)
        {
            if (_isValid)
            {
                _cacheCleanupTask.Stop();
                _cacheCleanupTask.Dispose();
                _cacheCleanupTask = null;

                _cacheData.Clear();

                if (_dataAccess != null)
                {
                    _dataAccess.DataReady.Unregister(HandleNewRecordsInRange);
                    ITask releaseDa = _dataAccess.Release();
                    if (releaseDa != null)
                    {
                        releaseDa.Enqueue();
                    }
                }

                _isValid = false;
            }

            yield break;
        }
    }
}
