/*
 * Adapts an in-process browse-operate provider to the web browse-operate client interface. Actions
 * can be addressed in two ways: by numeric node id, or by entity type name plus entity id. Each
 * synchronous method calls the provider and converts its action definitions or operation status
 * with the ToWeb extensions. Each Async method simply runs its synchronous twin in Task.Run. The
 * instanceName argument is ignored throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AsbOperateW = JaldeMex.Asb.Web.OperateV1;
using AsbOperateP = JaldeMex.Asb.Operate.ProviderV1;
using AsbCommonW = JaldeMex.Asb.Web.CommonV1.Model;

namespace JaldeMex.ValraRio.Services
{
    internal class InlineBrowseOperateClient : AsbOperateW.IBrowseOperateClient
    {
        /// <summary>
        /// Supplied once through the constructor; every call goes through it.
        /// </summary>
        readonly AsbOperateP.IBrowseOperateProvider provider;

        public InlineBrowseOperateClient(AsbOperateP.IBrowseOperateProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }

            this.provider = provider;
        }

        public AsbCommonW.PagedCollection<AsbOperateW.ActionDefinition> GetActionDefinitions(string instanceName, ulong nodeId)
        {
            // Every provider definition is converted and the whole list materialized before
            // wrapping, as one page starting at 0 with size 100.
            return new AsbCommonW.PagedCollection<AsbOperateW.ActionDefinition>(provider.GetActionDefinitions(nodeId).Select(
                    d => d.ToWeb()).ToList(), 0, 100, string.Empty, string.Empty);
        }

        public Task<AsbCommonW.PagedCollection<AsbOperateW.ActionDefinition>> GetActionDefinitionsAsync(string instanceName, ulong nodeId)
        {
            return Task.Run(() => GetActionDefinitions(instanceName, nodeId));
        }

        public AsbOperateW.ActionDefinition GetActionDefinition(string instanceName, ulong nodeId, string actionId)
        {
           return provider.GetActionDefinition(nodeId,actionId).ToWeb();
        }

        public Task<AsbOperateW.ActionDefinition> GetActionDefinitionAsync(string instanceName, ulong nodeId, string actionId)
        {
            return Task.Run(() => GetActionDefinition(instanceName, nodeId, actionId));
        }

        public AsbOperateW.OperationStatus ExecuteAction(string instanceName, ulong nodeId, string actionId, IReadOnlyCollection<object> parameters)
        {
            // The provider reports the operation through the out status, which is what gets
            // converted and returned. If the provider throws, nothing is converted and the
            // exception propagates to the caller or the awaiting task.
            provider.ExecuteAction(nodeId, actionId, parameters, out AsbOperateP.OperationStatus status);
            return status.ToWeb();
        }

        public Task<AsbOperateW.OperationStatus> ExecuteActionAsync(string instanceName, ulong nodeId, string actionId, IReadOnlyCollection<object> parameters)
        {
            return Task.Run(() => ExecuteAction(instanceName, nodeId, actionId, parameters));
        }

        /// <summary>
        /// This overload differs from the node-id version only in its parameter types, two strings
        /// instead of a ulong. Passing a node id as a string would select this entity-based lookup
        /// instead.
        /// </summary>
        public AsbCommonW.PagedCollection<AsbOperateW.ActionDefinition> GetActionDefinitions(string instanceName, string entityTypeName, string entityId)
        {
            return new AsbCommonW.PagedCollection<AsbOperateW.ActionDefinition>(provider.GetActionDefinitions(entityTypeName,entityId).Select(
                    d => d.ToWeb()).ToList(), 0, 100, string.Empty, string.Empty);
        }

        public Task<AsbCommonW.PagedCollection<AsbOperateW.ActionDefinition>> GetActionDefinitionsAsync(string instanceName, string entityTypeName, string entityId)
        {
            return Task.Run(() => GetActionDefinitions(instanceName, entityTypeName,entityId));
        }

        public AsbOperateW.ActionDefinition GetActionDefinition(string instanceName, string entityTypeName, string entityId, string actionId)
        {
            return provider.GetActionDefinition(entityTypeName,entityId,actionId).ToWeb();
        }

        public Task<AsbOperateW.ActionDefinition> GetActionDefinitionAsync(string instanceName, string entityTypeName, string entityId, string actionId)
        {
           return Task.Run(() => GetActionDefinition(instanceName, entityTypeName, entityId, actionId));
        }

        public AsbOperateW.OperationStatus ExecuteAction(string instanceName, string entityTypeName, string entityId, string actionId, IReadOnlyCollection<object> parameters)
        {
            // Same out-status pattern as the node-id ExecuteAction, but the action is addressed by
            // entity type and id.
            provider.ExecuteAction(entityTypeName, entityId, actionId, parameters, out AsbOperateP.OperationStatus status);
            return status.ToWeb();
        }

        public Task<AsbOperateW.OperationStatus> ExecuteActionAsync(string instanceName, string entityTypeName, string entityId, string actionId, IReadOnlyCollection<object> parameters)
        {
            return Task.Run(() => ExecuteAction(instanceName, entityTypeName, entityId, actionId, parameters));
        }
    }
}
