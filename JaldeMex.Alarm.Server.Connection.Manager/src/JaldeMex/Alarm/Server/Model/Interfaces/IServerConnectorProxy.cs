namespace JaldeMex.Alarm.Server.Model.Interfaces
{
    using System;
    using JaldeMex.AlmCommon;

    /// <summary>Interface containing servers subscription methods.</summary>
    public interface IServerConnectorProxy : IServerConnectorStatus
    {
        /// <summary>Gets the connector priority.</summary>
        int Priority { get; }

        /// <summary>Gets the connector cost.</summary>
        int Cost { get; }

        /// <summary>Gets the version of ClearSCADA.</summary>
        string ClearScadaVersion { get; }

        /// <summary>Gets the associated cluster name.</summary>
        string ClusterName { get; }

        /// <summary>
        /// Filtered alarm tag cache of the underlying connector, or null when there is no
        /// connector.
        /// </summary>
        IFilteredAlarmTagCache AlarmTagCache { get; }

        /// <summary>
        ///   Fired when the connection state of the underlying connector has changed.
        /// </summary>
        event EventHandler ConnectionStateChanged;

        /// <summary>
        ///   Fired when the configuration of the underlying connector has changed.
        /// </summary>
        event EventHandler ConfigurationChanged;
    }
}
