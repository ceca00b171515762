/*
 * Declares two views of the same browse model. IBrowseClient addresses a configuration service
 * instance by name, works asynchronously and returns lists as PagedCollection pages with typed
 * entities. IBrowseProvider works synchronously in process, returns plain sequences and untyped
 * objects, and takes no instance name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JaldeMex.ValraRio.Asb.Web.CommonV1;

namespace JaldeMex.ValraRio.Asb.Web.BrowseV1
{
    /// <summary>Browses the hierarchies, nodes and entities of a configuration service instance.</summary>
    public interface IBrowseClient
    {
        Task<PagedCollection<Hierarchy>> ReadHierarchiesAsync(string instanceName);

        Task<Node> ReadNodeAsync(string instanceName, ulong nodeId);

        /// <summary>
        /// The caller chooses TEntity; the provider-side counterpart, GetNodeDetail, returns the
        /// detail as a plain object.
        /// </summary>
        Task<TEntity> ReadNodeDetailAsync<TEntity>(string instanceName, ulong nodeId);

        Task<PagedCollection<EntityDefinition>> ReadEntityTypesAsync(string instanceName);

        Task<PagedCollection<TEntity>> ReadEntitiesAsync<TEntity>(string instanceName, string entityType);

        Task<TEntity> CreateEntityAsync<TEntity>(string instanceName, string entityType, TEntity entity);

        /// <summary>
        /// Returns a bool rather than the stored entity, unlike CreateEntityAsync.
        /// </summary>
        Task<bool> ReplaceEntityAsync<TEntity>(string instanceName, string entityType, string entityId, TEntity entity);

        /// <summary>
        /// Uploads a file's contents as a stream with its file name; ReadFileEntityAsync returns
        /// such contents as a Stream.
        /// </summary>
        Task<TEntity> CreateFileEntityAsync<TEntity>(string instanceName, string entityType, Stream entityStream, string fileName);

        Task<TEntity> ReadEntityAsync<TEntity>(string instanceName, string entityType, string entityId);

        /// <summary>
        /// The only member that takes progress reporting and a cancellation token.
        /// </summary>
        Task<Stream> ReadFileEntityAsync(string instanceName, string entityType, string entityId, IProgress<int> progress, CancellationToken ct);

        Task<bool> DeleteEntityAsync(string instanceName, string entityType, string entityId);
    }
}

namespace JaldeMex.ValraRio.Asb.Browse.ProviderV1
{
    /// <summary>Serves a configuration's hierarchies, nodes and entities in process.</summary>
    public interface IBrowseProvider
    {
        IEnumerable<Hierarchy> GetHierarchies();

        /// <summary>
        /// Children and the attached entity are each included only on request, through the two
        /// flags.
        /// </summary>
        Node GetNode(ulong nodeId, bool includeChildren, bool includeEntity);

        object GetNodeDetail(ulong nodeId, bool includeChildren);

        IEnumerable<EntityDefinition> GetEntityDefinitions();

        /// <summary>
        /// The filter string has no counterpart on the client's ReadEntitiesAsync.
        /// </summary>
        IEnumerable<object> GetEntities(string entityType, string filter);

        object GetEntity(string entityType, string entityId);

        /// <summary>
        /// Returns a string, whereas the client's CreateEntityAsync returns an entity.
        /// </summary>
        string CreateEntity(string entityType, object entity);

        bool DeleteEntity(string entityType, string entityId);
    }
}
