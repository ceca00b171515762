namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System;
    using System.Collections.Generic;
    using Torleren.Platform.Tasks;
    using JaldeMex.AlmCommon;
    
    /// <summary>
    /// Provides the clients with access to events.
    /// </summary>
    public interface IEventCache : IReleasable
    {
        /// <summary>
        /// Retrieves the events for a given alarm.
        /// </summary>
        /// <param name="cluster">The cluster.</param>
        /// <param name="tag">The alarm tag name.</param>
        /// <param name="start">The start time.</param>
        /// <param name="end">The end time.</param>
        /// <returns>A collection of events.</returns>
        ITask<IEnumerable<IAlarmRow>> GetEvents(string cluster, string tag, DateTime start, DateTime end);
    }
}
