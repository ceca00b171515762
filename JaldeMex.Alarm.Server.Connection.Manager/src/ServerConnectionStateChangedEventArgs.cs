namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System;
    using System.Data;

    /// <summary>
    /// Carries information for the ServerConnectionStateChanged event
    /// </summary>
    public class ServerConnectionStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The IServerConnector instance from which the event is originating
        /// </summary>
        public object Sender { get; private set; }

        /// <summary>
        /// The new state of the IServerConnector instance
        /// </summary>
        public ConnectionState State { get; private set; }

        /// <summary>
        /// Constructs a new instance of the ServerConnectionStateChangedEventArgs class
        /// </summary>
        /// <param name="sender">The connector on which state has changed</param>
        /// <param name="state">The new state</param>
        public ServerConnectionStateChangedEventArgs(object sender, ConnectionState state)
        {
            // Sender is typed as object, so handlers must cast it to the connector type
            // themselves; both values are fixed once the event args are built.
            Sender = sender;
            State = state;
        }
    }
}
