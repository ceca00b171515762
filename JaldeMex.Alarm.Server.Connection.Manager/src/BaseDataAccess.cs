/*
 * Keeps an in-memory cache of alarm rows for one filter and tells subscribers when it changes.
 * Each operation runs as a task on the object's task queue. Refresh, SetFilter and Release each
 * wrap an iterator in an IterativeTask, and GetTable and GetPartOfTable read the cache inside
 * tasks on that same queue. Subclasses fill Data through RefreshTasks and ApplyDeltasToCache, then
 * call OnDataReady, which snapshots rows and enqueues DataReady callbacks stamped with the current
 * filter cookie. Connector state changes clear the cache on close and trigger a refresh on
 * reopening, and once the inherited _isValid flag is cleared the task bodies do nothing.
 */
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Server.Model.Interfaces;
using JaldeMex.AlmCommon;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    internal abstract class BaseDataAccess : BaseReleasable, IDataAccess
    {
        /// <summary>
        /// Set to Initialising by SetFilterTask and to ReadingComplete by every OnDataReady call;
        /// GetAvailableRecords reports a count only in the latter state.
        /// </summary>
        private AlarmViewState _state;
        private IAlarmFilter _filter;
        private readonly int _handle;

        /// <summary>
        /// The ordered row cache that subclasses mutate through Data; readers only ever receive
        /// copies of it.
        /// </summary>
        private readonly List<IAlarmRow> _data = new List<IAlarmRow>();
        /// <summary>
        /// Starts at -1, so the first SetFilter(filter) call uses cookie 0; every DataReady
        /// argument carries this value so subscribers can match data to the filter that produced
        /// it.
        /// </summary>
        private int _filterCookie = -1;
        private readonly TaskEvent<IDataReadyEventArgs> _dataReady = new TaskEvent<IDataReadyEventArgs>();
        private readonly TaskEvent<IDataErrorEventArgs> _dataError = new TaskEvent<IDataErrorEventArgs>();
        /// <summary>
        /// Recomputed whenever Filter changes and passed to the merge in ApplyDeltasToCache; a null
        /// filter counts as newest-at-front.
        /// </summary>
        private bool _isNewestAtFront = true;

        protected BaseDataAccess(ITaskQueue taskQueue,
            IServerConnector connector,
            IAlarmFilter filter,
            int handle)
            : base(true)
        {
            TaskQueue = taskQueue;
            Connector = connector;
            Filter = filter;
            this._handle = handle;
            LastKnownConnectionState = ConnectionState.Closed;

            if (connector != null)
            {
                LastKnownConnectionState = ConnectionState.Closed;

                // The handler is registered against this object's task queue and is unregistered
                // again in ReleaseTasks.
                connector.ConnectionStateChanged
                    .Register(this.TaskQueue, this.ServerConnector_ConnectionStateChanged);
            }
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, System.Diagnostics.TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("BaseDataAccess.BaseDataAccess"), LoggedInternals());
        }

        internal virtual AlarmViewState State
        {
            get
            {
                return this._state;
            }

            set
            {
                this._state = value;
            }
        }

        protected virtual List<IAlarmRow> Data
        {
            get
            {
                return this._data;
            }
        }

        internal virtual IServerConnector Connector { get; private set; }

        protected virtual int MaxRows
        {
            get
            {
                // Zero means no row cap, both in GetTable and in OnDataReady.
                return (Filter != null) ? Filter.MaxRows : 0;
            }
        }

        protected virtual int MinRows
        {
            get
            {
                return (Filter != null) ? Filter.MinRows : 0;
            }
        }

        public IRegisterTaskCallback<IDataReadyEventArgs> DataReady
        {
            get
            {
                return _dataReady;
            }
        }
        public IRegisterTaskCallback<IDataErrorEventArgs> DataError
        {
            get
            {
                return _dataError;
            }
        }

        protected int FilterCookie
        {
            get
            {
                return _filterCookie;
            }
        }

        protected void SetFilterCookie(ITask task, int value)
        {
            _filterCookie = value;
        }

        private ConnectionState LastKnownConnectionState { get; set; }

        protected ITaskQueue TaskQueue { get; private set; }

        protected IAlarmFilter Filter
        {
            get
            {
                return _filter;
            }

            set
            {
                // Assigning the same instance again skips recomputing ordering and comparer;
                // SetFilterTask normally assigns a fresh per-cluster copy, so it usually
                // recomputes.
                if (ReferenceEquals(this._filter, value))
                {
                    return; // Nothing to do
                }

                this._filter = value;
                this._isNewestAtFront =
                    (this._filter == null)
                    || DataAccessCacheHelper.IsNewestAtFront(this._filter.OrderbyKeyList);

                if (this._filter == null)
                {
                    Comparer = null;
                }
                else
                {
                    // The comparer depends on the filter type and decides which cached rows match
                    // removal requests in ApplyDeltasToCache.
                    Comparer = AlarmRowComparerFactory.CreateComparer(_filter.Type);
                }
            }
        }

        protected bool IsNewestAtFront
        {
            get { return this._isNewestAtFront; }
        }

        protected IEqualityComparer<IAlarmRow> Comparer { get; private set; }

        public override string ToString()
        {
            // Produces, for example, "QueueName[3]" for cookie 3.
            return ((this.TaskQueue != null) ? this.TaskQueue.Name : "<null>") + "[" + this._filterCookie + "]";
        }

        public virtual ITask Refresh()
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, System.Diagnostics.TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("BaseDataAccess.Refresh"), LoggedInternals());
            // The returned task is not run here; the connection handler below enqueues it itself.
            return new IterativeTask(
                TaskQueue,
                this.RefreshTasks);
        }

        protected abstract IEnumerator<ITask> RefreshTasks(IterativeTask task);

        public virtual ITask<IEnumerable<IAlarmRow>> GetTable()
        {
            var getTask = new Task<IEnumerable<IAlarmRow>>(
                this.TaskQueue,
                t =>
                {
                    // After release the task ends with Prop1 left unset.
                    if (!this._isValid)
                    {
                        return;
                    }

                    // Example: MaxRows 100 with 150 cached rows and a non-facet filter returns the
                    // first 100 rows; facet filter types always return every row.
                    if (Filter != null &&
                        Filter.MaxRows > 0 &&
                        Data.Count > Filter.MaxRows &&
                        Filter.Type != FilterType.Facets &&
                        Filter.Type != FilterType.FacetsSetUp && 
                        Filter.Type != FilterType.FacetsTimeHits)
                    {
                        t.Prop1 = Data.Take(Filter.MaxRows).ToList();
                    }
                    else
                    {
                        t.Prop1 = Data.ToList();
                    }
                });

            return getTask;
        }

        public virtual ITask<IEnumerable<IAlarmRow>> GetPartOfTable(int offset, int rowCount)
        {
            // Skip and Take clamp, so an offset past the end yields an empty list and a negative
            // offset is treated as zero.
            var getTask = new Task<IEnumerable<IAlarmRow>>(
                this.TaskQueue,
                t =>
                {
                    if (!this._isValid)
                    {
                        return;
                    }

                    // If there's insufficient rows, rowCount knows this and knows how little to return for the request
                    t.Prop1 = Data.Skip(offset).Take(rowCount).ToList();
                });

            return getTask;
        }

        protected virtual int GetAvailableRecords()
        {
            // -1 tells subscribers the total is not known yet while a read is still in progress.
            return (State == AlarmViewState.ReadingComplete)
                ? Data.Count
                : -1;
        }

        public virtual ITask SetFilter(IAlarmFilter filter)
        {
            // Example: with cookie 4 the new filter is applied under cookie 5.
            return this.SetFilter(filter, FilterCookie + 1);
        }

        public virtual ITask SetFilter(IAlarmFilter filter, int cookie)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, System.Diagnostics.TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("BaseDataAccess.SetFilter"), LoggedInternals(),
                FormatHelper.Create(" newCookie={0:X8} filter=({1})", cookie, (filter != null) ? filter.ToString() : "<null>"));
            // The filter and cookie are captured by the delegate; nothing changes until the task
            // runs.
            return new IterativeTask(TaskQueue, delegate(IterativeTask parentTask) { return this.SetFilterTask(parentTask, filter, cookie); });
        }

        protected virtual IEnumerator<ITask> SetFilterTask(IterativeTask parentTask, IAlarmFilter filter, int cookie)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(40, System.Diagnostics.TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("BaseDataAccess.SetFilterTask"), LoggedInternals());

            if (!_isValid)
            {
                yield break;
            }

            // Stays Initialising until the next OnDataReady call.
            State = AlarmViewState.Initialising;

            IAlarmFilter filterCopy = null;

            if (filter != null)
            {
                // Narrows the filter to the connector's cluster; Connector is dereferenced here,
                // so a non-null filter needs a connector.
                var filterCopyTask =
                    filter
                    .GetFilterForSingleCluster(TaskQueue, Connector.ClusterName);

                // When no task comes back, filterCopy stays null and the filter is cleared below.
                if (filterCopyTask != null)
                {
                    yield return filterCopyTask;

                    // If released while waiting, or no copy was produced, the old filter and
                    // cookie are kept.
                    if (!_isValid || filterCopyTask.Prop1 == null)
                    {
                        yield break;
                    }

                    filterCopy = filterCopyTask.Prop1;
                }
            }

            // The filter is set before the cookie, so the comparer and ordering are already
            // updated when the new cookie becomes visible.
            Filter = filterCopy;

            // Each get TOC should have the filter cookie, or an explicit one
            if (cookie == -1)
            {
                // An explicit -1 means "next cookie", e.g. 2 becomes 3.
                this.SetFilterCookie(parentTask, FilterCookie + 1);
            }
            else
            {
                this.SetFilterCookie(parentTask, cookie);
            }
        }

        public override ITask Release()
        {
            return new IterativeTask(this.TaskQueue, this.ReleaseTasks);
        }

        protected virtual IEnumerator<ITask> ReleaseTasks(IterativeTask task)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, System.Diagnostics.TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("BaseDataAccess.Release"), LoggedInternals());
            if (!_isValid)
            {
                yield break;
            }

            // Cleared first so any queued tasks and later connection events become no-ops, and a
            // second Release yields immediately.
            _isValid = false;

            if (Connector != null)
            {
                Connector.ConnectionStateChanged.Unregister(ServerConnector_ConnectionStateChanged);
            }

            // Final Unavailable notification, sent as a refresh, so it carries a snapshot of
            // whatever the cache still holds.
            OnDataReady(true, null, null, DataReadyType.Unavailable, null);

            // After this point, LoggedInternals reports the cluster as "<null>".
            Connector = null;
        }

        protected void OnDataReady(bool isRefresh, IEnumerable<IAlarmRow> updatedEvents, IEnumerable<IAlarmRow> removedEvents, DataReadyType ready, IEnumerable<string> dataReadyClusters)
        {
            // MinValue and MaxValue act as an unbounded results time range.
            OnDataReady(isRefresh, updatedEvents, removedEvents, ready, dataReadyClusters, DateTime.MinValue, DateTime.MaxValue);
        }

        protected virtual void OnDataReady(bool isRefresh, IEnumerable<IAlarmRow> updatedEvents, IEnumerable<IAlarmRow> removedEvents, DataReadyType ready, IEnumerable<string> dataReadyClusters, DateTime resultsStartTime, DateTime resultsEndTime)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, System.Diagnostics.TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("BaseDataAccess.OnDataReady"), LoggedInternals(),
                FormatHelper.Create(" isRefresh={0}", isRefresh.ToString()));
            // The state changes even when nobody is subscribed.
            State = AlarmViewState.ReadingComplete;

            if (_dataReady.HasRegisteredCallbacks)
            {
                // Rows are copied into new lists so subscribers hold a snapshot that later cache
                // edits cannot change; a refresh sends the whole cache, otherwise only the
                // updates.
                IEnumerable<IAlarmRow> updatedData = isRefresh
                    ? new List<IAlarmRow>(this.Data).AsEnumerable()
                    : ((updatedEvents != null)
                       ? new List<IAlarmRow>(updatedEvents).AsEnumerable()
                       : new List<IAlarmRow>().AsEnumerable());

                // Filter.Type is read only after MaxRows > 0, which implies a filter is set.
                if (MaxRows > 0 &&
                    Filter.Type != FilterType.Facets &&
                    Filter.Type != FilterType.FacetsSetUp &&
                    Filter.Type != FilterType.FacetsTimeHits)
                {
                    updatedData = updatedData.Take(MaxRows);
                }

                // Removed rows are copied too, while null stays null.
                var args =
                    new DataReadyEventArgs(
                    this,
                    isRefresh,
                    ready,
                    _filterCookie,
                    updatedData,
                    (removedEvents == null) ? null : new List<IAlarmRow>(removedEvents),
                    dataReadyClusters,
                    GetAvailableRecords(),
                    resultsStartTime,
                    resultsEndTime);

                _dataReady.EnqueueCallbackTasks(args);
            }
        }

        protected virtual void OnDataError(IDataErrorEventArgs args)
        {
            // A null argument is not logged but is still forwarded to callbacks.
            if (args != null)
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, System.Diagnostics.TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("BaseDataAccess.OnDataError"),
                FormatHelper.Create(" error={0}, message={1}, cluster={2}", args.Error, args.Message, args.ClusterName));

            if (_dataError.HasRegisteredCallbacks)
            {
                _dataError.EnqueueCallbackTasks(args);
            }
        }

        protected virtual void ServerConnector_ConnectionStateChanged(ServerConnectionStateChangedEventArgs args)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, System.Diagnostics.TraceEventType.Information, "AlarmServerComms"), LoggingHelper.FormattedMethodName("BaseDataAccess.RedundancyConnector_ConnectionStateChanged"), LoggedInternals(),
                FormatHelper.Create(" {0}->{1}", LastKnownConnectionState.ToString(), args.State.ToString()));
            if (this._isValid)
            {
                // Starting from Closed, the first non-closed state triggers a refresh; a change to
                // Closed clears the cache; changes between non-closed states do nothing.
                ConnectionState previousState = LastKnownConnectionState;
                LastKnownConnectionState = args.State;

                if (LastKnownConnectionState == ConnectionState.Closed)
                {
                    ClearData(DataReadyType.Unavailable);
                }
                else if (previousState == ConnectionState.Closed)
                {
                    Refresh().Enqueue();
                }
            }
        }

        protected virtual void ClearData(DataReadyType ready)
        {
            // Subscribers receive a refresh carrying the now-empty cache, with the given ready
            // type.
            Data.Clear();
            OnDataReady(true, null, null, ready, null);
        }

        /// <summary>
        /// Logging context only; the hash helps tell apart instances that share a queue.
        /// </summary>
        protected virtual FormatHelper LoggedInternals() => FormatHelper.Create(" TaskQueueName={0,-32} ClusterName={1,-16} cookie={2:X8} valid={3} hash={4:X8}",
            this.TaskQueue != null ? this.TaskQueue.Name : "<null>",
            this.Connector != null ? this.Connector.ClusterName : "<null>",
            _filterCookie,
            _isValid, this.GetHashCode());

        protected virtual void ApplyDeltasToCache(ref IEnumerable<IAlarmRow> rowsToRemove, IEnumerable<IAlarmRow> sortedRowsToAdd)
        {
            // Remove requested rows
            if (rowsToRemove != null)
            {
                // Matching uses the filter-type comparer, so a removal request can match a cached
                // row that is a different instance.
                HashSet<IAlarmRow> removeLookup = new HashSet<IAlarmRow>(rowsToRemove, this.Comparer);
                if (removeLookup.Any())
                {
                    HashSet<IAlarmRow> foundRemoveLookup = new HashSet<IAlarmRow>();

                    // Walks backwards so RemoveAt does not shift indexes still to visit, and stops
                    // early once every requested row has been found.
                    for (int i = Data.Count - 1; i >= 0; i--)
                    {
                        var row = Data[i];
                        if (removeLookup.Contains(row))
                        {
                            foundRemoveLookup.Add(row);
                            Data.RemoveAt(i);
                            if (foundRemoveLookup.Count == removeLookup.Count)
                            {
                                break;
                            }
                        }
                    }

                    // Callers get back only the cached rows actually removed; e.g. three requested
                    // with two present returns those two. An empty request leaves rowsToRemove as
                    // given.
                    rowsToRemove = foundRemoveLookup.AsEnumerable<IAlarmRow>();
                }
            }

            if (sortedRowsToAdd != null && sortedRowsToAdd.Any())
            {
                // Inserts the pre-sorted additions in filter order; a filter must be set whenever
                // rows are added.
                DataAccessCacheHelper.MergeToCachedTable(
                    Data,
                    sortedRowsToAdd,
                    Filter.OrderbyKeyList,
                    Filter.Type,
                    IsNewestAtFront,
                    CacheInsertPositions.Bookmarked | CacheInsertPositions.Normal,
                    true);
            }
        }

        public int Handle
        {
            get
            {
                return _handle;
            }
        }

        public FilterType Type
        {
            get
            {
                // Reads the current filter, so it requires one to be set.
                return _filter.Type;
            }
        }
    }
}
