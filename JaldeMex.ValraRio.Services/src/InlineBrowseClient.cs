/*
 * Lets code written against the asynchronous web browse client run directly against an in-process
 * browse provider. Each supported member wraps one or two synchronous provider calls in Task.Run,
 * so the work runs on a thread-pool thread and provider exceptions surface when the task is
 * awaited. The instanceName argument is accepted everywhere but never used. Collections are
 * returned whole, wrapped as a single page starting at 0 with size 100.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using System.IO;

using AsbBrowseC = JaldeMex.ValraRio.Asb.Browse;
using AsbBrowseW = JaldeMex.ValraRio.Asb.Web.BrowseV1;
using AsbCommonW = JaldeMex.ValraRio.Asb.Web.CommonV1;

namespace JaldeMex.ValraRio.Services
{
    internal class InlineBrowseClient : AsbBrowseW.IBrowseClient
    {
        /// <summary>
        /// Supplied once through the constructor and used by every call; the constructor rejects
        /// null.
        /// </summary>
        readonly AsbBrowseC.ProviderV1.IBrowseProvider provider;

        public InlineBrowseClient(AsbBrowseC.ProviderV1.IBrowseProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }

            this.provider = provider;
        }

        public Task<AsbCommonW.PagedCollection<AsbCommonW.Hierarchy>> ReadHierarchiesAsync(string instanceName)
        {
            // ToList runs inside the task, so the provider's enumeration happens on the pool
            // thread rather than the caller's.
            return Task.Run(() => new AsbCommonW.PagedCollection<AsbCommonW.Hierarchy>(provider.GetHierarchies().ToList(), 0, 100, string.Empty, string.Empty)); // 100 is the current max web client page size
        }

        public Task<AsbCommonW.Node> ReadNodeAsync(string instanceName, ulong nodeId)
        {
            return Task.Run(()=>provider.GetNode(nodeId, false, false));
        }

        public Task<TEntity> ReadNodeDetailAsync<TEntity>(string instanceName, ulong nodeId)
        {
            // Casting through object lets any TEntity compile. If the provider returns some other
            // type, an InvalidCastException is thrown when the task is awaited.
            return Task.Run(() => (TEntity)(object)provider.GetNodeDetail(nodeId, false));
        }

        public Task<AsbCommonW.PagedCollection<AsbCommonW.EntityDefinition>> ReadEntityTypesAsync(string instanceName)
        {
            return Task.Run(() => new AsbCommonW.PagedCollection<AsbCommonW.EntityDefinition>(provider.GetEntityDefinitions().ToList(),0, 100, string.Empty, string.Empty)); // 100 is the current max web client page size
        }

        public Task<AsbCommonW.PagedCollection<TEntity>> ReadEntitiesAsync<TEntity>(string instanceName, string entityType)
        {
            // Each element is cast to TEntity while ToList runs, so one mismatched item faults the
            // whole task.
            return Task.Run(() => new AsbCommonW.PagedCollection<TEntity>(provider.GetEntities(entityType, null).Select(o=>(TEntity)o).ToList(),0,100, string.Empty, string.Empty)); // 100 is the current max web client page size
        }

        public Task<TEntity> CreateEntityAsync<TEntity>(string instanceName, string entityType, TEntity entity)
        {
            // CreateEntity runs first and its result is used as the id for GetEntity. The caller
            // therefore receives the entity as read back from the provider, not the instance it
            // passed in.
            return Task.Run(() =>(TEntity)(object)provider.GetEntity(entityType, provider.CreateEntity(entityType, entity)));
        }

        public Task<bool> ReplaceEntityAsync<TEntity>(string instanceName, string entityType, string entityId, TEntity entity)
        {
            // Throws at the call itself rather than returning a faulted task, so the exception
            // appears before any await.
            throw new NotSupportedException();
        }

        public Task<TEntity> CreateFileEntityAsync<TEntity>(string instanceName, string entityType, Stream entityStream, string fileName)
        {
            throw new NotSupportedException();
        }

        public Task<TEntity> ReadEntityAsync<TEntity>(string instanceName, string entityType, string entityId)
        {
            return Task.Run(() => (TEntity)(object)provider.GetEntity(entityType, entityId));
        }

        public Task<Stream> ReadFileEntityAsync(string instanceName, string entityType, string entityId, IProgress<int> progress, CancellationToken ct)
        {
            throw new NotSupportedException();
        }

        public Task<bool> DeleteEntityAsync(string instanceName, string entityType, string entityId)
        {
            // The provider's boolean result is passed through unchanged.
            return Task.Run(() => provider.DeleteEntity(entityType, entityId));
        }
    }
}
