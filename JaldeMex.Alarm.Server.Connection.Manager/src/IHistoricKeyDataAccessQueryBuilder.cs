namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System;
    using JaldeMex.AlmCommon;

    /// <summary>
    /// A specialized query build used to simplify the process of building historical queries
    /// </summary>
    internal interface IHistoricKeyDataAccessQueryBuilder : IDataAccessQueryBuilder
    {
        /// <summary>
        /// Gets the start and end time from the specified filter.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        /// <param name="timeSortingDirection">Direction of the sorting.</param>
        AlarmError GetTimeRange(
            IAlarmFilter filter, 
            out DateTime startTime, 
            out DateTime endTime, 
            out SortingDirection timeSortingDirection);
    }
}
