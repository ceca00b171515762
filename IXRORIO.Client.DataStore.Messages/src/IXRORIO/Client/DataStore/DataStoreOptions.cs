using System;

namespace IXRORIO.Client.DataStore
{
    /// <summary>
    /// Connection settings of the data store client.
    /// </summary>
    public sealed class DataStoreOptions
    {
        /// <summary>
        /// How long to wait for the service's pipe to accept a connection.
        /// </summary>
        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);
    }
}
