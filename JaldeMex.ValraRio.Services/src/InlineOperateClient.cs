/*
 * Adapts an in-process operate provider to the web operate client. It lists and reads action
 * definitions, executes actions, and lists, queries and cancels operations identified by Guid.
 * Synchronous methods call the provider and convert results with ToWeb, while the Async variants
 * run them in Task.Run. The instanceName argument is never used.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AsbOperateP = JaldeMex.Asb.Operate.ProviderV1;
using AsbOperateW = JaldeMex.Asb.Web.OperateV1;
using AsbCommonW = JaldeMex.Asb.Web.CommonV1.Model;

namespace JaldeMex.ValraRio.Services
{
    internal class InlineOperateClient : AsbOperateW.IOperateClient
    {
        /// <summary>
        /// Set once in the constructor, which rejects null.
        /// </summary>
        readonly AsbOperateP.IOperateProvider provider;

        public InlineOperateClient(AsbOperateP.IOperateProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }

            this.provider = provider;
        }

        public AsbCommonW.PagedCollection<AsbOperateW.ActionDefinition> GetActionDefinitions(string instanceName)
        {
            // All definitions are converted and returned in a single page starting at 0 with size
            // 100.
            return new AsbCommonW.PagedCollection<AsbOperateW.ActionDefinition>(provider.GetActionDefinitions().Select(
                    d => d.ToWeb()).ToList(), 0, 100, string.Empty, string.Empty);
        }

        public Task<AsbCommonW.PagedCollection<AsbOperateW.ActionDefinition>> GetActionDefinitionsAsync(string instanceName)
        {
            return Task.Run(() => GetActionDefinitions(instanceName));
        }

        public AsbOperateW.ActionDefinition GetActionDefinition(string instanceName, string actionId)
        {
            return provider.GetActionDefinition(actionId).ToWeb();
        }

        public Task<AsbOperateW.ActionDefinition> GetActionDefinitionAsync(string instanceName, string actionId)
        {
            return Task.Run(() => GetActionDefinition(instanceName, actionId));
        }

        public AsbOperateW.OperationStatus ExecuteAction(string instanceName, string actionId, System.Collections.Generic.IReadOnlyCollection<object> parameters)
        {
            // The status comes back through the out parameter and is converted to the web type for
            // the caller.
            provider.ExecuteAction(actionId, parameters, out AsbOperateP.OperationStatus status);
            return status.ToWeb();
        }

        public Task<AsbOperateW.OperationStatus> ExecuteActionAsync(string instanceName, string actionId, System.Collections.Generic.IReadOnlyCollection<object> parameters)
        {
            return Task.Run(() => ExecuteAction(instanceName, actionId, parameters));
        }

        public AsbCommonW.PagedCollection<AsbOperateW.OperationStatus> GetOperations(string instanceName)
        {
            // Operations are converted one by one and returned whole in a single page.
            return new AsbCommonW.PagedCollection<AsbOperateW.OperationStatus>(provider.GetOperations().Select(
                    d => d.ToWeb()).ToList(), 0, 100, string.Empty, string.Empty);
        }

        public Task<AsbCommonW.PagedCollection<AsbOperateW.OperationStatus>> GetOperationsAsync(string instanceName)
        {
            return Task.Run(() => GetOperations(instanceName));
        }

        public AsbOperateW.OperationStatus GetOperationStatus(string instanceName, Guid operationId)
        {
            return provider.GetOperationStatus(operationId).ToWeb();
        }

        public Task<AsbOperateW.OperationStatus> GetOperationStatusAsync(string instanceName, Guid operationId)
        {
            return Task.Run(() => GetOperationStatus(instanceName, operationId));
        }

        public bool CancelOperation(string instanceName, Guid operationId)
        {
            // Only the Success flag is kept, so callers see a plain true or false and lose any
            // other detail in the provider status.
            AsbOperateP.OperationStatus status = provider.CancelOperation(operationId);
            return status.Success;
        }

        public Task<bool> CancelOperationAsync(string instanceName, Guid operationId)
        {
            return Task.Run(() => CancelOperation(instanceName, operationId));
        }
    }
}
