namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System.Collections.Generic;
    using System.Linq;
    using Torleren.Platform.Tasks;
    using JaldeMex.AlmCommon;

    /// <summary>
    /// Dedicated class for receiving subscription events used for keeping track
    /// of the count of unacknowledged events at the highest priority where the
    /// Indicator is displayed.
    /// </summary>
    internal class HighestPriorityUnackAlarmCountOnIndicator : HighestPriorityUnackAlarmCount
    {
        /// <summary>
        /// Constructs a new instance of the HighestPriorityUnackAlarmCountOnIndicator class
        /// </summary>
        /// <param name="taskQueue"></param>
        /// <param name="subscription"></param>
        /// <param name="connector">The IServerConnector instance</param>
        public HighestPriorityUnackAlarmCountOnIndicator(ITaskQueue taskQueue, ISubscription subscription, IServerConnector connector)
            : base(taskQueue, subscription, connector)
        {
        }

        /// <summary>
        /// Update internal state with row data.  The row data is also filtered by the
        /// subscription itself, so use this data with the same care as the original filter.
        /// This method overrides the base class method and defines ShowOnIndicator additionally
        /// as part of the data changes.
        /// </summary>
        /// <param name="updatedData"></param>
        /// <param name="removedData"></param>
        protected override void ApplyDataChangesToCount(IEnumerable<IAlarmRow> updatedData, IEnumerable<IAlarmRow> removedData)
        {
            // Ignore all the rows that have no associated Scada indicator
            base.ApplyDataChangesToCount(updatedData == null ? null : updatedData.Where(r => r.ShowOnIndicator), removedData);
        }
    }
}
