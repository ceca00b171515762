namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System;
    using System.Collections.Generic;
    using Torleren.Platform.Tasks;
    using JaldeMex.Alarm.Server.Model.Interfaces;
    using JaldeMex.AlmCommon;
    
    /// <summary>
    /// Provides server connections to the AlarmModel.
    /// </summary>
    public interface IServerConnector : IAlarmTagCacheRefreshServices, IDataError, IConnectionServices, ILocalizable, IReleasable
    {
        /// <summary>Gets the name of the server that the connector is connected to.</summary>
        string ServerName { get; }

        /// <summary>Gets the name of the server's cluster.</summary>
        string ClusterName { get; }

        /// <summary>Gets the associated query manager.</summary>
        IQueryManager QueryManager { get; }

        /// <summary>
        /// Gets the Version of ClearSCADA selected by the  <see cref="ServerName"/> server.
        /// </summary>
        string ClearScadaVersion { get; }

        /// <summary>Connection changes notifier.</summary>
        IRegisterTaskCallback<ServerConnectionStateChangedEventArgs> ConnectionStateChanged { get; }

        /// <summary>Configuration changes notifier.</summary>
        IRegisterTaskCallback<ServerConfigurationChangedEventArgs> ConfigurationChanged { get; }

        /// <summary>
        /// Notifies of an explict error in connection.
        /// </summary>
        IRegisterTaskCallback<ServerConnectionStateChangedEventArgs> ConnectionFaultNotify { get; }

        /// <summary>
        /// A sequence of filtered tag caches, named as ordered by priority.
        /// </summary>
        IEnumerable<IFilteredAlarmTagCache> AlarmTagCachesByPriority { get; }

        /// <summary>
        /// A single filtered tag cache, as exposed through ServerConnectorProxy.AlarmTagCache.
        /// </summary>
        IFilteredAlarmTagCache AlarmTagCache { get; }

        /// <summary>
        /// A string identifier for this connector.
        /// </summary>
        string Identifier { get; }

        /// <summary>
        /// An integer limit, named as the maximum number of rows returned when browsing.
        /// </summary>
        int BrowseRowLimit { get; }

        /// <summary>
        /// Gets the server algorithm.
        /// </summary>
        Algorithm ServerAlgorithm { get; }

        /// <summary>
        /// Asynchronously initializes a JaldeMex.Alarm.Server service connection with value from example collection.
        /// </summary>
        /// <param name="configuration">AlarmModel configuration for this task.</param>
        /// <param name="session">The user session.</param>
        /// <returns>An asynchronous task.</returns>
        ITask Initialize(IAlarmModelConfiguration configuration, IUserConnectionSession session);

        /// <summary>
        /// Asynchronously updates the JaldeMex.Alarm.Server service connection with value from example collection.
        /// </summary>
        /// <param name="configuration">AlarmModel configuration for this task.</param>
        /// <returns>An asynchronous task.</returns>
        ITask UpdateConfiguration(IAlarmModelConfiguration configuration);

        /// <summary>
        /// Asynchronously takes a snapshot of the current server connector configuration.
        /// </summary>
        /// <returns>A server connector snapshot that represents the state of the server connector at the time of the snapshot.</returns>
        ITask<ServerConnectorSnapshot> TakeSnapshot();

        /// <summary>
        /// Gets a one-shot password.
        /// </summary>
        /// <returns>The password.</returns>
        string GetOneShotPassword();

        /// <summary>
        /// Retrieves the alarm record previous to the specified record according to ascending EventTime.
        /// </summary>
        /// <param name="recNo">The record to get the record previous to.</param>
        /// <param name="endTime">The end time of the query.</param>
        /// <returns>The <see cref="ITask{TResult}"/>.</returns>
        ITask<object[]> GetPreviousAlarmRecord(int recNo, DateTime endTime);
    }

    /// <summary>
    /// Server user session established through the connector.
    /// </summary>
    internal interface IServerUserConnectionSession
    {
        /// <summary>
        /// Gets the control proxy for the server connector that owns this session.
        /// </summary>
        IServerConnectorControlProxy Connector { get; }
    }
}
