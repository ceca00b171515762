using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Server.Model.Interfaces;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// This class provides access to alarm data based on a subscription
    /// obtained to remote data providers.  If the application requests
    /// data beyond the cached range, a new query will be invoked to cover
    /// the return to the data model.
    /// </summary>
    internal class SubscribedDataAccess : BaseDataAccess
    {
        #region - Member Variables -

        // Subscription object which tracks events on all servers
        private readonly ISubscription _subscription;
        private bool _refreshPending;
        private bool _additionalRefreshRequired;
        private int _availableRecords;

        #endregion

        #region - Class Constructor -

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="taskQueue">Connector queue</param>
        /// <param name="connector">Connector for remote services</param>
        /// <param name="filter">Filter being used for this object</param>
        /// <param name="subscription">Subscription instance</param>
        /// <param name="handle">Data access handle</param>
        internal SubscribedDataAccess(
            ITaskQueue taskQueue, IServerConnector connector,
            IAlarmFilter filter, ISubscription subscription,
            int handle)
            : base(taskQueue, connector, filter, handle)
        {
            _availableRecords = 0;
            _subscription = subscription;

            // Subscription events are queued on TaskQueue, so they never interleave with refresh,
            // filter or release tasks.
            _subscription.SubscriptionChanged.Register(TaskQueue, SubscriptionChanged);

            ClusterName = connector.ClusterName;
        }

        #endregion
        #region - BaseDataAccess Overrides -

        public virtual string ClusterName { get; private set; }

        protected override int GetAvailableRecords()
        {
            if (State != AlarmViewState.Ready)
            {
                // -1 means the count is unknown while loading; callers must not read it as zero
                // records.
                return -1;
            }
            else
            {
                return _availableRecords;
            }

        }

        /// <summary>
        /// Implementation of BaseDataAccess.
        /// </summary>
        protected override IEnumerator<ITask> RefreshTasks(IterativeTask task)
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(
                    30,
                    TraceEventType.Information,
                    "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("SubscribedDataAccess.Refresh"),
                LoggedInternals()
            );

            State = AlarmViewState.Loading;

            //return false if server is not running
            if (!_isValid || Connector == null)
            {
                // With no server or connection, only a data-count notification is raised; Data is
                // left as it is.
                OnDataReady(true, null, null, DataReadyType.DataCountOnly, new[] { ClusterName });
                yield break;
            }


            // Data is cleared before the query; the replacement rows come later as a Refresh event
            // through SubscriptionChanged, not from this method.
            Data.Clear();

            var queryTask = _subscription.Refresh();
            if (queryTask != null)
            {
                yield return queryTask;
                if (!_isValid || task.IsCanceled)
                {
                    yield break;
                }
            }
        }


        /// <summary>
        /// Task for sending filter information to remote services.
        /// </summary>
        /// <param name="parentTask">The task</param>
        /// <param name="originalFilter">The filter to send</param>
        /// <param name="cookie">Cookie passed on to the base implementation</param>
        protected override IEnumerator<ITask> SetFilterTask(IterativeTask parentTask, IAlarmFilter originalFilter, int cookie)
        {
            // The base filter change finishes before the subscription gets the new filter, so
            // Filter holds the new value when read on the next line.
            yield return new IterativeTask(TaskQueue, t => base.SetFilterTask(parentTask, originalFilter, cookie));

            if (!_isValid)
            {
                yield break;
            }
            var filterTask = _subscription.SetFilter(Filter);
            if (filterTask != null)
            {
                yield return filterTask;
                if (!_isValid)
                {
                    yield break;
                }
            }
        }

        /// <summary>
        /// Task for releasing remote query resources.
        /// </summary>
        protected override IEnumerator<ITask> ReleaseTasks(IterativeTask task)
        {
            if (!_isValid)
            {
                yield break;
            }
            var releaseTask = new IterativeTask(TaskQueue, t => base.ReleaseTasks(t));
            if (releaseTask != null)
            {
                yield return releaseTask;
            }

            
            // Clearing these stops a queued RequestRefreshTasks from chaining another refresh
            // after release.
            _additionalRefreshRequired = false;
            _refreshPending = false;

            // Ensure we unregister and release the subscriptions
            _subscription.SubscriptionChanged.Unregister(SubscriptionChanged);
            // Release is only enqueued, not awaited, so this task completes before the remote
            // release does.
            _subscription.Release()?.Enqueue();
        }
        #endregion

        #region - Private Methods -

        /// <summary>
        /// Event handler for changed subscription events.
        /// </summary>
        void SubscriptionChanged(SubscriptionEventArgs eventArgs)
        {
            LoggingHelper.WriteLog(
                    LoggingConstraint.Create(
                    30,
                        TraceEventType.Information,
                    "AlarmServerComms"),
                LoggingHelper.FormattedMethodName("SubscribedDataAccess.SubscriptionChanged"),
                LoggedInternals()
            );

            if (!_isValid)
            {
                return;
            }

            // The count is taken before the checks below, so it is updated even when the event is
            // replaced by a full refresh.
            _availableRecords = eventArgs.AvailableRecordsCount;

            // A cache capped by MaxRows cannot always apply deltas locally; refresh results skip
            // these checks.
            if(MaxRows > 0 && eventArgs.NotifyType != SubscriptionEventNotifyType.Refresh)
            {
                // A refresh is forced when any row is removed, since the cache cannot backfill
                // from rows it never held, or when the update holds exactly MaxRows rows.
                var requestRefresh = eventArgs.RemovedEvents.Any() || (eventArgs.UpdatedEvents != null && eventArgs.UpdatedEvents.Count() == MaxRows);
                // We will update our local cache and raise data needed changed notifications.

                // Requesting a refresh if we have enough data to fill the cache
                if (!requestRefresh && _availableRecords > MaxRows)
                {
                    // Each incoming row is paired with the cached row that has the same RecNo,
                    // which gives O(n*m) scans of Data.
                    foreach(var updateRowTuple in from row in eventArgs.UpdatedEvents
                                                  let existingRow = Data.FirstOrDefault(existingRow => row.RecNo == existingRow.RecNo)
                                                  where existingRow != null
                                                  select new { existingRow, row }
                        )
                    {
                        var existingRow = updateRowTuple.existingRow;
                        var updatedRow = updateRowTuple.row;

                        // A result of 0 or less means the updated row sorts at or before its
                        // cached copy under the current order keys, and that is treated as needing
                        // a refresh.
                        if (DataAccessFilterEngineHelper.CompareDataRows(existingRow, updatedRow, Filter.OrderbyKeyList, null) <= 0)
                        {
                            // The updated row will not be included in the local
                            // cache, so a refresh should be requested
                            requestRefresh = true;
                            break;
                        }
                    }
                }

                if (requestRefresh)
                {
                    // This can happen in cases where we do not have enough live
                    // events to satisfy the number of available rows so we do a full refresh
                    // from the server to ensure we get data from the event store
                    RequestRefresh().Enqueue();
                    // The event is dropped without being applied, because the refresh will replace
                    // the cache.
                    return;
                }

            }

            // if we have rows that were removed but not in the cache, we need to keep track of them
            // as those rows may have been updated in some way by the server.  We must make sure we
            // update the client with those changes.  So update eventArgs.removedEvents to become that
            // list of pruned records.
            ApplyDeltasToCache(ref eventArgs.RemovedEvents, eventArgs.UpdatedEvents);

            NotifyEvent(eventArgs);                          
        }
        /// <summary>
        /// Requests a refresh, rate limiting to prevent a flooding of requests
        /// to the remote server when many refresh requests are triggered rapidly.
        /// </summary>
        /// <returns>A task which will complete </returns>
        private ITask RequestRefresh()
        {
            return new IterativeTask(TaskQueue, RequestRefreshTasks);
        }

        /// <summary>
        /// Tasks to perform RequestRefresh
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        private IEnumerator<ITask> RequestRefreshTasks(IterativeTask t)
        {
            if (!_isValid)
            {
                yield break;
            }

            // Requests that arrive during a refresh or its cooldown set a flag, so they all
            // collapse into one follow-up refresh.
            if (_refreshPending)
            {
                _additionalRefreshRequired = true;
                yield break;
            }
            _additionalRefreshRequired = false;

            _refreshPending = true;

            // Perform the actual refresh
            yield return Refresh();

            if (!_isValid)
            {
                yield break;
            }

            // Now create a period of time where we won't perform another refresh.
            var delayTask = new Task(TaskQueue, bt =>
            {
                if (!_isValid)
                {
                    return;
                }
                // Manual completion keeps this task open until the delayed task finishes it, which
                // gives the 250 ms gap.
                bt.CompleteManually = true;
                //allow another request refresh in 250ms
                var completeTask = new Task(TaskQueue, delayedTask =>
                {
                    bt.Complete();

                });
                DelayedEnqueueManager.Default.EnqueueDelayed(completeTask, 250);
            });
            yield return delayTask;

            // Leaving here after release keeps _refreshPending set; ReleaseTasks resets it.
            if (!_isValid)
            {
                yield break;
            }

            // Only after the cooldown is a new refresh allowed; a pending request starts one right
            // away.
            _refreshPending = false;
            if (_additionalRefreshRequired)
            {
                RequestRefresh().Enqueue();
            }
        }
        /// <summary>
        /// Send out the update notification.
        /// </summary>
        /// <param name="eventArgs">Arguments used by NotifyDataReady</param>
        private void NotifyEvent(SubscriptionEventArgs eventArgs)
        {
            // State is Loading while subscribers are notified, so GetAvailableRecords returns -1
            // until the switch completes.
            State = AlarmViewState.Loading;

            switch (eventArgs.NotifyType)
            {
                case SubscriptionEventNotifyType.Refresh:
                    {
                        OnDataReady(true /* isNewData */,
                            eventArgs.UpdatedEvents,
                            eventArgs.RemovedEvents,
                            DataReadyType.FullRefreshData, new[] { ClusterName });
                    }
                    break;

                case SubscriptionEventNotifyType.ResetCache:
                    {      
                        // Local rows are dropped and connection loss is reported so clients expect
                        // a fresh load.
                        Data.Clear();

                        OnDataReady(true /* isNewData */,
                            eventArgs.UpdatedEvents,
                            eventArgs.RemovedEvents, DataReadyType.DataCountOnly, new[] { ClusterName });

                        OnDataError(new DataErrorEventArgs(this, DataErrorType.Ser_ConnectionLost, null, ClusterName));
                    }
                    break;

                case SubscriptionEventNotifyType.Update:
                    {
                        OnDataReady(false /* isNewData */,
                            eventArgs.UpdatedEvents,
                            eventArgs.RemovedEvents, DataReadyType.Updates, new []{ClusterName});
                    }
                    break;
            }

            State = AlarmViewState.Ready;
        }

        #endregion
    }
}
