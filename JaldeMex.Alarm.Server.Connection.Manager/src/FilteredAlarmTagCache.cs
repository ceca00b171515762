/*
 * Keeps an in-memory copy of the alarm rows pushed by a client subscription for one priority band,
 * and answers queries against that copy. All work runs on one task queue: the constructor hooks
 * alarm-change, alarm-removal and data-error events to it, and Initialize fetches translation
 * tables, resets the caches, initializes the subscription and then raises a full-refresh update.
 * Query, GetNextRecordNumber and GetRecordNumberByTag first park on a wait task until
 * configuration has been retrieved and the subscription reports a complete cache, or until the
 * object is released. The two flag setters and Release wake those parked calls, and Release also
 * unregisters every handler and empties the caches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;
using JaldeMex.AlmCommon.Dto;
using JaldeMex.Alarm.Server.Connection.Manager.Translation;
using JaldeMex.Alarm.Server.Model.Interfaces;
using JaldeMex.Alarm.Server.Connection.Manager.Model;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// Holds three indexes over the same CacheRow objects and keeps them consistent in
    /// UpdateCacheRow and RemoveCacheRow; it is only touched from CacheAccessTaskQueue.
    /// </summary>
    internal class FilteredAlarmTagCache : BaseReleasable, IFilteredAlarmTagCache
    {
        /// <summary>
        /// Condition a parked call re-evaluates: true means keep waiting, false means it may
        /// resume.
        /// </summary>
        private delegate bool ConditionCheck();
        #region private fields
        /// <summary>
        /// Wait tasks marked CompleteManually; ResumePendingCalls removes and completes each one
        /// whose condition has turned false.
        /// </summary>
        private readonly List<Task<ConditionCheck>> _waitingTasks = new List<Task<ConditionCheck>>(); 

        private readonly TaskEvent<CacheUpdatedEventArgs> _cacheUpdated = new TaskEvent<CacheUpdatedEventArgs>();

        /// <summary>
        /// Primary index by record number; a full refresh sends its values and unfiltered queries
        /// read from it.
        /// </summary>
        private readonly Dictionary<int,CacheRow> _cacheByRecNo = new Dictionary<int, CacheRow>();

        /// <summary>
        /// Tag lookup ignores case, so "Pump1" and "PUMP1" resolve to the same row.
        /// </summary>
        private readonly Dictionary<string, CacheRow> _cacheByTag = new Dictionary<string, CacheRow>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Subset of rows that belong on an active-alarm view, as decided in UpdateCacheRow.
        /// </summary>
        private readonly Dictionary<int, CacheRow> _activeAlarmsCache = new Dictionary<int, CacheRow>();

        private readonly TaskEvent<IDataErrorEventArgs> _dataError = new TaskEvent<IDataErrorEventArgs>();

        private readonly IServerConnector _connector;
        private readonly IClientSubscription _clientSubscription;
        private readonly ITranslationTableCache _translationTableCache;
        private readonly PriorityType _priority;
        private bool _configBasicRetrieved;
        private bool _isCacheComplete;
        private readonly Dictionary<string, string> _queryBuilderLocalizedDictionary = new Dictionary<string, string>();
        #endregion private fields

        #region Construction / Destruction
        /// <summary>
        /// Exactly one alarms-changed event is chosen by priority, and Release must unregister that
        /// same event, which is why its switch mirrors this one.
        /// </summary>
        public FilteredAlarmTagCache(ITaskQueue assignedTaskQueue, IClientSubscription clientSubscription, IServerConnector connector, ITranslationTableCache translationTableCache, PriorityType priority) : base(false)
        {
            this.CacheAccessTaskQueue = assignedTaskQueue;

            _clientSubscription = clientSubscription;
            _priority = priority;
            switch (_priority)
            {
                case PriorityType.First:
                    _clientSubscription.AlarmsChangedPriority1.Register(this.CacheAccessTaskQueue, OnAlarmsChanged);
                    break;
                case PriorityType.Second:
                    _clientSubscription.AlarmsChangedPriority2.Register(this.CacheAccessTaskQueue, OnAlarmsChanged);
                    break;
                case PriorityType.Third:
                    _clientSubscription.AlarmsChangedPriority3.Register(this.CacheAccessTaskQueue, OnAlarmsChanged);
                    break;
                case PriorityType.Custom:
                    _clientSubscription.AlarmsChangedPriorityOther.Register(this.CacheAccessTaskQueue, OnAlarmsChanged);
                    break;
                default:
                    _clientSubscription.AlarmsChanged.Register(this.CacheAccessTaskQueue, OnAlarmsChanged);
                    break;
            }
            _clientSubscription.AlarmRemoved.Register(this.CacheAccessTaskQueue, OnAlarmRemoved);

            this._connector = connector;
            this._connector.DataError.Register(this.CacheAccessTaskQueue, this.OnDataError);

            this._translationTableCache = translationTableCache;
        }

        public override string ToString()
        {
            return $"{this._connector}.FilteredAlarmTagCache";
        }
        #endregion Construction / Destruction

        #region Public Properties
        /// <summary>
        /// Returns the live dictionary, which stays empty until UpdateTranslationTablesTasks fills
        /// it during initialization.
        /// </summary>
        public Dictionary<string, string> QueryBuilderLocalizedDictionary => this._queryBuilderLocalizedDictionary;

        public PriorityType Priority => _priority;

        public IRegisterTaskCallback<CacheUpdatedEventArgs> CacheUpdated => _cacheUpdated;
        #endregion Public Properties

        #region Public Methods
        /// <summary>
        ///     Initialize the filtered tag cache.
        /// </summary>
        /// <returns>Task object that encapsulates this activity.</returns>
        /// <remarks>
        ///     This method must be called before any other task on this object is called.
        ///     The callback supplied will be called upon completion of this task.
        ///     All other FilteredAlarmTagCache tasks will return a Task with Task.Prop1 == false if this task has not been called and it or 
        ///     any other outstanding Initialize tasks have not completed, and the code will either indicate that it is not initialized or will
        ///     initiate proceedings to perform this task.
        /// </remarks>
        public ITask<bool> Initialize()
        {
            return new IterativeTask<bool>(CacheAccessTaskQueue, InitializeTasks);
        }

        /// <summary>
        /// Pull back of alarms from local cache.
        /// </summary>
        /// <param name="filterEngine">parameter for defining filter criteria.</param>
        /// <param name="prefilter">parameter for defining extra filter criteria which will be applied before other filters.</param>
        /// <returns>Task to implement the query.</returns>
        public ITask<QueryEventTaskCompletedArgs> Query(IDataAccessFilterEngine filterEngine, IAlarmRowPrefilter prefilter = null, bool sortNeeded = true)
        {
            // The copy is taken at call time because the query itself runs later on the queue.
            var filterEngineCopy = filterEngine?.Copy();

            // The initial result has null rows and keys and is what the caller sees if the query
            // stops early on not-ready, release or cancel.
            return new IterativeTask<QueryEventTaskCompletedArgs>(new QueryEventTaskCompletedArgs(null, null), CacheAccessTaskQueue, task => Query(task, filterEngineCopy, prefilter, sortNeeded));
        }

        public ITask<int> GetNextRecordNumber(IDataAccessFilterEngine filterEngine, int currentRecord)
        {
            // -1 is the result when no later matching record exists or the wait ends without the
            // cache being ready.
            return new IterativeTask<int>(-1, CacheAccessTaskQueue, t => GetNextRecordNumberTasks(t, filterEngine, currentRecord));
        }

        public ITask<int> GetRecordNumberByTag(string tag)
        {
            return new IterativeTask<int>(-1, CacheAccessTaskQueue, t => GetRecordNumberByTagTasks(t, tag));
        }
        #endregion Public Methods

        #region Private Methods
        private ITask UpdateTranslationTables(TranslationTables translationTables)
        {
            IterativeTask task = new IterativeTask(CacheAccessTaskQueue, t => UpdateTranslationTablesTasks(translationTables));

            return task;
        }

        /// <summary>
        /// A row stays in the active subset only if it is enabled, shown on active, and active,
        /// unacknowledged or latched. Example: enabled, shown, inactive, acknowledged, not latched
        /// falls through and is removed from the subset.
        /// </summary>
        private void UpdateCacheRow(CacheRow newRow)
        {
            this._cacheByRecNo[newRow.RecNo] = newRow;
            this._cacheByTag[newRow.Tag] = newRow;

            if (!newRow.Disabled && newRow.ShowOnActive)
            {
                if (newRow.Active || !newRow.Acknowledged || newRow.Latched)
                {
                    this._activeAlarmsCache[newRow.RecNo] = newRow;
                    return;
                }
            }
            this._activeAlarmsCache.Remove(newRow.RecNo);
        }

        /// <summary>
        /// Removes the row from all three indexes; missing keys are simply skipped by
        /// Dictionary.Remove.
        /// </summary>
        private void RemoveCacheRow(IAlarmRow removedRow)
        {
            this._cacheByRecNo.Remove(removedRow.RecNo);
            this._cacheByTag.Remove(removedRow.Tag);
            this._activeAlarmsCache.Remove(removedRow.RecNo);
        }

        /// <summary>
        /// Waits until the cache is ready, chooses source rows, applies the prefilter and then the
        /// filter engine, and stores the rows with the engine's key set in task.Prop1.
        /// </summary>
        protected virtual IEnumerator<ITask> Query(ITask<QueryEventTaskCompletedArgs> task, IDataAccessFilterEngine filterEngine, IAlarmRowPrefilter prefilter, bool sortNeeded)
        {
            // True only while the cache is not ready and the object is still valid, so a release
            // also ends the wait.
            ConditionCheck waitCondition = () => !IsQueryReady && _isValid;

            if (waitCondition())
                yield return WaitForCondition(waitCondition);

            // Rechecked after the wait because the wait also ends on release, leaving the empty
            // default result.
            if (!IsQueryReady || !_isValid || task.IsCanceled)
                yield break;

            IEnumerable<IAlarmRow> rows;
            // Without a key list, ActiveAlarms and EventBasedHistory filters read the active
            // subset and every other case reads all rows.
            IAlarmFilter filter = filterEngine?.Filter;
            // Keys for other clusters are dropped, and record numbers not in the cache yield no
            // row.
            if (filter?.Keys != null)
            {
                // using KeyFilter.
                IEnumerable<int> ids = filterEngine.Filter.Keys.Where(row => ClusterName.Equals(row.Cluster, StringComparison.InvariantCultureIgnoreCase)).Select(row => row.RecNo);
                rows = ids.Select(key =>
                    {
                        CacheRow row;
                        _cacheByRecNo.TryGetValue(key, out row);
                        return row;
                    }).Where(row => row != null)
                    .ToList();  // Immediate materialization.
            }
            else
            {
                // using RowFilter or Not Filtered.
                if ((filter?.Type == FilterType.ActiveAlarms) || (filter?.Type == FilterType.EventBasedHistory))
                    rows = _activeAlarmsCache.Values;
                else
                    rows = _cacheByRecNo.Values;
            }
            // The prefilter runs before the filter engine on whichever source set was chosen.
            rows = rows.Where(row=> row.MatchesPreFilter(prefilter));

            List<IAlarmRow> filteredRows = null;
            ISet<int> recFilteredKeys = new HashSet<int>();

            // Materialized once so Any and FilterRows work on the same fixed list.
            IList<IAlarmRow> filteredCopyRows = rows as IList<IAlarmRow> ?? rows.ToList();
            // With no rows, the result is an empty sequence and an empty key set.
            if (filteredCopyRows.Any())
            {
                IEnumerable<IAlarmRow> rowsPrime;
                IEnumerable<IAlarmRow> rowsNoSort;

                if (filterEngine != null)
                {
                    // Only rowsPrime and recFilteredKeys go into the result; sortNeeded is passed
                    // through to the engine.
                    filterEngine.FilterRows(filteredCopyRows, out rowsPrime, out rowsNoSort, out recFilteredKeys, false, sortNeeded);
                }
                else
                {
                    // Without an engine all prefiltered rows are returned in source order and the
                    // key set stays empty.
                    rowsPrime = filteredCopyRows;
                }
                filteredRows = new List<IAlarmRow>(rowsPrime);
            }

            task.Prop1 = new QueryEventTaskCompletedArgs(filteredRows ?? Enumerable.Empty<IAlarmRow>(), recFilteredKeys);
        }

        /// <summary>
        /// Finds the smallest record number above currentRecord whose row matches the filter.
        /// Example: a single row filter "Tag=PUMP1" is first looked up whole, then split into two
        /// parts and "PUMP1" looked up; if that row is above currentRecord and matches it wins at
        /// once.
        /// </summary>
        private IEnumerator<ITask> GetNextRecordNumberTasks(ITask<int> parentTask, IDataAccessFilterEngine filterEngine, int currentRecord)
        {
            ConditionCheck waitCondition = () => !IsQueryReady && _isValid;

            if (waitCondition())
                yield return WaitForCondition(waitCondition);

            if (!IsQueryReady || !_isValid || parentTask.IsCanceled)
                yield break;

            if (filterEngine?.Filter != null)
            {
                if (filterEngine.Filter.RowFilterList.Count == 1)
                {
                    string filterString = filterEngine.Filter.RowFilterList[0];
                    CacheRow row;
                    if (!_cacheByTag.TryGetValue(filterString, out row))
                    {
                        string[] strings = filterString.Split('=');
                        // A string with zero or several '=' signs skips the shortcut and goes to
                        // the full scan.
                        if (strings.Count() == 2)
                        {
                            _cacheByTag.TryGetValue(strings[1], out row);
                        }
                    }

                    if (row != null && row.RecNo > currentRecord && filterEngine.IsMatchingRow(row))
                    {
                        parentTask.Prop1 = row.RecNo;
                        yield break;
                    }
                }
            }

            // Keys are copied, then filtered and sorted ascending. Example: currentRecord 5 and
            // keys {3, 9, 7} are tried as 7 then 9, and the first matching row is returned.
            IEnumerable<int> allKeys = _cacheByRecNo.Keys.ToList();
            IEnumerable<int> sortedKeys = allKeys.Where(id => id > currentRecord).OrderBy(id => id).ToList();
            foreach (int key in sortedKeys)
            {
                CacheRow row;
                if (_cacheByRecNo.TryGetValue(key, out row) && row != null)
                {
                    if ((filterEngine == null) || filterEngine.IsMatchingRow(row))
                    {
                        parentTask.Prop1 = row.RecNo;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Case-insensitive tag lookup; the result stays -1 when the tag is not cached.
        /// </summary>
        private IEnumerator<ITask> GetRecordNumberByTagTasks(ITask<int> task, string tag)
        {
            ConditionCheck waitCondition = () => !IsQueryReady && _isValid;

            if (waitCondition())
                yield return WaitForCondition(waitCondition);

            if (!IsQueryReady || !_isValid || task.IsCanceled)
                yield break;

            CacheRow row;
            if (_cacheByTag.TryGetValue(tag, out row))
            {
                task.Prop1 = row.RecNo;
            }
        }

        /// <summary>
        /// Fetches translation tables, applies them, then marks configuration retrieved and raises
        /// a full refresh.
        /// </summary>
        private IEnumerator<ITask> InitializeTasks(IterativeTask<bool> task)
        {
            if (task.IsCanceled)
            {
                yield break;
            }

            // An already valid cache returns at once and leaves Prop1 at its default.
            if (_isValid)
            {
                yield break;
            }

            // Set before the first yield so a second Initialize queued meanwhile takes the early
            // return above.
            _isValid = true;
            Logger.Write($"FilteredAlarmTagCache.InitializeTasks", 0, TraceEventType.Information, "AlarmServerComms");

            ITask<TranslationTables> fetchTablesTask = _translationTableCache.GetTables(_connector);
            yield return fetchTablesTask;

            // Release may have run on the queue while the tables were being fetched.
            if (!_isValid)
            {
                yield break;
            }

            TranslationTables translationTables = fetchTablesTask.Prop1;
            if (translationTables != null)
            {
                yield return UpdateTranslationTables(translationTables);
            }
            else
            {
                // Missing tables leave the cache invalid and report false.
                _isValid = false;
                task.Prop1 = false;
                yield break;
            }

            if (!_isValid)
            {
                yield break;
            }

            task.Prop1 = true;
            // Wakes parked queries if the subscription has already reported a complete cache.
            ConfigBasicRetrieved = true;
            // Null row lists with refresh true send every cached row.
            OnCacheUpdated(null, null, true, SubscriptionEventSourceType.Subscription);
        }
        #endregion Private Methods

        #region Release
        /// <summary>
        /// Queued on the cache queue so release never interleaves with event handlers or queries.
        /// </summary>
        public override ITask Release()
        {
            return new Task(CacheAccessTaskQueue, Release);
        }

        protected virtual void Release(ITask task)
        {
            if (_isValid)
            {
                _isValid = false;
                // With _isValid now false, every wait condition is false, so all parked calls
                // complete and exit at their recheck.
                ResumePendingCalls();
                _cacheByRecNo.Clear();
                _cacheByTag.Clear();
                _activeAlarmsCache.Clear();
                switch (_priority)
                {
                    case PriorityType.First:
                        this._clientSubscription.AlarmsChangedPriority1.Unregister(OnAlarmsChanged);
                        break;
                    case PriorityType.Second:
                        this._clientSubscription.AlarmsChangedPriority2.Unregister(OnAlarmsChanged);
                        break;
                    case PriorityType.Third:
                        this._clientSubscription.AlarmsChangedPriority3.Unregister(OnAlarmsChanged);
                        break;
                    case PriorityType.Custom:
                        this._clientSubscription.AlarmsChangedPriorityOther.Unregister(OnAlarmsChanged);
                        break;
                    default:
                        this._clientSubscription.AlarmsChanged.Unregister(OnAlarmsChanged);
                        break;
                }
                this._clientSubscription.AlarmRemoved.Unregister(OnAlarmRemoved);
                this._connector.DataError.Unregister(OnDataError);
                // Cleared after ResumePendingCalls has already completed each waiting task.
                _waitingTasks.Clear();
            }
        }
        #endregion Release

        public IRegisterTaskCallback<IDataErrorEventArgs> DataError => _dataError;

        private void OnDataError(IDataErrorEventArgs args)
        {
            // Errors are dropped when nobody listens, after release, or for null arguments.
            if (!_isValid || !_dataError.HasRegisteredCallbacks || args == null)
                return;
            Logger.Write($"{this}.OnDataError()", 0, TraceEventType.Warning, "AlarmServerComms");
            // Rewrapped with this cache as the source, keeping the error, message and cluster.
            DataErrorEventArgs dataErrorEventArgs = new DataErrorEventArgs(this, args.Error, args.Message, args.ClusterName);
            this._dataError.EnqueueCallbackTasks(dataErrorEventArgs);
        }

        /// <summary>
        /// On refresh the event carries every cached row and ignores cacheRows; otherwise an event
        /// is sent only if there are updated or removed rows.
        /// </summary>
        private void OnCacheUpdated(IEnumerable<CacheRow> cacheRows, IEnumerable<IAlarmRow> removedRows, bool refresh, SubscriptionEventSourceType sourceType)
        {
            if (cacheRows == null)
            {
                cacheRows = new List<CacheRow>();
            }
            if (removedRows == null)
            {
                removedRows = new List<IAlarmRow>();
            }
            if (_cacheUpdated.HasRegisteredCallbacks)
            {
                List<CacheRow> updatedRows = refresh ? _cacheByRecNo.Values.ToList() : cacheRows.ToList();
                List<IAlarmRow> rmvRows = removedRows.ToList();
                if (updatedRows.Any() || rmvRows.Any() || refresh)
                {
                    _cacheUpdated.EnqueueCallbackTasks(new CacheUpdatedEventArgs(updatedRows, rmvRows, refresh, sourceType));
                }
            }
        }

        /// <summary>
        /// Applies each row to the cache and groups rows per event so no event holds two versions
        /// of one record. Example: rows R1, R2, R1 again send [R1, R2] and then [R1 again].
        /// </summary>
        private void OnAlarmsChanged(AlarmsChangedEventArgs args)
        {
            if (!_isValid)
                return;
            Dictionary<int, CacheRow> granularUpdateList = new Dictionary<int, CacheRow>();
            foreach (CacheRow row in args.Rows)
            {
                UpdateCacheRow(row);
                if (granularUpdateList.ContainsKey(row.RecNo))
                {
                    OnCacheUpdated(granularUpdateList.Values.ToList(), null, false, SubscriptionEventSourceType.Unknown);
                    granularUpdateList.Clear();
                }
                granularUpdateList[row.RecNo] = row;
            }

            // Set after the rows are applied, so queries it wakes see those rows.
            IsCacheComplete = args.IsCacheComplete;

            // Flush out the current list of changes on a priority alarm suspect boundary.
            if (granularUpdateList.Any())
            {
                OnCacheUpdated(granularUpdateList.Values, null, false, SubscriptionEventSourceType.Unknown);
            }
        }

        /// <summary>
        /// Removals for record numbers not in the cache raise no event.
        /// </summary>
        private void OnAlarmRemoved(CacheRow removedRow)
        {
            if (!_isValid || !_cacheByRecNo.ContainsKey(removedRow.RecNo))
                return;
            RemoveCacheRow(removedRow);
            OnCacheUpdated(null, new List<CacheRow> { removedRow }, false, SubscriptionEventSourceType.Subscription);
        }

        /// <summary>
        /// Queries need both initialization to have finished and the subscription to report a
        /// complete cache.
        /// </summary>
        private bool IsQueryReady => ConfigBasicRetrieved && IsCacheComplete;
        protected bool ConfigBasicRetrieved
        {
            get => _configBasicRetrieved;
            private set
            {
                // Waiters are only woken when the value actually changes.
                if (value == _configBasicRetrieved)
                    return;
                _configBasicRetrieved = value;
                ResumePendingCalls();
            }
        }

        protected bool IsCacheComplete
        {
            get => _isCacheComplete;
            private set
            {
                if (value == _isCacheComplete)
                    return;
                _isCacheComplete = value;
                ResumePendingCalls();
            }
        }

        protected ITaskQueue CacheAccessTaskQueue { get; private set; }
        /// <summary>
        /// The task body rechecks the condition on the queue; if it is still true the task parks,
        /// otherwise it completes normally and the caller resumes at once.
        /// </summary>
        private Task<ConditionCheck> WaitForCondition(ConditionCheck waitCondition)
        {
            return new Task<ConditionCheck>(waitCondition, CacheAccessTaskQueue, waitTask =>
            {
                if (waitTask.Prop1())
                {
                    waitTask.CompleteManually = true; //The purpose here is to ensure things stay alive while waiting
                    _waitingTasks.Add(waitTask);
                }
            });
        }
        /// <summary>
        /// Matching tasks are collected into a list first, since removing from _waitingTasks while
        /// enumerating it would throw.
        /// </summary>
        private void ResumePendingCalls()
        {
            var tasksToComplete = _waitingTasks.Where(task => !task.Prop1()).ToList();
            foreach (Task<ConditionCheck> completed in tasksToComplete)
            {
                _waitingTasks.Remove(completed);
                completed.Complete();
            }
        }

        protected string ClusterName => _connector.ClusterName;

        /// <summary>
        ///     Updates all references to translation tables.
        /// </summary>
        /// <returns>Task object that encapsulates this activity.</returns>
        /// <remarks>
        ///     Once called this method is immune to cancellation, since we cannot just die when a queue is in an undefined state.
        ///     This task updates the translation tables in part of our code.
        /// </remarks>
        private IEnumerator<ITask> UpdateTranslationTablesTasks(TranslationTables translationTables)
        {
            // Clear the caches
            _cacheByRecNo.Clear();
            // Rows cached before these tables are dropped before the subscription is initialized
            // again.
            _cacheByTag.Clear();
            _activeAlarmsCache.Clear();

            // The three labels are stored under fixed English keys, read back through
            // QueryBuilderLocalizedDictionary.
            _queryBuilderLocalizedDictionary["Configuration"] = translationTables.LocalizedStringLookup.GetLocalizedString("@CS_ONLY_Configuration");
            _queryBuilderLocalizedDictionary["Action"] = translationTables.LocalizedStringLookup.GetLocalizedString("@CS_ONLY_Action");
            _queryBuilderLocalizedDictionary["Raised"] = translationTables.LocalizedStringLookup.GetLocalizedString("@CS_ONLY_Raised");

            // Add Subscriptions.
            yield return _clientSubscription.Initialize(translationTables);
        }
    }
}
