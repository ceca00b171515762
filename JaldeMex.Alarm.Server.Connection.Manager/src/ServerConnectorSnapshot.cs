namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System.Data;

    /// <summary>
    /// Contains a snapshot of the current state of a server connection
    /// </summary>
    public class ServerConnectorSnapshot
    {
        /// <summary>
        /// Gets or sets the state of the server connection
        /// </summary>
        public ConnectionState State { get; set; }

        /// <summary>
        /// Gets or sets the priority of the server connection
        /// </summary>
        public int Priority { get; set; }

        /// <summary>
        /// Gets or sets the cost of the server connection
        /// </summary>
        public int Cost { get; set; }
    }
}
