using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JaldeMex.Asb.Core;
using JaldeMex.Asb.Operate.ProviderV1;
using JaldeMex.Common.IniFile;
using JaldeMex.ConfigBrowseProvider.Interfaces;
using JaldeMex.SCADASystem;
using JaldeMex.ValraRio.Asb.Browse.ProviderV1;
using JaldeMex.ValraRio.Asb.Web.CommonV1;

namespace JaldeMex.ConfigBrowseProvider
{
    /// <summary>A project folder under the installation's user directory.</summary>
    public class ProjectEntity : ITimestampedEntity
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public DateTimeOffset LastModified { get; set; }
    }

    /// <summary>
    /// Opens connections to the in-process configuration provider of the installation named by a Torleren.ini.
    /// </summary>
    public sealed class ConfigProviderFactory : IRepositoryConnectionFactory<IBrowseProvider>, IRepositoryConnectionFactory<IOperateProvider>, IDisposable
    {
        private readonly ConfigProvider provider;

        public ConfigProviderFactory(string iniPath)
        {
            this.provider = new ConfigProvider(IniFile.Load(iniPath));
        }

        IBrowseProvider IRepositoryConnectionFactory<IBrowseProvider>.OpenConnection() => this.provider;

        IOperateProvider IRepositoryConnectionFactory<IOperateProvider>.OpenConnection() => this.provider;

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Browses the projects (one node each under the "Projects" hierarchy) and runs the configuration actions:
    /// "ConfigBrowseProvider.Initialize" (the IDE window handle) and "Project.SetActive" (a project entity, stored as
    /// [CtEdit] LastDatabase).
    /// </summary>
    public sealed class ConfigProvider : IBrowseProvider, IOperateProvider
    {
        public const string InitializeAction = "ConfigBrowseProvider.Initialize";
        public const string SetActiveProjectAction = "Project.SetActive";
        public const string ProjectEntityType = "Project";

        private readonly IIniFile iniFile;
        private readonly ConcurrentDictionary<Guid, OperationStatus> operations = new ConcurrentDictionary<Guid, OperationStatus>();

        public ConfigProvider(IIniFile iniFile)
        {
            this.iniFile = iniFile;
        }

        public IntPtr OwnerWindow { get; private set; }

        public IEnumerable<Hierarchy> GetHierarchies()
        {
            yield return new Hierarchy { Name = "Projects", RootNode = this.GetNode(0, true, false) };
        }

        public Node GetNode(ulong nodeId, bool includeChildren, bool includeEntity)
        {
            var projects = this.ReadProjects();
            if (nodeId == 0)
            {
                return new Node
                {
                    Id = 0,
                    Name = "Projects",
                    Children = includeChildren ? projects.Select((p, i) => ToNode(p, (ulong)i + 1, includeEntity)).ToList() : new List<Node>(),
                };
            }

            return nodeId <= (ulong)projects.Count ? ToNode(projects[(int)nodeId - 1], nodeId, includeEntity) : null;
        }

        public object GetNodeDetail(ulong nodeId, bool includeChildren) => this.GetNode(nodeId, includeChildren, true)?.Entity;

        public IEnumerable<EntityDefinition> GetEntityDefinitions()
        {
            yield return new EntityDefinition { Name = ProjectEntityType, Description = "A project folder" };
        }

        public IEnumerable<object> GetEntities(string entityType, string filter)
        {
            return entityType == ProjectEntityType
                ? this.ReadProjects().Where(p => string.IsNullOrEmpty(filter) || p.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                : Enumerable.Empty<object>();
        }

        public object GetEntity(string entityType, string entityId)
        {
            return this.GetEntities(entityType, null).OfType<ProjectEntity>().FirstOrDefault(p => string.Equals(p.Name, entityId, StringComparison.OrdinalIgnoreCase));
        }

        public string CreateEntity(string entityType, object entity)
        {
            var project = entity as ProjectEntity;
            if (entityType != ProjectEntityType || project == null)
            {
                throw new NotSupportedException(entityType);
            }

            Directory.CreateDirectory(Path.Combine(this.UserDirectory, project.Name));
            return project.Name;
        }

        public bool DeleteEntity(string entityType, string entityId)
        {
            throw new NotSupportedException(entityType);
        }

        public IEnumerable<ActionDefinition> GetActionDefinitions()
        {
            yield return new ActionDefinition(InitializeAction, "Connects the provider to the IDE window", new[] { "windowHandle" });
            yield return new ActionDefinition(SetActiveProjectAction, "Makes a project the active one", new[] { "project" });
        }

        public ActionDefinition GetActionDefinition(string actionId) => this.GetActionDefinitions().FirstOrDefault(a => a.Id == actionId);

        public bool ExecuteAction(string actionId, IReadOnlyCollection<object> parameters, out OperationStatus status)
        {
            status = new OperationStatus { ActionId = actionId, Completed = true };
            var argument = parameters?.FirstOrDefault();
            switch (actionId)
            {
                case InitializeAction:
                    this.OwnerWindow = argument is IntPtr handle ? handle : IntPtr.Zero;
                    status.Success = true;
                    break;
                case SetActiveProjectAction:
                    var name = argument is JaldeMex.SCADASystem.IEntity entity ? entity.GetProjectName() : (argument as ProjectEntity)?.Name ?? argument as string;
                    status.Success = !string.IsNullOrEmpty(name);
                    if (status.Success)
                    {
                        this.iniFile.SetString("CtEdit", "LastDatabase", name);
                        status.Result = name;
                    }
                    else
                    {
                        status.Message = "No project given.";
                    }

                    break;
                default:
                    status.Message = "Unknown action " + actionId;
                    break;
            }

            this.operations[status.Id] = status;
            return status.Success;
        }

        public IEnumerable<OperationStatus> GetOperations() => this.operations.Values.ToList();

        public OperationStatus GetOperationStatus(Guid operationId) => this.operations.TryGetValue(operationId, out var status) ? status : null;

        /// <summary>Actions complete before ExecuteAction returns, so there is nothing left to cancel.</summary>
        public OperationStatus CancelOperation(Guid operationId) => new OperationStatus { Id = operationId, Success = false, Message = "The operation has completed." };

        private string UserDirectory => this.iniFile.GetString("CtEdit", "User", string.Empty);

        private List<ProjectEntity> ReadProjects()
        {
            var root = this.UserDirectory;
            if (!Directory.Exists(root))
            {
                return new List<ProjectEntity>();
            }

            return Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                .Select(d => new ProjectEntity { Name = Path.GetFileName(d), Path = d, LastModified = Directory.GetLastWriteTimeUtc(d) })
                .ToList();
        }

        private static Node ToNode(ProjectEntity project, ulong id, bool includeEntity)
        {
            return new Node { Id = id, Name = project.Name, EntityType = ProjectEntityType, Entity = includeEntity ? project : null };
        }
    }
}
