namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Linq;
    using Torleren.Platform.Tasks;
    using JaldeMex.AlmCommon;
    using Torleren.Platform.Logging;

    /// <summary>
    /// Dedicated class for receiving subscription events used for keeping track
    /// of the count of unacknowledged events at the highest priority
    /// </summary>
    internal class HighestPriorityUnackAlarmCount : BaseDataCount
    {
        #region Instance Fields
        private int _oldCount;
        private readonly Algorithm _priorityAlgorithm;
        private readonly Dictionary<int, AlarmPriority?> _recordIdsWithPriority = new Dictionary<int, AlarmPriority?>();
        #endregion Instance Fields

        #region Instance Constructors /Destructors / Clean-up Operations

        /// <summary>
        /// Constructs a new instance of the HighestPriorityUnackAlarmCount class
        /// </summary>
        /// <param name="taskQueue"></param>
        /// <param name="subscription"></param>
        /// <param name="connector">The IServerConnector instance</param>
        public HighestPriorityUnackAlarmCount(ITaskQueue taskQueue, ISubscription subscription, IServerConnector connector)
            : base(taskQueue, subscription, connector)
        {
            // -1 is never a real count, so the first notification always reports a change from the
            // previous count.
            _oldCount = -1;
            _priorityAlgorithm = connector.ServerAlgorithm;
        }
        #endregion Instance Constructors /Destructors / Clean-up Operations

        #region Overrides

        /// <summary>
        /// Called when the subscription data has changed
        /// </summary>
        /// <param name="e"></param>
        protected override void SubscriptionChanged(SubscriptionEventArgs e)
        {
            if (Logger.ShouldLog(30, TraceEventType.Information, "AlarmServerComms"))
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(
                    30,
                    TraceEventType.Information,
                    "AlarmServerComms"),
                    LoggingHelper.FormattedMethodName("HighestPriorityUnackAlarmCount.SubscriptionChanged"),
                    LoggedInternals(),
                    FormatHelper.Create(" e.NotifyType={0} e.SourceType={1} e.Updated.Count={2} e.Removed.Count={3}",
                        e.NotifyType,
                        e.SourceType,
                        (e.UpdatedEvents == null) ? 0 : e.UpdatedEvents.Count(),
                        (e.RemovedEvents == null) ? 0 : e.RemovedEvents.Count())
                        );
            }

            switch (e.NotifyType)
            {
                case SubscriptionEventNotifyType.InitialSnapshot:
                    // The initial snapshot replaces all state; rows tracked before it would
                    // otherwise stay in the count.
                    _recordIdsWithPriority.Clear();
                    ApplyDataChangesToCount(e.UpdatedEvents, e.RemovedEvents);
                    OnCountChanged(DataCountState.Normal);
                    break;

                case SubscriptionEventNotifyType.DataChanges:
                    ApplyDataChangesToCount(e.UpdatedEvents, e.RemovedEvents);
                    OnCountChanged(DataCountState.Normal);
                    break;

                case SubscriptionEventNotifyType.Clear:
                case SubscriptionEventNotifyType.CacheFlush:
                case SubscriptionEventNotifyType.Error:
                // Clear, flush, error and unknown types all empty the set and report the Error
                // state, because the tracked rows can no longer be trusted.
                default:
                    ClearAndNotify(DataCountState.Error);
                    break;
            }
        }


        /// <summary>
        /// Called when the server connection state has changed
        /// </summary>
        /// <param name="args"></param>
        protected override void ConnectorStateChanged(ServerConnectionStateChangedEventArgs args)
        {
            // _isValid comes from the base class; an invalid count ignores connection changes.
            if (!_isValid)
            {
               return;
            }

            // On close the count is reported as an error right away instead of keeping rows that
            // may be out of date.
            if (args.State == ConnectionState.Closed)
            {
                ClearAndNotify(DataCountState.Error);
                return;
            }

            if (args.State == ConnectionState.Open)
            {
                // Refresh the subscription
                Refresh().Enqueue();
            }
        }

        /// <summary>
        /// Called when the count has changed.  Used by derived classes to update
        /// the count total based on the new state.
        /// </summary>
        protected override void OnCountChanged(DataCountState state)
        {
            AlarmPriority? priority = null;
            int count = 0;
            // Error and keep-alive timeout report a zero count and null priority while keeping the
            // tracked rows.
            if ((state != DataCountState.Error) && (state != DataCountState.KeepAliveTimeout))
            {
                if (_recordIdsWithPriority.Count > 0)
                {
                    // Min assumes a lower AlarmPriority value means higher precedence; the
                    // priority stays null when no rows are tracked.
                    priority = _recordIdsWithPriority.Values.Min();
                }
                count = _recordIdsWithPriority.Count;
            }

            OnCountChanged(count, _oldCount, priority, state);

            // The count just reported becomes the previous count passed with the next
            // notification.
            _oldCount = count;
        }

        #endregion

        #region Instance Methods

        /// <summary>
        /// Update internal state with row data.  The row data is also filtered by the
        /// subscription itself, so use this data with the same care as the original filter.
        /// </summary>
        /// <param name="updatedData"></param>
        /// <param name="removedData"></param>
        protected virtual void ApplyDataChangesToCount(IEnumerable<IAlarmRow> updatedData, IEnumerable<IAlarmRow> removedData)
        {
            if (removedData != null)
            {
                foreach (var row in removedData)
                {
                    // Removals are applied before updates, so a RecNo that appears in both lists
                    // ends up tracked.
                    _recordIdsWithPriority.Remove(row.RecNo);
                }
            }

            if (updatedData != null)
            {
                foreach (var row in updatedData)
                {
                    // Get the alarm priority
                    AlarmPriority newPriority = new AlarmPriority(row, _priorityAlgorithm);

                    // Remove any rows that have UnAcked turned off and are of zero priority.
                    if (newPriority.Off)
                    {
                        _recordIdsWithPriority.Remove(row.RecNo);
                    }
                    else
                    {
                        // Setting by key means a repeated RecNo replaces the older priority
                        // instead of being counted twice.
                        _recordIdsWithPriority[row.RecNo] = newPriority;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the current state and notifies the count of the change
        /// Used when the subscription encounters events that cannot be effeciently be
        /// handled and used to handle induced refreshes
        /// </summary>
        private void ClearAndNotify(DataCountState state = DataCountState.Normal)
        {
            _recordIdsWithPriority.Clear();
            OnCountChanged(state);
        }
        #endregion
    }
}
