using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Linq;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Server.Model.Interfaces;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// A self sustained record count for a subscription.
    /// </summary>
    internal abstract class BaseDataCount : BaseReleasable, IDataCount
    {
        /// <summary>
        /// The refresh task that currently is in progress
        /// </summary>
        private ITask _pendingRefresh;

        /// <summary>
        /// The update call back for the count
        /// </summary>
        private readonly TaskEvent<IDataCountChangedEventArgs> _countChanged;

        /// <summary>
        /// The task queue that this count is running on
        /// </summary>
        protected ITaskQueue TaskQueue { get; private set; }

        /// <summary>
        /// The Subscription that is used to get the count
        /// </summary>
        private readonly ISubscription _subscription;

        /// <summary>
        /// The Subscription that is used to get the count
        /// </summary>
        protected ISubscription Subscription
        {
            get { return _subscription; }
        }

        /// <summary>
        /// The Cluster and server that the Tag is constructed with
        /// </summary>
        private readonly IServerConnector _connector;

        /// <summary>
        /// The Cluster and server that the Tag is constructed with
        /// </summary>
        protected IServerConnector Connector
        {
            get { return _connector; }
        }

        /// <summary>
        /// Creates a Base class for a data count. 
        /// </summary>
        protected BaseDataCount(ITaskQueue taskQueue, ISubscription subscription, IServerConnector connector)
            : base(false)
        {
            // Only the task queue is checked here. A null subscription or connector fails later,
            // when first used.
            if (taskQueue == null)
            {
                throw new ArgumentNullException("taskQueue");
            }
            _pendingRefresh = null;
            TaskQueue = taskQueue;
            _subscription = subscription;
            _connector = connector;
            _countChanged = new TaskEvent<IDataCountChangedEventArgs>();
        }
        #region IDataCount
        /// <summary>
        /// Invoked when the alarm count has changed.
        /// </summary>
        public IRegisterTaskCallback<IDataCountChangedEventArgs> CountChanged
        {
            get
            {
                return _countChanged;
            }
        }

        /// <summary>
        /// Gets the handle of the subscription this count represents
        /// </summary>
        public int Handle
        {
            get
            {
                return Subscription.Handle;
            }
        }
        /// <summary>
        /// Initialize an instance of this class.
        /// </summary>
        /// <param name="filter">A alarm filter.</param>
        public ITask Initialize(IAlarmFilter filter)
        {
            return new IterativeTask(TaskQueue, (t) => InitializeTasks(filter));
        }

        /// <summary>
        /// Changes the filter on the Count.
        /// </summary>
        public ITask SetFilter(IAlarmFilter filter)
        {
            return new IterativeTask(TaskQueue, (t) => SetFilterTasks(filter));
        }
        /// <summary>
        /// Update count on demand.
        /// CountChanged event is used to notify.
        /// Even when setting a filter calls this internally.
        /// </summary>
        public ITask Refresh()
        {
            return new IterativeTask(TaskQueue, RefreshTasks);
        }

        /// <summary>
        /// Cancels the count and any outstanding refresh and unregisters from the Alarm subscription events.
        /// </summary>
        public override ITask Release()
        {
            return new Task(TaskQueue, ReleaseTasks);
        }

        #endregion
        /// <summary>
        /// Pushes out changes to our one subscriber
        /// </summary>
        protected void OnCountChanged(int newCount, int oldCount, AlarmPriority? highestPriority, DataCountState state)
        {
            if (Logger.ShouldLog(30, TraceEventType.Verbose, "AlarmServerComms"))
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Verbose, "AlarmServerComms"),
                    LoggingHelper.FormattedMethodName("BaseDataCount.OnCountChanged"),
                    LoggedInternals(),
                    FormatHelper.Create("newCount={0} oldCount={1} highestPriority={2} state={3}",
                        newCount,
                        oldCount,
                        highestPriority.HasValue ? highestPriority.Value.Priority.ToString() : "<null>",
                        state));
            }
            if (_countChanged.HasRegisteredCallbacks)
            {
                IDataCountChangedEventArgs args = new DataCountChangedEventArgs(this, newCount, oldCount, highestPriority, state);
                _countChanged.EnqueueCallbackTasks(args);
            }
        }

        /// <summary>
        /// Logging information that applies to all the logging messages in this class.
        /// </summary>
        protected FormatHelper LoggedInternals()
        {
            // Connector is not null-checked here, so the connector must be set before logging.
            return FormatHelper.Create(
                " TaskQueueName={0,-32} ClusterName={1, -16}",
                TaskQueue != null ? TaskQueue.Name : "<null>",
                Connector.ClusterName);
        }
        /// <summary>
        /// Task to initialize a new instance of the count.
        /// </summary>
        /// <param name="filter">The alarm filter.</param>
        /// <returns>Enumerator to be called to complete the task.</returns>
        private IEnumerator<ITask> InitializeTasks(IAlarmFilter filter)
        {
            // Registration happens once. A second Initialize does nothing, so handlers are not
            // registered twice.
            if (!_isValid)
            {
                _isValid = true;
                Subscription.SubscriptionChanged.Register(TaskQueue, SubscriptionChanged);
                Connector.ConnectionStateChanged.Register(TaskQueue, ConnectorStateChanged);
                // Runs only after the handlers are registered, so the SetFilterResult raised by
                // this filter is not missed.
                yield return new IterativeTask(TaskQueue, (t) => SetFilterTasks(filter));
            }
        }

        /// <summary>
        /// Task to update the count with a new filter.
        /// </summary>
        /// <param name="filter">The alarm filter.</param>
        /// <returns>Enumerator to be called to complete the task.</returns>
        private IEnumerator<ITask> SetFilterTasks(IAlarmFilter filter)
        {
            // Validity is rechecked after every yield, because Release may run while a step is
            // waiting and then the remaining steps must stop.
            if (!_isValid)
            {
                yield break;
            }

            // Don't give the callers filter to the manage as it might change what it has done.
            IAlarmFilter filterCopy = null;
            // A filter whose Copy returns null is not copied, and a null filter is then passed to
            // the subscription.
            ITask<IAlarmFilter> copyTask = filter.Copy(TaskQueue);
            if (copyTask != null)
            {
                yield return copyTask;
                if (!_isValid || copyTask.Prop1 == null)
                {
                    yield break;
                }
                filterCopy = copyTask.Prop1;
            }

            // Just using the Max rows so not interested in the updates hence the reduced amount of data.
            if (filterCopy != null)
            {
                // Max rows of 0, an empty sort order and only three fields keep the subscription
                // result small, since only its record count is used.
                ITask<AlarmError> setMaxKeysTask = filterCopy.SetMaxRows(0);
                if (setMaxKeysTask != null)
                {
                    yield return setMaxKeysTask;
                    if (!_isValid)
                    {
                        yield break;
                    }
                }
            }

            // Don't care what order the record is read, this is only a count.
            if (filterCopy != null)
            {
                ITask<AlarmError> setOrderByTask = filterCopy.SetOrderbyKeysAsString(string.Empty);
                if (setOrderByTask != null)
                {
                    yield return setOrderByTask;
                    if (!_isValid)
                    {
                        yield break;
                    }
                }
            }

            if (filterCopy != null)
            {
                ITask<AlarmError> setFieldNamesTask = filterCopy.SetFieldNamesAsString(string.Join(",", "CLUSTER", "RECNO", "PRIORITY"));
                if (setFieldNamesTask != null)
                {
                    yield return setFieldNamesTask;
                    if (!_isValid)
                    {
                        yield break;
                    }
                }
            }

            ITask<AlarmError> task = Subscription.SetFilter(filterCopy);
            if (task != null)
            {
                yield return task;
                if (!_isValid)
                {
                    yield break;
                }
            }

            yield return Refresh();
        }

        private IEnumerator<ITask> RefreshTasks(IterativeTask task)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("BaseDataCount.Refresh"),
                LoggedInternals());

            if (!_isValid)
            {
                OnCountChanged(DataCountState.Invalid);
            }
            else
            {
                try
                {
                    // Only the newest refresh is kept. An older refresh in flight is cancelled
                    // because this one will report the current count.
                    if (_pendingRefresh != null)
                    {
                        // Cancel current refresh as our refresh will update the current count.
                        _pendingRefresh.Cancel();
                    }
                    _pendingRefresh = task;

                    // A null refresh task or a Release during the wait is reported as Invalid
                    // rather than as a stale count.
                    ITask refreshTask = Subscription.Refresh();
                    if (refreshTask == null)
                    {
                        OnCountChanged(DataCountState.Invalid);
                        yield break;
                    }
                    yield return refreshTask;
                    if (!_isValid)
                    {
                        OnCountChanged(DataCountState.Invalid);
                        yield break;
                    }

                    OnCountChanged(DataCountState.AccurateCount);
                }
                finally
                {
                    // This clears only its own entry, so a newer refresh that replaced it stays
                    // recorded.
                    if (_pendingRefresh == task)
                    {
                        _pendingRefresh = null;
                    }
                }
            }
        }

        private void ReleaseTasks(ITask task)
        {
            // Unregistering is done once, but the subscription release is queued on every call.
            if (_isValid)
            {
                _isValid = false;
                Subscription.SubscriptionChanged.Unregister(SubscriptionChanged);
                Connector.ConnectionStateChanged.Unregister(ConnectorStateChanged);
            }

            ITask releaseSub = Subscription.Release();
            if (releaseSub != null)
            {
                releaseSub.Enqueue();
            }
        }

        protected abstract void SubscriptionChanged(SubscriptionEventArgs e);

        protected abstract void ConnectorStateChanged(ServerConnectionStateChangedEventArgs args);

        protected abstract void OnCountChanged(DataCountState state);
    }
}
