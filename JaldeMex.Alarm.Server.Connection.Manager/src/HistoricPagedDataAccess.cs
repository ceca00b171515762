/*
 * Presents a server data access object as a read-only, page-addressed view of alarm rows.
 * Initialize copies the caller's filter and rebuilds it with the requested page size. It then has
 * the server connector create a data access object, triggers a refresh and waits for the first
 * data-ready event, which gives the available record count. After that the object becomes the
 * primary data access: Change reads whole pages through GetPartOfTable, and later data-ready
 * events are forwarded as change notifications. Release may run at any time; it clears _isValid,
 * which the iterators check after each yield, and the delete, time and comment operations throw
 * NotSupportedException.
 */
using JaldeMex.Alarm.Server.Model.Interfaces;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    internal class HistoricPagedDataAccess : BasePagedDataAccess
    {
        /// <summary>
        /// Holds the data access object only while initialization waits for its first data-ready
        /// event, so Release can unregister it, release it and fire _initDataReadyCallback with
        /// null to let the waiting initialization resume.
        /// </summary>
        protected IDataAccess _initDataAccess;
        protected TaskCallbackMethod<IDataReadyEventArgs> _initDataReadyCallback;
        protected IDataAccess _dataAccess;
        protected FilterType _rowType;
        protected readonly ITaskQueue _taskQueue;
        protected int _pageSize;
        protected readonly CacheUpdateMode _updateMode;
        protected readonly CacheInsertPositions _insertPositions;
        /// <summary>
        /// Set only after a valid refresh event; OnDataReady ignores every event until then.
        /// </summary>
        protected bool _isInitialized;
        protected readonly ITaskQueue _sequentialCompletionTaskQueue;
        protected readonly IServerConnector _serverConnector;

        public override IRegisterTaskCallback<IDataErrorEventArgs> DataError { get { throw new NotSupportedException(); } }
        public override IRegisterTaskCallback<IPagedDataAccess> Connected { get { throw new NotSupportedException(); } }
        public override IRegisterTaskCallback<ChangeNotificationArgs> ChangeNotification { get { return _changeNotifcationEvent; } protected set { throw new NotSupportedException(); } } // setter is needed for BasePagedDataAccess
        protected readonly TaskEvent<ChangeNotificationArgs> _changeNotifcationEvent = new TaskEvent<ChangeNotificationArgs>();

        public HistoricPagedDataAccess(ITaskQueue taskQueue, IServerConnector serverConnector, CacheUpdateMode updateMode, CacheInsertPositions insertPositions, int handle) : base(handle)
        {
            _taskQueue = taskQueue;
            _serverConnector = serverConnector;
            _updateMode = updateMode;
            _insertPositions = insertPositions;

            // Change runs its iterators on this second queue built over the same task queue; the
            // instance hash code is appended to the queue name.
            _sequentialCompletionTaskQueue = new SequentialCompletionTaskQueue(taskQueue, taskQueue.Name + "_SEQ" + this.GetHashCode());
        }

        public override ITask<long> Initialize(IAlarmFilter filter, int pageSize)
        {
            // The result is 0 when the filter or its copy is null, when creating the data access
            // fails, or when Release interrupts the wait. It is -2 for a rejected filter and
            // otherwise the available record count.
            return new IterativeTask<long>(_taskQueue, (t) => InitializeTasks(t, filter, pageSize));
        }

        public override ITask<IList<IAlarmRow>, FilterType> Change(int startPage, int numberOfPages)
        {
            // run on the sequential completion task queue
            return new IterativeTask<IList<IAlarmRow>, FilterType>(_sequentialCompletionTaskQueue, (t) => ChangeTasks(t, startPage, numberOfPages));
        }

        public override ITask Release()
        {
            return new Task(_taskQueue, (t) =>
                            {
                                // Clearing _isValid first makes a second Release a no-op and stops
                                // any pending iterator at its next check.
                                if (_isValid)
                                {
                                    _isValid = false;

                                    if (_dataAccess != null)
                                    {
                                        // Unregistering before release keeps events from the
                                        // released object out of OnDataReady.
                                        _dataAccess.DataReady.Unregister(OnDataReady);
                                        _dataAccess.Release().Enqueue();
                                        _dataAccess = null;
                                    }
                                    if (_initDataAccess != null)
                                    {
                                        _initDataAccess.DataReady.Unregister(_initDataReadyCallback);
                                        _initDataAccess.Release().Enqueue();
                                        _initDataAccess = null;
                                        // With _isValid already false, the callback skips its
                                        // logging and row-count work but still completes
                                        // dataReadyTask, so InitializeTasks resumes, sees the
                                        // instance invalid and exits.
                                        _initDataReadyCallback(null);
                                        _initDataReadyCallback = null;
                                    }
                                }
                            });
        }

        public override ITask<int> Delete(int startIndex, int count, string user, string address)
        {
            throw new NotSupportedException();
        }

        public override ITask<int> Delete(IList<IAlarmRow> rows, string user, string address)
        {
            throw new NotSupportedException();
        }

        public override ITask<CommandStatus, IConvertible> SetTime(string cluster, string recordId, DateTime value, TimeType type, string user, string address)
        {
            throw new NotSupportedException();
        }
        
        public override ITask<CommandStatus, IConvertible> AddComment(string cluster, string recordId, string value, string user, string address)
        {
            throw new NotSupportedException();
        }

        protected IEnumerator<ITask> InitializeTasks(IterativeTask<long> parentTask, IAlarmFilter originalfilter, int pageSize)
        {
            // A second call on a live instance returns without touching state. _isValid is set
            // before any yield so that Release during initialization can cancel it.
            if (_isValid)
                yield break;

            _isValid = true;

            parentTask.Prop1 = 0;
            _pageSize = pageSize;

            if (originalfilter == null)
                yield break;

            // From here on only the result of the Copy task is used, not originalfilter.
            var copy = originalfilter.Copy(_taskQueue);
            yield return copy;

            IAlarmFilter filter = copy.Prop1;
            if (!_isValid || filter == null)
                yield break;
            _rowType = filter.Type;

            // Create a new filter with page size set appropriately
            var modFilter = new AlarmFilter(_taskQueue, _rowType, filter.RowFiltersAsString, filter.FieldNamesAsString, filter.OrderbyKeysAsString, filter.ClusterNamesAsString, _pageSize, filter.MaxRows, filter.AreaFilterAsString, filter.CategoryFilterAsString, filter.DefaultSortingMode, filter.DefaultSortingField, filter.DefaultCaeSortingMode, filter.DefaultCaeSortingField, filter.DefaultHistoricSortingTimeRange);

            IDataAccess tempDataAccess = null;

            // With these fields cleared, a Release during the create call finds nothing to
            // release, and the object it produces is released at the validity check below instead.
            _dataAccess = null;
            _initDataAccess = null;
            _initDataReadyCallback = null;
            var createDataAccess = _serverConnector.CreateDataAccess(modFilter, null, _updateMode, _insertPositions);
            if (createDataAccess != null)
            {
                yield return createDataAccess;
                tempDataAccess = createDataAccess.Prop1;

                if (!_isValid)
                {
                    if (tempDataAccess != null)
                        tempDataAccess.Release().Enqueue();
                    yield break;
                }
            }

            // A null create task or a null result marks the instance invalid and leaves the result
            // at 0.
            if (tempDataAccess == null)
            {
                _isValid = false;
                yield break;
            }

            // The body starts a refresh and sets CompleteManually, so yielding this task waits
            // until _initDataReadyCallback calls Complete rather than ending when the body
            // returns.
            Task dataReadyTask = new Task(_taskQueue, t =>
                                          {
                                            if (_isValid)
                                            {
                                                tempDataAccess.Refresh().Enqueue();
                                                t.CompleteManually = true;
                                            }
                                          });

            long rowCount = 0;
            _initDataReadyCallback = (IDataReadyEventArgs args) =>
            {
                if (_isValid)
                {
                    // A refresh event with updated events and a ready type other than DataNotReady
                    // is the only success case; anything else, including null args, is treated as
                    // an invalid filter.
                    if (args != null && args.UpdatedEvents != null && args.IsRefresh && args.ReadyType != DataReadyType.DataNotReady)
                    {
                        LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms"), LoggingHelper.FormattedMethodName("HistoricPagedDataAccess.InitializeTasks"), FormatHelper.Create("Data access initialized. Page size = {0}, Available records = {1}", pageSize, args.AvailableRecords));
                        _isInitialized = true; // for the handling of data ready events
                        rowCount = args.AvailableRecords;
                    }
                    else
                    {
                        // Invalid filter
                        LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "AlarmServerComms"), LoggingHelper.FormattedMethodName("HistoricPagedDataAccess.InitializeTasks"), FormatHelper.Create("Invalid filter"));
                        rowCount = -2; // return -2 to indicate bad filter
                    }
                }
                // Called on every path, including the null call from Release, so the yield on
                // dataReadyTask always ends.
                dataReadyTask.Complete();
            };

            // The callback is registered before dataReadyTask is yielded and enqueues the refresh,
            // so the first event cannot arrive unobserved.
            tempDataAccess.DataReady.Register(_taskQueue, _initDataReadyCallback);
            _initDataAccess = tempDataAccess; // for releasing

            yield return dataReadyTask;

            if (!_isValid)
                yield break;

            // The same object is kept; only its listener changes from the one-shot init callback
            // to OnDataReady for ongoing updates.
            _initDataAccess.DataReady.Unregister(_initDataReadyCallback);
            _initDataAccess = null;
            _initDataReadyCallback = null;

            _dataAccess = tempDataAccess; // now become the primary data access object
            _dataAccess.DataReady.Register(_taskQueue, OnDataReady);

            // This may be -2 when the filter was rejected.
            parentTask.Prop1 = rowCount;
        }

        protected IEnumerator<ITask> ChangeTasks(IterativeTask<IList<IAlarmRow>, FilterType> parentTask, int startPage, int numberOfPages)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms"), LoggingHelper.FormattedMethodName("HistoricPagedDataAccess.ChangeTasks"), FormatHelper.Create("Start page = {0}, number of pages = {1} (page size = {2})", startPage, numberOfPages, _pageSize));

            // A negative start page or fewer than one page leaves the result null.
            if (!_isValid || startPage < 0 || numberOfPages < 1)
                yield break;

            // The row type is set before fetching, so the caller gets it even when no rows come
            // back.
            parentTask.Prop2 = _rowType;

            // Pages map to row offsets: with a page size of 50, startPage 2 and numberOfPages 3
            // give offset 100 and count 150.
            ITask<IEnumerable<IAlarmRow>> getRowsTask = GetRows(startPage * _pageSize, numberOfPages * _pageSize);
            if (getRowsTask == null)
                yield break;

            yield return getRowsTask;
            List<IAlarmRow> rows = getRowsTask.Prop1.ToList();
            // An empty read, or a Release during the read, leaves Prop1 unset rather than an empty
            // list.
            if (!_isValid || !rows.Any())
                yield break;

            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms"), LoggingHelper.FormattedMethodName("HistoricPagedDataAccess.ChangeTasks"), FormatHelper.Create("Returning {0} rows", rows.Count));
            parentTask.Prop1 = rows;
        }

        protected ITask<IEnumerable<IAlarmRow>> GetRows(int offset, int count)
        {
            // The field is null until initialization succeeds and again after Release.
            if (_dataAccess == null)
                return null;

            return _dataAccess.GetPartOfTable(offset, count);
        }

        protected void OnDataReady(IDataReadyEventArgs args)
        {
            if (!_isValid)
                return;

            // Events that arrive before a successful initialization, or while no listener is
            // registered, are dropped.
            if (_isInitialized && _changeNotifcationEvent.HasRegisteredCallbacks)
            {
                // Only DataExtended marks the notification as an extension; every other ready type
                // is reported as a plain change.
                bool isExtension = (args.ReadyType == DataReadyType.DataExtended);
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms"), LoggingHelper.FormattedMethodName("HistoricPagedDataAccess.OnDataReady"), FormatHelper.Create("Issuing change notification. Available records = {0}, is extension = {1}", args.AvailableRecords, isExtension));
                _changeNotifcationEvent.EnqueueCallbackTasks(new ChangeNotificationArgs(this, args.AvailableRecords, _serverConnector.ClusterName, isExtension));
            }
        }
    }
}
