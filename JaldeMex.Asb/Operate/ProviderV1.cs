/*
 * Defines the contract for providers that run named actions: an action's definition with its
 * parameter names and default values, the status record of one run, and two provider interfaces.
 * The first interface serves actions that are not tied to a node and also lists, queries and
 * cancels operations by Guid. The second serves the same kinds of calls per browse node id or per
 * entity type name and id. ExecuteAction on both returns a bool and hands back an OperationStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.Asb.Operate.ProviderV1
{
    /// <summary>An action a provider can run.</summary>
    public class ActionDefinition
    {
        /// <summary>
        /// Each name becomes a parameter with a null default, and a null collection gives no
        /// parameters; for example ["path", "force"] yields two parameters whose DefaultValue is
        /// null.
        /// </summary>
        public ActionDefinition(string id, string description, IReadOnlyCollection<string> parameters)
            : this(id, description, (parameters ?? new string[0]).Select(p => new ActionParameterDefinition(p, null)).ToList())
        {
        }

        public ActionDefinition(string id, string description, IReadOnlyCollection<ActionParameterDefinition> parameters)
        {
            this.Id = id;
            this.Description = description;
            // Parameters is never null, so callers can enumerate it without checking.
            this.Parameters = parameters ?? new ActionParameterDefinition[0];
        }

        public string Id { get; }

        public string Description { get; }

        public IReadOnlyCollection<ActionParameterDefinition> Parameters { get; }
    }

    /// <summary>A parameter of an action: its name and the value used when the caller gives none.</summary>
    public class ActionParameterDefinition
    {
        public ActionParameterDefinition(string name, object defaultValue)
        {
            this.Name = name;
            this.DefaultValue = defaultValue;
        }

        public string Name { get; }

        public object DefaultValue { get; }
    }

    /// <summary>The outcome of one action run by a provider.</summary>
    public class OperationStatus
    {
        /// <summary>
        /// Each new status gets a fresh Guid, and SubmittedTime is the moment this object was
        /// created unless the setter replaces it.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>When the operation was submitted (UTC).</summary>
        public DateTime SubmittedTime { get; set; } = DateTime.UtcNow;

        public string ActionId { get; set; }

        public bool Success { get; set; }

        /// <summary>
        /// Completed and Success are separate flags; the deployment readers count a run as
        /// successful only when both are true.
        /// </summary>
        public bool Completed { get; set; }

        public object Result { get; set; }

        public string Message { get; set; }
    }

    /// <summary>A provider of actions that are not tied to a node.</summary>
    public interface IOperateProvider
    {
        IEnumerable<ActionDefinition> GetActionDefinitions();

        ActionDefinition GetActionDefinition(string actionId);

        bool ExecuteAction(string actionId, IReadOnlyCollection<object> parameters, out OperationStatus status);

        IEnumerable<OperationStatus> GetOperations();

        OperationStatus GetOperationStatus(Guid operationId);

        OperationStatus CancelOperation(Guid operationId);
    }

    /// <summary>A provider of actions on browse nodes and entities.</summary>
    public interface IBrowseOperateProvider
    {
        IEnumerable<ActionDefinition> GetActionDefinitions(ulong nodeId);

        ActionDefinition GetActionDefinition(ulong nodeId, string actionId);

        bool ExecuteAction(ulong nodeId, string actionId, IReadOnlyCollection<object> parameters, out OperationStatus status);

        /// <summary>
        /// Entities are addressed by type name plus id, with no browse node id.
        /// </summary>
        IEnumerable<ActionDefinition> GetActionDefinitions(string entityTypeName, string entityId);

        ActionDefinition GetActionDefinition(string entityTypeName, string entityId, string actionId);

        bool ExecuteAction(string entityTypeName, string entityId, string actionId, IReadOnlyCollection<object> parameters, out OperationStatus status);
    }
}
