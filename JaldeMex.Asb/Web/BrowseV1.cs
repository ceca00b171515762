/*
 * Defines the browse tree's node record and a client that reads nodes and entities of a service
 * instance. It also defines a token-based wrapper that passes through its three access clients.
 * AsbBrowseWebClient builds each path from Root and sends it as a GET through a single
 * AsbWebClient, so it only reads. AsbSecureBrowseWebClient returns the wrapped client's
 * SystemAccess, UserAccess and UncheckedAccess as they are, without wrapping them.
 */
using System;
using System.Threading.Tasks;
using JaldeMex.Asb.Web.CommonV1.Model;
using JaldeMex.Web.Http;

namespace JaldeMex.Asb.Web.BrowseV1
{
    /// <summary>A node of a deployment service's browse tree.</summary>
    public class Node
    {
        public ulong Id { get; set; }

        public string Name { get; set; }

        public string EntityType { get; set; }

        public object Entity { get; set; }
    }

    /// <summary>Reads nodes and entities of a deployment service instance.</summary>
    public interface IBrowseClient
    {
        Task<Node> ReadNodeAsync(string instanceName, ulong nodeId);

        Task<PagedCollection<TEntity>> ReadEntitiesAsync<TEntity>(string instanceName, string entityType);

        Task<TEntity> ReadEntityAsync<TEntity>(string instanceName, string entityType, string entityId);
    }

    /// <summary>The browse web API over HTTP: api/browse/v1/{instance}/nodes/{id} and .../entities/{type}[/{id}].</summary>
    public class AsbBrowseWebClient : IBrowseClient
    {
        private readonly AsbWebClient client;

        public AsbBrowseWebClient(AsbWebClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// The node id is a ulong written in decimal, so it needs no escaping. Node 42 of instance
        /// Line1 is read from api/browse/v1/Line1/nodes/42.
        /// </summary>
        public Task<Node> ReadNodeAsync(string instanceName, ulong nodeId) => this.client.GetAsync<Node>(Root(instanceName) + "nodes/" + nodeId);

        public Task<PagedCollection<TEntity>> ReadEntitiesAsync<TEntity>(string instanceName, string entityType) => this.client.GetAsync<PagedCollection<TEntity>>(Root(instanceName) + "entities/" + Uri.EscapeDataString(entityType));

        /// <summary>
        /// The type and the id are escaped separately, so each stays a single path segment even if
        /// it contains a slash.
        /// </summary>
        public Task<TEntity> ReadEntityAsync<TEntity>(string instanceName, string entityType, string entityId) => this.client.GetAsync<TEntity>(Root(instanceName) + "entities/" + Uri.EscapeDataString(entityType) + "/" + Uri.EscapeDataString(entityId));

        /// <summary>
        /// The path ends in a slash, so the callers append nodes/ or entities/ without a leading
        /// slash.
        /// </summary>
        private static string Root(string instanceName) => "api/browse/v1/" + Uri.EscapeDataString(instanceName) + "/";
    }

    /// <summary>The browse web API reached with a token.</summary>
    public class AsbSecureBrowseWebClient : IAsbSecureWebClient, IDisposable
    {
        private readonly IAsbSecureWebClient secureWebClient;

        public AsbSecureBrowseWebClient(IAsbSecureWebClient secureWebClient)
        {
            this.secureWebClient = secureWebClient;
        }

        /// <summary>
        /// Each of the three properties reads the wrapped client's property again on every access
        /// and returns that client unchanged.
        /// </summary>
        public AsbWebClient SystemAccess => this.secureWebClient.SystemAccess;

        public AsbWebClient UserAccess => this.secureWebClient.UserAccess;

        public AsbWebClient UncheckedAccess => this.secureWebClient.UncheckedAccess;

        /// <summary>
        /// Disposes the wrapped client only when it implements IDisposable; otherwise it does
        /// nothing.
        /// </summary>
        public void Dispose() => (this.secureWebClient as IDisposable)?.Dispose();
    }
}
