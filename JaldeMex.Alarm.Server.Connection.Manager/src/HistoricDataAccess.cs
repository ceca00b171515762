/*
 * Serves an alarm view over historic data by filling an in-memory cache of rows (Data) in batches
 * from a separate key data access created through the connector. A refresh resets the cache and
 * time bounds, builds a key filter from the view filter, and creates and refreshes a key data
 * access. Its DataReady events merge rows into Data, move the record-time bounds and trim the
 * cache. GetPartOfTable either answers from the cache or parks a single pending request while
 * CheckAndExtendKeyRows starts an extension. That extension replaces the key data access with one
 * whose filter adds a time constraint past the last fetched row; the ready, error, extension and
 * cancel paths can each complete the pending request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Server.Model.Interfaces;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// Subclasses supply IsIndexField, which decides whether time-window paging works for the main
    /// sort key.
    /// </summary>
    internal abstract class HistoricDataAccess : DataAccess
    {
        /// <summary>
        /// Reference point for turning a bound into seconds in GetTimeFilterConstraint; for example
        /// 1970-01-01 00:01:30 becomes 90.
        /// </summary>
        protected static readonly DateTime Epoch = new DateTime(1970, 1, 1);
        
        /// <summary>
        /// View filter with alarm object ids split off by UpdateHistoricFilter; null until the
        /// first split, which GetKeyFilterTasks then runs on demand.
        /// </summary>
        private IAlarmFilter _historicFilter;
        /// <summary>
        /// Per-instance queue on which range requests, table reads and refreshes run.
        /// </summary>
        protected readonly SequentialCompletionTaskQueue _sequentialCompletionTaskQueue;
        /// <summary>
        /// Current key data access feeding rows into Data; each refresh or extension releases it
        /// before creating a new one, so at most one is held.
        /// </summary>
        protected IDataAccess _historicKeyDataAccess;
        /// <summary>
        /// Refresh of the current key data access, kept so it can be cancelled; its completion
        /// handler clears it only while it still holds that task.
        /// </summary>
        protected ITask _historicKeyDataAccessRefreshTask;
        /// <summary>
        /// Running extension, kept so only one runs at a time and so it can be cancelled.
        /// </summary>
        protected ITask _extendHistoricKeysTask;
        /// <summary>
        /// Time bounds of the key rows fetched so far. MinValue and MaxValue mean unset, which
        /// makes GetTimeFilterConstraint return empty; ascending order moves the low bound,
        /// descending the high one.
        /// </summary>
        protected DateTime _historicKeyRecordTimeLow;
        protected DateTime _historicKeyRecordTimeHigh;
        /// <summary>
        /// Set when no more key rows can be fetched; range requests are then answered from Data as
        /// it stands.
        /// </summary>
        protected bool _historicKeyRowsEndReached;
        /// <summary>
        /// Offset and count of the most recent range request; they decide when to extend and how
        /// many rows to ask for.
        /// </summary>
        protected int _rowOffset;
        protected int _rowCount;
        /// <summary>
        /// Cache size after the last merged batch; ResizeCache does not trim below it.
        /// </summary>
        protected int _bufferSize;
        /// <summary>
        /// The one range request waiting for more rows; while it is set, further requests get an
        /// empty list.
        /// </summary>
        protected Task<IEnumerable<IAlarmRow>> _getPartTableTask;

        /// <summary>
        /// When false, the first batch marks the end of paging and ResizeCache only applies
        /// MaxRows.
        /// </summary>
        protected abstract bool IsIndexField(AlarmFields fieldName);
        
        internal HistoricDataAccess(ITaskQueue taskQueue, IServerConnector connector, IAlarmFilter filter, int defaultLocaleId, IDataAccessQueryBuilder queryBuilder, int handle)
            : base(taskQueue, connector, filter, defaultLocaleId, queryBuilder, handle)
        {
            // The hash code in the name gives each instance's queue its own name.
            _sequentialCompletionTaskQueue = new SequentialCompletionTaskQueue(taskQueue, $"{taskQueue.Name}_SEQ{GetHashCode()}");
        }

        /// <summary>
        /// True only when the filter sets a positive row limit and the cache has reached it; a
        /// MaxRows of zero or less means no limit.
        /// </summary>
        protected bool MaxRowsReached
        {
            get { return Filter.MaxRows > 0 && Data.Count >= Filter.MaxRows; }
        }

        /// <summary>
        /// Runs on the instance queue with manual completion, so the returned task finishes only
        /// when t.Complete is called: at once when the cache covers offset plus rowCount or paging
        /// has ended, or later from the ready handler, an extension, an error or a cancel. For
        /// example offset 100 and rowCount 50 with 160 cached rows is answered at once with rows
        /// 100 to 149.
        /// </summary>
        public override ITask<IEnumerable<IAlarmRow>> GetPartOfTable(int offset, int rowCount)
        {
            var task = new Task<IEnumerable<IAlarmRow>>(_sequentialCompletionTaskQueue, t =>
            {
                // An invalid instance answers at once with no rows, since nothing would complete
                // the request later.
                if (!_isValid)
                {
                    t.Prop1 = new List<IAlarmRow>();
                    t.Complete();
                    return;
                }

                _rowOffset = offset;
                _rowCount = rowCount;
                // Once paging has ended, a short or empty slice is the final answer.
                if (_historicKeyRowsEndReached || Data.Count >= _rowOffset + _rowCount)
                {
                    t.Prop1 = Data.Skip(offset).Take(rowCount).ToList();
                    t.Complete();
                    return;
                }

                // Only one request can wait; a concurrent one is answered with no rows rather than
                // queued.
                if (_getPartTableTask != null)
                {
                    t.Prop1 = new List<IAlarmRow>();
                    t.Complete();
                    return;
                }

                // Recorded before extending so the ready handler can finish it once enough rows
                // arrive.
                _getPartTableTask = t;
                CheckAndExtendKeyRows();
            })
            {
                CompleteManually = true
            };
            return task;
        }

        /// <summary>
        /// Returns every cached row rather than a window and fetches nothing; when the instance is
        /// invalid Prop1 is left unset.
        /// </summary>
        public override ITask<IEnumerable<IAlarmRow>> GetTable()
        {
            var task = new Task<IEnumerable<IAlarmRow>>(_sequentialCompletionTaskQueue, t =>
            {
                if (!_isValid)
                {
                    return;
                }
                t.Prop1 = Data.ToList();
            });

            return task;
        }

        /// <summary>
        /// Object id constraints for this view come from splitting the filter in
        /// UpdateHistoricFilter and are passed on to the key data access, so callers cannot set
        /// them here.
        /// </summary>
        public override ITask ConstrainAlarmObjectIds(IReadOnlyCollection<IReadOnlyCollection<int>> listOfAlarmObjectIds)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only a valid instance runs the base release and then cancels pending work and releases
        /// the key data access.
        /// </summary>
        protected override IEnumerator<ITask> ReleaseTasks(IterativeTask task)
        {
            if (_isValid)
            {
                yield return new IterativeTask(TaskQueue, t => base.ReleaseTasks(t));
                ClearDataAccess();
            }
        }

        /// <summary>
        /// Moves the refresh onto the instance queue, the same one that runs range requests.
        /// </summary>
        protected override IEnumerator<ITask> RefreshTasks(IterativeTask task)
        {
            yield return new IterativeTask(_sequentialCompletionTaskQueue, RefreshTasksInternal);
        }

        /// <summary>
        /// After each awaited step, validity and cancellation are checked again because the
        /// instance may have been released or the task cancelled while waiting.
        /// </summary>
        protected IEnumerator<ITask> RefreshTasksInternal(IterativeTask task)
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("HistoricDataAccess.RefreshTasksInternal"),
                LoggedInternals()
                );

            var readyType = DataReadyType.Nothing;
            if (!_isValid)
            {
                // An invalid instance still raises DataReady, with Nothing, so listeners of the
                // refresh get an answer.
                OnDataReady(true, null, null, readyType, new[] { ClusterName });
                yield break;
            }

            // State stays Refreshing until the first key batch, which the ready handler treats as
            // a reset.
            State = AlarmViewState.Refreshing;
            // Cancelling first answers any waiting range request with no rows, since the cache is
            // emptied next.
            CancelPendingRefreshTasks();
            _historicKeyRowsEndReached = false;
            // Sentinel bounds: no time constraint is built until the first batch sets real values.
            _historicKeyRecordTimeLow = DateTime.MinValue;
            _historicKeyRecordTimeHigh = DateTime.MaxValue;
            Data.Clear();
            _bufferSize = 0;
            
            // With no query there is nothing to fetch; the view is cleared and reported as a
            // changed row set.
            if (string.IsNullOrEmpty(Query))
            {
                readyType = DataReadyType.RowSetChanged;
                ClearData(readyType);
                Logger.Write("", "Query is empty", 0, TraceEventType.Warning, "AlarmServerComms");
                yield break;
            }

            if (Connector == null)
            {
                OnDataReady(true, null, null, readyType, new[] { ClusterName });
                yield break;
            }

            // The key filter is derived from the historic filter, splitting the view filter first
            // if that has not happened yet.
            var getKeyFilterTask = new IterativeTask<IAlarmFilter>(TaskQueue, GetKeyFilterTasks);
            yield return getKeyFilterTask;
            if (!_isValid || task.IsCanceled)
            {
                yield break;
            }

            var keyFilter = getKeyFilterTask.Prop1;
            // Same properties as the key filter with only the type mapped by
            // GetHistoricKeyFilterType; for example Historic becomes HistoricRecordTimeDesc.
            FilterModifiedEventArgs filterModifiedEvent =
                FilterModifiedEventArgs.CreateBuilder(keyFilter)
                    .Type(GetHistoricKeyFilterType(keyFilter))
                    .FieldNames(keyFilter.FieldNamesAsString)
                    .RowFilters(keyFilter.RowFiltersAsString)
                    .MinRows(keyFilter.MinRows)
                    .MaxRows(keyFilter.MaxRows)
                    .OrderbyKeys(keyFilter.OrderbyKeysAsString)
                    .Args;
            var updateFilterTask = keyFilter.UpdateProperties(filterModifiedEvent);
            yield return updateFilterTask;
            if (!_isValid || task.IsCanceled)
            {
                yield break;
            }

            // Creating and refreshing the key data access yields the first batch; its rows arrive
            // through the DataReady handler, not through this task.
            var createHistoricKeyDataAccessTask = new IterativeTask(TaskQueue, t => CreateHistoricKeyDataAccessTasks(t, keyFilter));
            yield return createHistoricKeyDataAccessTask;
        }

        /// <summary>
        /// Trims Data after a batch. For index sort keys it keeps at least the larger of
        /// _bufferSize and the window plus two MinRows, capped by MaxRows, and it does not cut
        /// between rows with the same time. It moves the sorted-side bound to the last kept row's
        /// time so a later extension continues from there; for other keys only MaxRows is enforced.
        /// </summary>
        protected void ResizeCache()
        {
            var sortingKey = AlarmFilter.MainSortingKey(Filter);
            var sortingDirection = AlarmFilter.MainSortingDirection(Filter);
            // Called from the ready handler right after _bufferSize is set to Data.Count, so there
            // maxRows is at least the count and a trim happens only when MaxRows lowers it.
            // Example: offset 100, count 50, MinRows 25 and _bufferSize 120 give max(120, 200) =
            // 200.
            if (IsIndexField(sortingKey))
            {
                //If the buffer is large then ensure we have enough data for the current visible rows.
                int maxRows = Math.Max(_bufferSize, _rowOffset + _rowCount + MinRows * 2);

                //Limit max rows based on filter.
                if (MaxRows > 0)
                {
                    // A positive MaxRows caps the count; for example 200 with MaxRows 150 keeps
                    // 150.
                    maxRows = Math.Min(maxRows, MaxRows);
                }

                int removeRows = 0;
                // Without a trim the bound keeps its current value.
                DateTime removeTime = sortingDirection == SortingDirection.Ascending ? _historicKeyRecordTimeLow : _historicKeyRecordTimeHigh;
                // A cap of zero empties the cache.
                if (maxRows == 0)
                {
                    removeRows = Data.Count;
                }
                else if (maxRows > 1 && Data.Count > maxRows) // can only remove more data after this maxRows if maxRows produces seconds boundary
                {
                    // If the last kept row and the first removed row share a time, the cut moves
                    // forward past every row with that time. Example: times 10,20,20,20,30 with
                    // maxRows 2; rows 1 and 2 both hold 20, the scan stops at i=4 where 30
                    // differs, four rows stay, one is removed and the bound becomes 20. If every
                    // later row shares the time, nothing is removed.
                    var boundaryTime1 = sortingKey == AlarmFields.RecordTime ? Data[maxRows - 1].RecordTime : Data[maxRows - 1].ActiveTime;
                    var boundaryTime2 = sortingKey == AlarmFields.RecordTime ? Data[maxRows].RecordTime : Data[maxRows].ActiveTime;
                    if (boundaryTime1 == boundaryTime2)
                    {
                        for (var i = maxRows + 1; i < Data.Count; i++)
                        {
                            var currentTime = sortingKey == AlarmFields.RecordTime ? Data[i].RecordTime : Data[i].ActiveTime;
                            var previousTime = sortingKey == AlarmFields.RecordTime ? Data[i - 1].RecordTime : Data[i - 1].ActiveTime;
                            if (currentTime != previousTime)
                            {
                                removeTime = previousTime;
                                removeRows = Data.Count - i;
                                maxRows = i;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Clean boundary: cut at maxRows and take the last kept row's time as the
                        // new bound.
                        removeRows = Data.Count - maxRows;
                        removeTime = boundaryTime1;
                    }
                }

                if (removeRows > 0)
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms"),
                        LoggingHelper.FormattedMethodName("HistoricDataAccess.ResizeCache"),
                        FormatHelper.Create("Resizing cache {0} > {1}", Data.Count, maxRows));

                    // Removal runs from index maxRows to the end, the rows farthest along the sort
                    // order.
                    Data.RemoveRange(maxRows, removeRows);
                    
                    if (sortingDirection == SortingDirection.Ascending)
                    {
                        _historicKeyRecordTimeLow = removeTime;
                    }
                    else
                    {
                        _historicKeyRecordTimeHigh = removeTime;
                    }

                    // Rows were dropped, so fetching past the new bound is possible again.
                    _historicKeyRowsEndReached = false;
                }
            }
            else if (MaxRows > 0)
            {
                // Without an index key there is no bound to move; rows past MaxRows are simply
                // dropped.
                var removeRows = Data.Count - MaxRows;
                if (removeRows > 0)
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms"),
                        LoggingHelper.FormattedMethodName("HistoricDataAccess.ResizeCache"),
                        FormatHelper.Create("Resizing cache to MaxRows {0} > {1}", Data.Count, MaxRows));

                    Data.RemoveRange(MaxRows, removeRows);
                }
            }
        }

        /// <summary>
        /// After the base applies the new filter, the historic filter and object ids are split
        /// again so later refreshes and extensions use it.
        /// </summary>
        protected override IEnumerator<ITask> SetFilterTask(IterativeTask parentTask, IAlarmFilter originalFilter, int cookie)
        {
            yield return new IterativeTask(TaskQueue, t => base.SetFilterTask(parentTask, originalFilter, cookie));
            if (!_isValid || parentTask.IsCanceled)
            {
                yield break;
            }

            yield return UpdateHistoricFilter();
        }
        
        /// <summary>
        /// Create the historic data access and register for DataReady and DataError.
        /// </summary>
        private IEnumerator<ITask> CreateHistoricKeyDataAccessTasks(IterativeTask parentTask, IAlarmFilter alarmFilter)
        {
            // Reached from a refresh or an extension; when stopped early the view is cleared.
            if (!_isValid || parentTask.IsCanceled)
            {
                ClearData(DataReadyType.Nothing);
                yield break;
            }

            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("HistoricDataAccess.CreateHistoricKeyDataAccessTasks"),
                FormatHelper.Create(" this={0:X8}", GetHashCode())
                );

            // Do an initial release to ensure the data access objects are released before creating new ones.
            ReleaseHistoricKeyDataAccess();
            // A null creation task leaves _historicKeyDataAccess null after the release above,
            // which the check further down reports.
            var task = ((IConnectionServices)Connector).CreateDataAccess(alarmFilter);
            if (task != null)
            {
                yield return task;
                if (task.Prop1 == null)
                {
                    LoggingHelper.WriteLog(
                        LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerComms"),
                        FormatHelper.Create(" this={0:X8}", GetHashCode()),
                        FormatHelper.Create(" Failed to create key data access.")
                        );
                    ClearData(DataReadyType.Nothing);
                    yield break;
                }
                _historicKeyDataAccess = task.Prop1;
                // If the instance was released or the task cancelled during creation, the new
                // access is not kept; its release is enqueued without waiting.
                if (!_isValid || parentTask.IsCanceled)
                {
                    _historicKeyDataAccess.Release().Enqueue();
                    _historicKeyDataAccess = null;
                    yield break;
                }
            }

            if (_historicKeyDataAccess == null)
            {
                LoggingHelper.WriteLog(
                    LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerComms"),
                    FormatHelper.Create(" this={0:X8}", GetHashCode()),
                    FormatHelper.Create(" Failed to create key data access.")
                    );
                ClearData(DataReadyType.Nothing);
                yield break;
            }

            // The object ids split from the view filter are applied before any rows are requested.
            yield return ((IOptimizable)_historicKeyDataAccess).ConstrainAlarmObjectIds(ListOfAlarmObjectIds);
            _historicKeyDataAccess.DataReady.Register(TaskQueue, HistoricKeyDataAccessDataReadyHandler);
            _historicKeyDataAccess.DataError.Register(TaskQueue, HistoricKeyDataAccessDataErrorHandler);
            // A refresh of a previous access may still be tracked; it is cancelled so only one is
            // tracked.
            if (_historicKeyDataAccessRefreshTask != null)
            {
                _historicKeyDataAccessRefreshTask.Cancel();
                _historicKeyDataAccessRefreshTask = null;
            }

            var refreshTask = _historicKeyDataAccess.Refresh();
            if (refreshTask != null)
            {
                // The handler clears the field only if it still holds this task, so a newer
                // refresh that replaced it stays tracked.
                refreshTask.Completed.Register(TaskQueue, t =>
                {
                    if (t == _historicKeyDataAccessRefreshTask)
                    {
                        _historicKeyDataAccessRefreshTask = null;
                    }
                }, true);
                _historicKeyDataAccessRefreshTask = refreshTask;
                yield return refreshTask;
            }
        }

        /// <summary>
        /// Merges one batch of key rows into Data, updates bounds and end state through
        /// CheckRowsEndReached, trims the cache and raises DataReady. It then answers the waiting
        /// range request if the cache now covers it or paging has ended.
        /// </summary>
        private void HistoricKeyDataAccessDataReadyHandler(IDataReadyEventArgs args)
        {
            if (!_isValid)
            {
                return;
            }

            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("HistoricDataAccess.HistoricKeyDataAccessDataReadyHandler"),
                FormatHelper.Create(
                    " this={0:X8}, IsRefresh={1}, ReadyType={2}, Cookie={3:X8}, UpdatedEvents={4}, RemovedEvents={5}, DataReadyClusters={6}, AvailableRecords={7}, RecordTimeLow={8}, RecordTimeHigh={9}, keyFilterType={10}",
                    GetHashCode(), args.IsRefresh, args.ReadyType, args.Cookie,
                    args.UpdatedEvents != null ? args.UpdatedEvents.Count().ToString("N0") : "<null>",
                    args.RemovedEvents != null ? args.RemovedEvents.Count().ToString("N0") : "<null>",
                    args.DataReadyClusters != null ? string.Join(";", args.DataReadyClusters) : "<null>",
                    args.AvailableRecords,
                    args.RecordTimeLow.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                    args.RecordTimeHigh.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                    Filter != null ? Filter.Type : (FilterType)(-1)
                    )
                );

            // Only the first batch after a refresh, while State is still Refreshing, is a reset,
            // which sets both time bounds instead of only the moving one. OnDataReady moves State
            // on, so later batches extend the cache.
            var reset = State == AlarmViewState.Refreshing;
            // Batches with a ReadyType other than Nothing are merged; args.AvailableRecords is the
            // count CheckRowsEndReached compares with the row minimum.
            if (args != null && args.ReadyType != DataReadyType.Nothing)
            {
                CheckRowsEndReached(reset, args.RecordTimeLow, args.RecordTimeHigh, args.AvailableRecords);
                // Chosen before the merge: RowAdded when the cache already held rows,
                // RowSetChanged when it was empty.
                var readyType = Data.Any() ? DataReadyType.RowAdded : DataReadyType.RowSetChanged;
                DataAccessCacheHelper.AddToCachedTableStartAtBack(Data, new List<IAlarmRow>(args.UpdatedEvents ?? Enumerable.Empty<IAlarmRow>()), Filter.OrderbyKeyList, CacheInsertPositions.Back);
                // _bufferSize follows the merged count, so ResizeCache keeps all of it unless
                // MaxRows caps it.
                _bufferSize = Data.Count;
                ResizeCache();
                State = AlarmViewState.Refreshing;

                OnDataReady(reset, null, null, readyType, new[] { ClusterName });

                // An unsatisfied request stays set until a later batch, an error or a cancel
                // finishes it.
                if (_getPartTableTask != null && (Data.Count >= _rowOffset + _rowCount || _historicKeyRowsEndReached))
                {
                    _getPartTableTask.Prop1 = Data.Skip(_rowOffset).Take(_rowCount).ToList();
                    _getPartTableTask.Complete();
                    _getPartTableTask = null;
                }
            }
            else
            {
                // An empty batch still reports to listeners and hands the waiting request whatever
                // part of the window is cached, possibly fewer rows than asked.
                OnDataReady(reset, null, null, DataReadyType.Nothing, new[] { ClusterName });
                if (_getPartTableTask != null)
                {
                    _getPartTableTask.Prop1 = Data.Skip(_rowOffset).Take(_rowCount).ToList();
                    _getPartTableTask.Complete();
                    _getPartTableTask = null;
                }
            }
        }

        private void HistoricKeyDataAccessDataErrorHandler(IDataErrorEventArgs args)
        {
            if (!_isValid)
            {
                return;
            }

            if (args != null)
            {
                LoggingHelper.WriteLog(
                    LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                    LoggingHelper.FormattedMethodName("HistoricDataAccess.HistoricKeyDataAccessDataErrorHandler"),
                    FormatHelper.Create(" error={0}, message={1}, cluster={2}", args.Error, args.Message, args.ClusterName));
            }

            // Any error from the key data access clears the view. A waiting range request gets an
            // empty list, like the cleared cache, rather than waiting on.
            ClearData(DataReadyType.Nothing);
            if (_getPartTableTask != null)
            {
                _getPartTableTask.Prop1 = new List<IAlarmRow>();
                _getPartTableTask.Complete();
                _getPartTableTask = null;
            }
        }

        /// <summary>
        /// Builds the row filter that continues past the fetched rows: sort key, operator and bound
        /// in seconds since Epoch; descending uses the high bound with &gt;=, ascending the low
        /// bound with &lt;. A descending key with its high bound at 1970-01-01 00:01:30 gives a
        /// constraint ending in &gt;=90. Returns empty when the sorted-side bound is unset or the
        /// key is not an index field, which the caller treats as the end.
        /// </summary>
        private string GetTimeFilterConstraint()
        {
            var sortingKey = AlarmFilter.MainSortingKey(Filter);
            var sortingDirection = AlarmFilter.MainSortingDirection(Filter);
            if (sortingDirection == SortingDirection.Ascending && _historicKeyRecordTimeLow == DateTime.MinValue ||
                sortingDirection == SortingDirection.Descending && _historicKeyRecordTimeHigh == DateTime.MaxValue ||
                !IsIndexField(sortingKey))
            {
                return string.Empty;
            }
            var timeStamp = sortingDirection == SortingDirection.Descending ? _historicKeyRecordTimeHigh : _historicKeyRecordTimeLow;
            // Invariant culture fixes the decimal point regardless of thread culture, for example
            // 90.5 rather than 90,5.
            var timeConstraint = timeStamp.Subtract(Epoch).TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return string.Format("{0}{1}{2}", sortingKey, sortingDirection == SortingDirection.Descending ? ">=" : "<", timeConstraint);
        }

        /// <summary>
        /// Records the time bounds of a batch and decides whether paging is over. On a reset both
        /// bounds are taken, and only index keys keep paging, and only if the batch reached
        /// Filter.MinRows. Later batches move just the sorted-side bound and end paging when fewer
        /// rows arrive than GetExtendKeyMinRows asks for, computed from the cache before the merge.
        /// Once set, the end flag is not cleared here.
        /// </summary>
        private bool CheckRowsEndReached(bool isRefresh, DateTime recordTimeLow, DateTime recordTimeHigh, int rowCount)
        {
            if (_historicKeyRowsEndReached)
            {
                return true;
            }

            var sortingKey = AlarmFilter.MainSortingKey(Filter);
            var sortingDirection = AlarmFilter.MainSortingDirection(Filter);
            if (isRefresh)
            {
                _historicKeyRecordTimeLow = recordTimeLow;
                _historicKeyRecordTimeHigh = recordTimeHigh;
                if (!IsIndexField(sortingKey))
                {
                    _historicKeyRowsEndReached = true;
                }
                else if (rowCount < Filter.MinRows)
                {
                    _historicKeyRowsEndReached = true;
                }
            }
            else
            {
                if (IsIndexField(sortingKey))
                {
                    if (sortingDirection == SortingDirection.Ascending)
                    {
                        _historicKeyRecordTimeLow = recordTimeLow;
                    }
                    else
                    {
                        _historicKeyRecordTimeHigh = recordTimeHigh;
                    }
                }

                // With a minimum of 50, for example, a batch of 40 available records ends paging.
                if (rowCount < GetExtendKeyMinRows())
                {
                    _historicKeyRowsEndReached = true;
                }
            }
            return _historicKeyRowsEndReached;
        }

        /// <summary>
        /// Fetches rows past the current bound: takes a fresh key filter, adds the time constraint
        /// to its row filters, asks for minRows rows and replaces the key data access with one
        /// built from it. Its rows arrive through the ready handler.
        /// </summary>
        private IEnumerator<ITask> ExtendHistoricKeyRowsTasks(ITask task, int minRows)
        {
            if (!_isValid)
            {
                yield break;
            }

            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("HistoricDataAccess.ExtendHistoricKeyRowsTasks"),
                FormatHelper.Create(" this={0:X8}", GetHashCode())
                );

            var getKeyFilterTask = new IterativeTask<IAlarmFilter>(TaskQueue, GetKeyFilterTasks);
            yield return getKeyFilterTask;
            if (!_isValid || task.IsCanceled)
            {
                yield break;
            }

            var keyFilter = getKeyFilterTask.Prop1;
            var fieldNames = keyFilter.FieldNamesAsString;
            // A key filter with no field names leads to no fetch, and the task ends without
            // touching the waiting request.
            if (!string.IsNullOrEmpty(fieldNames))
            {
                var timeConstraint = GetTimeFilterConstraint();
                if (string.IsNullOrEmpty(timeConstraint))
                {
                    LoggingHelper.WriteLog(
                        LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                        LoggingHelper.FormattedMethodName("HistoricDataAccess.ExtendHistoricKeyRowsTasks"),
                        FormatHelper.Create(" this={0:X8} Reached end - empty timeFilterConstraint", GetHashCode())
                        );
                    // No bound to page from means paging ends; the waiting request gets what is
                    // cached.
                    _historicKeyRowsEndReached = true;
                    if (_getPartTableTask != null)
                    {
                        _getPartTableTask.Prop1 = Data.Skip(_rowOffset).Take(_rowCount).ToList();
                        _getPartTableTask.Complete();
                        _getPartTableTask = null;
                    }
                    yield break;
                }

                var rowFilters = keyFilter.RowFiltersAsString;
                // Existing row filters and the constraint are joined with ';', for example F and
                // RecordTime<90 become F;RecordTime<90.
                rowFilters = string.IsNullOrEmpty(rowFilters) ? timeConstraint : string.Join(";", rowFilters, timeConstraint);
                var filterModifiedEvent =
                    FilterModifiedEventArgs.CreateBuilder(keyFilter)
                        .Type(GetHistoricKeyFilterType(keyFilter))
                        .FieldNames(fieldNames)
                        .RowFilters(rowFilters)
                        .MinRows(minRows)
                        .MaxRows(Filter.MaxRows)
                        .OrderbyKeys(Filter.OrderbyKeysAsString)
                        .Args;
                var keyFilterUpdateTask = keyFilter.UpdateProperties(filterModifiedEvent);
                yield return keyFilterUpdateTask;
                // A failed filter update also ends paging, and the waiting request gets no rows
                // rather than the cached slice.
                if (!_isValid || task.IsCanceled || keyFilterUpdateTask.Prop1 != AlarmError.Success)
                {
                    if (keyFilterUpdateTask.Prop1 != AlarmError.Success)
                    {
                        LoggingHelper.WriteLog(
                        LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmServerComms"),
                        LoggingHelper.FormattedMethodName("HistoricDataAccess.ExtendHistoricKeyRowsTasks"),
                        FormatHelper.Create(" this={0:X8} Reached end of view - filter error {1}", GetHashCode(), keyFilterUpdateTask.Prop1)
                        );
                    }

                    _historicKeyRowsEndReached = true;
                    if (_getPartTableTask != null)
                    {
                        _getPartTableTask.Prop1 = new List<IAlarmRow>();
                        _getPartTableTask.Complete();
                        _getPartTableTask = null;
                    }
                    yield break;
                }

                var createHistoricKeyDataAccessTask = new IterativeTask(TaskQueue, t => CreateHistoricKeyDataAccessTasks(t, keyFilter));
                yield return createHistoricKeyDataAccessTask;
            }
        }

        /// <summary>
        /// Starts an extension only while paging is open, the MaxRows limit is not reached, no
        /// extension is running and at most two MinRows of cached rows lie beyond the window. For
        /// example 120 cached rows with offset 100 and count 50 give -30, which is at most 50 for
        /// MinRows 25, so one starts.
        /// </summary>
        private void CheckAndExtendKeyRows()
        {
            if (!MaxRowsReached && !_historicKeyRowsEndReached && Data.Count - (_rowOffset + _rowCount) <= MinRows * 2 && _extendHistoricKeysTask == null)
            {
                var minRows = GetExtendKeyMinRows();
                var extendKeysTask = new IterativeTask(TaskQueue, t => ExtendHistoricKeyRowsTasks(t, minRows));
                // The field is cleared only if it still holds this task, so a cancelled older
                // extension cannot clear a newer one.
                extendKeysTask.Completed.Register(TaskQueue, t =>
                {
                    if (extendKeysTask == _extendHistoricKeysTask)
                    {
                        _extendHistoricKeysTask = null;
                    }
                }, true);
                _extendHistoricKeysTask = extendKeysTask;
                _extendHistoricKeysTask.Enqueue();
            }
        }

        /// <summary>
        /// Rows to ask for: what the window still lacks, but at least two MinRows. For example
        /// offset 100, count 50 and 120 cached rows lack 30; with MinRows 25 the result is 50.
        /// </summary>
        private int GetExtendKeyMinRows()
        {
            return Math.Max(_rowOffset + _rowCount - Data.Count, MinRows * 2);
        }

        /// <summary>
        /// Cancels the key refresh and any extension, and answers a waiting range request with no
        /// rows, since it would otherwise stay incomplete.
        /// </summary>
        private void CancelPendingRefreshTasks()
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("HistoricDataAccess.CancelPendingRefreshTasks"),
                FormatHelper.Create(" this={0:X8}", GetHashCode())
                );

            if (_historicKeyDataAccessRefreshTask != null)
            {
                _historicKeyDataAccessRefreshTask.Cancel();
                _historicKeyDataAccessRefreshTask = null;
            }
            if (_extendHistoricKeysTask != null)
            {
                _extendHistoricKeysTask.Cancel();
                _extendHistoricKeysTask = null;
            }
            if (_getPartTableTask != null)
            {
                _getPartTableTask.Prop1 = new List<IAlarmRow>();
                _getPartTableTask.Complete();
                _getPartTableTask = null;
            }
        }

        /// <summary>
        /// Used on release: pending work is stopped before the key data access is dropped.
        /// </summary>
        private void ClearDataAccess()
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("HistoricDataAccess.ClearDataAccess"),
                FormatHelper.Create(" this={0:X8}", GetHashCode())
                );

            CancelPendingRefreshTasks();
            ReleaseHistoricKeyDataAccess();
        }

        /// <summary>
        /// Return the of type of filter to be used by the historic key data access.
        /// Some columns use different filters than the sorting direction.
        /// </summary>
        private static FilterType GetHistoricKeyFilterType(IAlarmFilter filter)
        {
            // Record-time and active-time sorts map to the matching historic type, for example
            // LiveSortRecordTimeAsc and Historical to HistoricalRecordTimeAsc; summary types map
            // to SummaryArchiveKey, and any other type passes through unchanged.
            switch (filter.Type)
            {
                case FilterType.LiveSortRecordTimeDesc:
                case FilterType.Historic:
                    return FilterType.HistoricRecordTimeDesc;

                case FilterType.LiveSortRecordTimeAsc:
                case FilterType.Historical:
                    return FilterType.HistoricalRecordTimeAsc;

                case FilterType.LiveSortActiveTimeDesc:
                case FilterType.HistoryActiveTimeDesc:
                    return FilterType.HistoricalActiveTimeDesc;

                case FilterType.Summary:
                case FilterType.SummaryArchive:
                    return FilterType.SummaryArchiveKey;

                default:
                    return filter.Type;
            }
        }

        /// <summary>
        /// Handlers are removed before Release so events from the old access no longer reach this
        /// view; the release is enqueued without waiting and the field is cleared at once so a new
        /// access can be created.
        /// </summary>
        private void ReleaseHistoricKeyDataAccess()
        {
            if (_historicKeyDataAccess != null)
            {
                _historicKeyDataAccess.DataReady.Unregister(HistoricKeyDataAccessDataReadyHandler);
                _historicKeyDataAccess.DataError.Unregister(HistoricKeyDataAccessDataErrorHandler);

                var releaseHistoricKeyDataAccessTask = _historicKeyDataAccess.Release();
                if (releaseHistoricKeyDataAccessTask != null)
                {
                    releaseHistoricKeyDataAccessTask.Enqueue();
                }
                _historicKeyDataAccess = null;
            }
        }

        /// <summary>
        /// Splits the view filter on first use, then hands back the result of _historicFilter.Copy;
        /// refresh and extension update that result, not _historicFilter itself.
        /// </summary>
        private IEnumerator<ITask> GetKeyFilterTasks(IterativeTask<IAlarmFilter> parentTask)
        {
            if (_historicFilter == null)
            {
                yield return UpdateHistoricFilter();
                if (!_isValid || parentTask.IsCanceled)
                {
                    yield break;
                }
            }
            
            var copyTask = _historicFilter.Copy(TaskQueue);
            yield return copyTask;
            parentTask.Prop1 = copyTask.Prop1;
        }

        /// <summary>
        /// Wraps the split in a manually completed task that finishes only when
        /// SplitToHistoricFilterAndObjectIds completes. The historic filter and object ids are
        /// stored only while valid, but the wrapper completes either way so awaiting code
        /// continues.
        /// </summary>
        private ITask UpdateHistoricFilter()
        {
            return new Task(TaskQueue, parentTask =>
            {
                parentTask.CompleteManually = true;
                var splitTask = Filter.SplitToHistoricFilterAndObjectIds(TaskQueue, Connector);
                splitTask.Completed.Register(TaskQueue, _ =>
                {
                    if (_isValid)
                    {
                        _historicFilter = splitTask.Prop1;
                        ListOfAlarmObjectIds = splitTask.Prop2;
                    }
                    parentTask.Complete();
                }, true);
                splitTask.Enqueue();
            });
        }
    }
}
