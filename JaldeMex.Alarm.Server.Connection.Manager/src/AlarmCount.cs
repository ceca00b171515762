/*
 * Keeps a cached alarm record count for one subscription and raises count-changed notifications
 * through the base class. Subscription events set _newCount from AvailableRecordsCount, a closed
 * connection marks the count invalid, and a reopened connection queues a refresh. Each path ends
 * in the OnCountChanged override, which passes the new and old counts on and then copies the new
 * count into _oldCount. A value of -1 in either field means no known count.
 */
using System;
using JaldeMex.AlmCommon;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Server.Model.Interfaces;
using System.Data;
using System.Diagnostics;
using System.Linq;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// A conceute IDataCount for alarm summary.
    /// </summary>
    internal class AlarmCount : BaseDataCount
    {
        /// <summary>
        /// Starts at -1 until a count arrives, so the first real count always differs from it and
        /// is reported.
        /// </summary>
        int _oldCount;
        int _newCount;

        public AlarmCount(ITaskQueue taskQueue, ISubscription subscription, IServerConnector connector)
            : base(taskQueue, subscription, connector)
        {
            _oldCount = -1;
            _newCount = -1;
        }
        protected override void SubscriptionChanged(SubscriptionEventArgs e)
        {
            if (Logger.ShouldLog(30, TraceEventType.Information, "AlarmServerComms"))
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmServerComms"),
                    LoggingHelper.FormattedMethodName("AlarmCount.SubscriptionChanged"),
                    LoggedInternals(),
                    FormatHelper.Create(" e.NotifyType={0} e.SourceType={1} e.Updated.Count={2} e.Removed.Count={3}",
                        e.NotifyType,
                        e.SourceType,
                        e.UpdatedEvents != null ? e.UpdatedEvents.Count() : 0,
                        e.RemovedEvents != null ? e.RemovedEvents.Count() : 0));
            }
            switch (e.NotifyType)
            {
                case SubscriptionEventNotifyType.SetFilterResult:
                    // Resetting the old value makes a new filter always notify, even when its
                    // count equals the previous filter's count.
                    _oldCount = -1;
                    _newCount = e.AvailableRecordsCount;
                    OnCountChanged(DataCountState.AccurateCount);
                    break;
                case SubscriptionEventNotifyType.RefreshResult:
                    _newCount = e.AvailableRecordsCount;
                    // The count may not be as accurate as the manager likes but it has given us the best it can
                    // so we should use it.
                    OnCountChanged(DataCountState.AccurateCount);
                    break;
                case SubscriptionEventNotifyType.Invalid:
                    // The count has been invalidated
                    _newCount = -1;
                    OnCountChanged(DataCountState.Invalid);
                    break;
            }
        }

        protected override void ConnectorStateChanged(ServerConnectionStateChangedEventArgs args)
        {
            // Before Initialize or after Release the count is not listening, so connection changes
            // are ignored.
            if (!_isValid)
            {
                return;
            }

            if (ConnectionState.Closed == args.State)
            {
                _newCount = -1;
                OnCountChanged(DataCountState.Invalid);
            }
            else if (ConnectionState.Open == args.State)
            {
                // The refresh is queued to run later on the task queue, and its result reaches
                // subscribers through OnCountChanged.
                Refresh().Enqueue();
            }
        }
        protected override void OnCountChanged(DataCountState state)
        {
            // Don't notify if we're not changing
            if (DataCountState.AccurateCount == state && _newCount == _oldCount)
            {
                return;
            }

            OnCountChanged(_newCount, _oldCount, null, state);
            _oldCount = _newCount;
        }
    }
}
