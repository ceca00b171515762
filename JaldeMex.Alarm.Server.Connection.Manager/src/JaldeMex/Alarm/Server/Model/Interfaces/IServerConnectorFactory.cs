namespace JaldeMex.Alarm.Server.Model.Interfaces
{
    using Torleren.Platform.Tasks;
    using JaldeMex.Alarm.Server.Connection.Manager;

    /// <summary>
    /// Generates <see cref="IServerConnector"/>
    /// </summary>
    internal interface IServerConnectorFactory
    {
        /// <summary>
        /// Create a <see cref="IServerConnector"/> instance.
        /// </summary>
        /// <param name="clusterName">The cluster name.</param>
        /// <param name="serverName">The server name.</param>
        /// <returns>An instance of <see cref="IServerConnector"/>.</returns>
        IServerConnector Create(string clusterName, string serverName);

        /// <summary>
        /// Creates a <see cref="IServerConnectorControlProxy"/> instance.
        /// </summary>
        /// <param name="proxyTaskQueue">The proxy task queue.</param>
        /// <param name="connector">The connector.</param>
        /// <returns>An instance of <see cref="IServerConnectorControlProxy"/>.</returns>
        IServerConnectorControlProxy CreateControlProxy(ITaskQueue proxyTaskQueue, IServerConnector connector);        
    }
}
