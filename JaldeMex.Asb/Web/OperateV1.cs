/*
 * Shapes the operate web API's action and operation records and calls that API to list, read and
 * run actions and to list, read and cancel operations. These calls are scoped to a whole instance,
 * to one browse node or to one entity. ActionDefinition and OperationStatus copy provider records
 * and add an Href built from a base URI. AsbOperateWebClient implements both client interfaces: it
 * builds paths with Root, Node and Entity, sends them through the AsbWebClient it wraps, and runs
 * each synchronous method by blocking on its async twin. AsbSecureOperateWebClient hands out a new
 * AsbOperateWebClient around each of its wrapped access clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JaldeMex.Asb.Web.CommonV1.Model;
using JaldeMex.Web.Http;

namespace JaldeMex.Asb.Web.OperateV1
{
    /// <summary>An action as the operate web API shows it; Href is its address under the base URI.</summary>
    public class ActionDefinition
    {
        public ActionDefinition()
        {
        }

        /// <summary>
        /// Builds the web view of a provider action. Id and Description are copied, Parameters
        /// keeps only each parameter's Name, in the provider's order, and Href is baseUri followed
        /// by the Id.
        /// </summary>
        public ActionDefinition(Operate.ProviderV1.ActionDefinition definition, string baseUri)
        {
            this.Id = definition.Id;
            this.Description = definition.Description;
            this.Parameters = definition.Parameters.Select(p => p.Name).ToList();
            // This is plain string concatenation: baseUri must end with its own separator, and the
            // Id is not escaped. For example, baseUri .../actions/ with Id restart gives
            // .../actions/restart.
            this.Href = baseUri + definition.Id;
        }

        public string Id { get; set; }

        public string Description { get; set; }

        public List<string> Parameters { get; set; }

        public string Href { get; set; }
    }

    /// <summary>The status of an operation as the operate web API shows it (the provider's status and its address).</summary>
    public class OperationStatus : Operate.ProviderV1.OperationStatus
    {
        public OperationStatus()
        {
        }

        /// <summary>
        /// Copies the provider's status field by field. Any provider field not listed here keeps
        /// its default value in the web view.
        /// </summary>
        public OperationStatus(Operate.ProviderV1.OperationStatus status, string baseUri)
        {
            this.Id = status.Id;
            this.ActionId = status.ActionId;
            this.Success = status.Success;
            this.Completed = status.Completed;
            this.Result = status.Result;
            this.Message = status.Message;
            this.SubmittedTime = status.SubmittedTime;
            // Follows the same rule as ActionDefinition's Href: the Id is appended to baseUri as
            // text, so baseUri needs a trailing separator.
            this.Href = baseUri + status.Id;
        }

        public string Href { get; set; }
    }

    /// <summary>Runs provider actions of a service instance.</summary>
    public interface IOperateClient
    {
        /// <summary>
        /// Each call comes as a blocking and an async pair with the same arguments. Here actions
        /// and operations are scoped by instanceName alone.
        /// </summary>
        PagedCollection<ActionDefinition> GetActionDefinitions(string instanceName);

        Task<PagedCollection<ActionDefinition>> GetActionDefinitionsAsync(string instanceName);

        ActionDefinition GetActionDefinition(string instanceName, string actionId);

        Task<ActionDefinition> GetActionDefinitionAsync(string instanceName, string actionId);

        OperationStatus ExecuteAction(string instanceName, string actionId, IReadOnlyCollection<object> parameters);

        Task<OperationStatus> ExecuteActionAsync(string instanceName, string actionId, IReadOnlyCollection<object> parameters);

        PagedCollection<OperationStatus> GetOperations(string instanceName);

        Task<PagedCollection<OperationStatus>> GetOperationsAsync(string instanceName);

        OperationStatus GetOperationStatus(string instanceName, Guid operationId);

        Task<OperationStatus> GetOperationStatusAsync(string instanceName, Guid operationId);

        /// <summary>
        /// Cancelling an operation is reported as a bool rather than as a status.
        /// </summary>
        bool CancelOperation(string instanceName, Guid operationId);

        Task<bool> CancelOperationAsync(string instanceName, Guid operationId);
    }

    /// <summary>Runs actions on the nodes and entities of a service instance.</summary>
    public interface IBrowseOperateClient
    {
        /// <summary>
        /// The overloads taking a nodeId address actions under nodes/{id}. The overloads taking
        /// entityTypeName and entityId address actions under entities/{type}/{id}.
        /// </summary>
        PagedCollection<ActionDefinition> GetActionDefinitions(string instanceName, ulong nodeId);

        Task<PagedCollection<ActionDefinition>> GetActionDefinitionsAsync(string instanceName, ulong nodeId);

        ActionDefinition GetActionDefinition(string instanceName, ulong nodeId, string actionId);

        Task<ActionDefinition> GetActionDefinitionAsync(string instanceName, ulong nodeId, string actionId);

        OperationStatus ExecuteAction(string instanceName, ulong nodeId, string actionId, IReadOnlyCollection<object> parameters);

        Task<OperationStatus> ExecuteActionAsync(string instanceName, ulong nodeId, string actionId, IReadOnlyCollection<object> parameters);

        PagedCollection<ActionDefinition> GetActionDefinitions(string instanceName, string entityTypeName, string entityId);

        Task<PagedCollection<ActionDefinition>> GetActionDefinitionsAsync(string instanceName, string entityTypeName, string entityId);

        ActionDefinition GetActionDefinition(string instanceName, string entityTypeName, string entityId, string actionId);

        Task<ActionDefinition> GetActionDefinitionAsync(string instanceName, string entityTypeName, string entityId, string actionId);

        OperationStatus ExecuteAction(string instanceName, string entityTypeName, string entityId, string actionId, IReadOnlyCollection<object> parameters);

        Task<OperationStatus> ExecuteActionAsync(string instanceName, string entityTypeName, string entityId, string actionId, IReadOnlyCollection<object> parameters);
    }

    /// <summary>The operate web API reached with a token.</summary>
    public interface IAsbSecureOperateWebClient : IAsbSecureWebClient
    {
    }

    /// <summary>Its access clients are operate clients (IOperateClient, IBrowseOperateClient), as their users take them.</summary>
    public class AsbSecureOperateWebClient : IAsbSecureOperateWebClient, IDisposable
    {
        private readonly IAsbSecureWebClient secureWebClient;

        public AsbSecureOperateWebClient(IAsbSecureWebClient secureWebClient)
        {
            this.secureWebClient = secureWebClient;
        }

        /// <summary>
        /// Each read creates a new AsbOperateWebClient around the wrapped client's access client,
        /// so two reads return two distinct objects. Cast the result to IOperateClient or
        /// IBrowseOperateClient to reach the operate calls.
        /// </summary>
        public AsbWebClient SystemAccess => new AsbOperateWebClient(this.secureWebClient.SystemAccess);

        public AsbWebClient UserAccess => new AsbOperateWebClient(this.secureWebClient.UserAccess);

        public AsbWebClient UncheckedAccess => new AsbOperateWebClient(this.secureWebClient.UncheckedAccess);

        /// <summary>
        /// Disposes the wrapped client only, and only when it implements IDisposable.
        /// </summary>
        public void Dispose() => (this.secureWebClient as IDisposable)?.Dispose();
    }

    /// <summary>
    /// The operate web API over HTTP: api/operate/v1/{instance}/actions, .../operations, and the same under
    /// nodes/{id} and entities/{type}/{id}.
    /// </summary>
    public class AsbOperateWebClient : AsbWebClient, IOperateClient, IBrowseOperateClient
    {
        private readonly AsbWebClient client;

        /// <summary>
        /// Passes the wrapped client to the base constructor and also keeps it in a field. Every
        /// call below is sent through that field.
        /// </summary>
        public AsbOperateWebClient(AsbWebClient client)
            : base(client)
        {
            this.client = client;
        }

        /// <summary>
        /// Blocks the calling thread until the async call ends. GetAwaiter().GetResult() rethrows
        /// the task's own exception rather than an AggregateException. Every synchronous method in
        /// this class works the same way.
        /// </summary>
        public PagedCollection<ActionDefinition> GetActionDefinitions(string instanceName) => this.GetActionDefinitionsAsync(instanceName).GetAwaiter().GetResult();

        /// <summary>
        /// For example, instance Line1 gives a GET to api/operate/v1/Line1/actions.
        /// </summary>
        public Task<PagedCollection<ActionDefinition>> GetActionDefinitionsAsync(string instanceName) => this.client.GetAsync<PagedCollection<ActionDefinition>>(Root(instanceName) + "actions");

        public ActionDefinition GetActionDefinition(string instanceName, string actionId) => this.GetActionDefinitionAsync(instanceName, actionId).GetAwaiter().GetResult();

        /// <summary>
        /// The action id is escaped, so an id containing reserved characters stays a single
        /// segment.
        /// </summary>
        public Task<ActionDefinition> GetActionDefinitionAsync(string instanceName, string actionId) => this.client.GetAsync<ActionDefinition>(Root(instanceName) + "actions/" + Uri.EscapeDataString(actionId));

        public OperationStatus ExecuteAction(string instanceName, string actionId, IReadOnlyCollection<object> parameters) => this.ExecuteActionAsync(instanceName, actionId, parameters).GetAwaiter().GetResult();

        /// <summary>
        /// Runs the action by POSTing parameters as the request body to the action's own address,
        /// for example api/operate/v1/Line1/actions/restart.
        /// </summary>
        public Task<OperationStatus> ExecuteActionAsync(string instanceName, string actionId, IReadOnlyCollection<object> parameters) => this.client.PostAsync<OperationStatus>(Root(instanceName) + "actions/" + Uri.EscapeDataString(actionId), parameters);

        public PagedCollection<OperationStatus> GetOperations(string instanceName) => this.GetOperationsAsync(instanceName).GetAwaiter().GetResult();

        /// <summary>
        /// Lists the instance's operations as one page. This method offers no way to pass paging or
        /// filter options.
        /// </summary>
        public Task<PagedCollection<OperationStatus>> GetOperationsAsync(string instanceName) => this.client.GetAsync<PagedCollection<OperationStatus>>(Root(instanceName) + "operations");

        public OperationStatus GetOperationStatus(string instanceName, Guid operationId) => this.GetOperationStatusAsync(instanceName, operationId).GetAwaiter().GetResult();

        /// <summary>
        /// A Guid written in its default form is hexadecimal digits in hyphen-separated groups,
        /// which needs no escaping.
        /// </summary>
        public Task<OperationStatus> GetOperationStatusAsync(string instanceName, Guid operationId) => this.client.GetAsync<OperationStatus>(Root(instanceName) + "operations/" + operationId);

        public bool CancelOperation(string instanceName, Guid operationId) => this.CancelOperationAsync(instanceName, operationId).GetAwaiter().GetResult();

        /// <summary>
        /// Cancelling is a DELETE sent to the operation's address. The bool returned is whatever
        /// the client's DeleteAsync returns.
        /// </summary>
        public Task<bool> CancelOperationAsync(string instanceName, Guid operationId) => this.client.DeleteAsync(Root(instanceName) + "operations/" + operationId);

        public PagedCollection<ActionDefinition> GetActionDefinitions(string instanceName, ulong nodeId) => this.GetActionDefinitionsAsync(instanceName, nodeId).GetAwaiter().GetResult();

        /// <summary>
        /// Node 42 of instance Line1 lists its actions at api/operate/v1/Line1/nodes/42/actions.
        /// </summary>
        public Task<PagedCollection<ActionDefinition>> GetActionDefinitionsAsync(string instanceName, ulong nodeId) => this.client.GetAsync<PagedCollection<ActionDefinition>>(Node(instanceName, nodeId) + "actions");

        public ActionDefinition GetActionDefinition(string instanceName, ulong nodeId, string actionId) => this.GetActionDefinitionAsync(instanceName, nodeId, actionId).GetAwaiter().GetResult();

        public Task<ActionDefinition> GetActionDefinitionAsync(string instanceName, ulong nodeId, string actionId) => this.client.GetAsync<ActionDefinition>(Node(instanceName, nodeId) + "actions/" + Uri.EscapeDataString(actionId));

        public OperationStatus ExecuteAction(string instanceName, ulong nodeId, string actionId, IReadOnlyCollection<object> parameters) => this.ExecuteActionAsync(instanceName, nodeId, actionId, parameters).GetAwaiter().GetResult();

        /// <summary>
        /// The action id is escaped and appended after the node path's trailing slash.
        /// </summary>
        public Task<OperationStatus> ExecuteActionAsync(string instanceName, ulong nodeId, string actionId, IReadOnlyCollection<object> parameters) => this.client.PostAsync<OperationStatus>(Node(instanceName, nodeId) + "actions/" + Uri.EscapeDataString(actionId), parameters);

        public PagedCollection<ActionDefinition> GetActionDefinitions(string instanceName, string entityTypeName, string entityId) => this.GetActionDefinitionsAsync(instanceName, entityTypeName, entityId).GetAwaiter().GetResult();

        public Task<PagedCollection<ActionDefinition>> GetActionDefinitionsAsync(string instanceName, string entityTypeName, string entityId) => this.client.GetAsync<PagedCollection<ActionDefinition>>(Entity(instanceName, entityTypeName, entityId) + "actions");

        public ActionDefinition GetActionDefinition(string instanceName, string entityTypeName, string entityId, string actionId) => this.GetActionDefinitionAsync(instanceName, entityTypeName, entityId, actionId).GetAwaiter().GetResult();

        public Task<ActionDefinition> GetActionDefinitionAsync(string instanceName, string entityTypeName, string entityId, string actionId) => this.client.GetAsync<ActionDefinition>(Entity(instanceName, entityTypeName, entityId) + "actions/" + Uri.EscapeDataString(actionId));

        public OperationStatus ExecuteAction(string instanceName, string entityTypeName, string entityId, string actionId, IReadOnlyCollection<object> parameters) => this.ExecuteActionAsync(instanceName, entityTypeName, entityId, actionId, parameters).GetAwaiter().GetResult();

        /// <summary>
        /// Posts the parameters to the entity-scoped action address, which is built the same way as
        /// the node-scoped one.
        /// </summary>
        public Task<OperationStatus> ExecuteActionAsync(string instanceName, string entityTypeName, string entityId, string actionId, IReadOnlyCollection<object> parameters) => this.client.PostAsync<OperationStatus>(Entity(instanceName, entityTypeName, entityId) + "actions/" + Uri.EscapeDataString(actionId), parameters);

        /// <summary>
        /// Ends in a slash, so the instance-level calls, Node and Entity append their next segment
        /// without a leading slash.
        /// </summary>
        private static string Root(string instanceName) => "api/operate/v1/" + Uri.EscapeDataString(instanceName) + "/";

        /// <summary>
        /// The ulong id is written in decimal, and the path ends in a slash, ready for actions.
        /// </summary>
        private static string Node(string instanceName, ulong nodeId) => Root(instanceName) + "nodes/" + nodeId + "/";

        /// <summary>
        /// Type Asb.Deployment.DeviceEntity and id a/b on instance Line1 give
        /// api/operate/v1/Line1/entities/Asb.Deployment.DeviceEntity/a%2Fb/. Escaping the type and
        /// the id separately keeps each one a single segment.
        /// </summary>
        private static string Entity(string instanceName, string entityTypeName, string entityId) => Root(instanceName) + "entities/" + Uri.EscapeDataString(entityTypeName) + "/" + Uri.EscapeDataString(entityId) + "/";
    }
}
