namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System;

    /// <summary>
    /// Carries information for the ServerConfigurationChanged event
    /// </summary>
    public class ServerConfigurationChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The IServerConnector instance from which the event is originating
        /// </summary>
        public object Sender { get; private set; }

        /// <summary>
        /// The priority of the server. Use this property only if the connection for the 
        /// server is not completelyloaded i.e. it has not received the full cluster 
        /// configuration, otherwise get this value from IServerConnectorSnapshot.
        /// </summary>
        public int Priority { get; private set; }

        /// <summary>
        /// The cost of the server. Use this property only if the connection for the 
        /// server is not completelyloaded i.e. it has not received the full cluster 
        /// configuration, otherwise get this value from IServerConnectorSnapshot.
        /// </summary>
        public int Cost { get; private set; }

        /// <summary>
        /// Constructs a new instance of the ServerConfigurationChangedEventArgs class
        /// </summary>
        /// <param name="sender">The connector on which state has changed</param>
        /// <param name="priority">The new priority</param>
        /// <param name="cost">The new cost</param>
        public ServerConfigurationChangedEventArgs(object sender, int priority, int cost)
        {
            // Priority and Cost are copied at the moment the event is raised, so a handler that
            // keeps these args sees old values after later changes.
            Sender = sender;
            Priority = priority;
            // Cost is stored as given with no range check; zero and negative values pass through
            // unchanged.
            Cost = cost;
        }
    }
}
