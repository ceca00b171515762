// Stand-in answers: the actions whose work belongs to a program that is not in this repository (MissingPrograms in
// ConfigProvider: the Torleren graphics builder, the Cicode editor, the project compiler and runtime, find-and-replace,
// the project editor, the configurator, the project wizards, the backup/restore/copy/pack/properties dialogs, the tag
// import/export/refresh wizards, the device and profile tools, the migration tools, the options dialog, the about box,
// the licence key update) answer a failed status whose message names the missing program, so their callers go on.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using JaldeMex.Asb.Core;
using JaldeMex.Asb.Operate.ProviderV1;
using JaldeMex.Common.FileWatcher;
using JaldeMex.Common.IniFile;
using JaldeMex.Common.Language;
using JaldeMex.ConfigBrowseProvider.Actions;
using JaldeMex.ConfigBrowseProvider.Entities;
using JaldeMex.ConfigBrowseProvider.Interfaces;
using JaldeMex.FrmModel.Reader;
using JaldeMex.Graphics.Common;
using JaldeMex.SCADASystem;
using JaldeMex.ValraRio.Asb.Browse.ProviderV1;
using JaldeMex.ValraRio.Asb.Web.CommonV1;
using Newtonsoft.Json;
using SocialExplorer.IO.FastDBF;

namespace JaldeMex.ConfigBrowseProvider
{
    /// <summary>A project folder under the installation's user directory.</summary>
    public class ProjectEntity : ITimestampedEntity
    {
        /// <summary>
        /// The folder's own name, from Path.GetFileName. GetEntity matches entity ids against it
        /// without regard to case.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The folder's full path, as Directory.GetDirectories returned it.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// The folder's last write time in UTC, turned into a DateTimeOffset with a zero offset.
        /// </summary>
        public DateTimeOffset LastModified { get; set; }
    }

    /// <summary>
    /// Opens connections to the in-process configuration provider of the installation named by a Torleren.ini.
    /// </summary>
    public sealed class ConfigProviderFactory : IRepositoryConnectionFactory<IBrowseProvider>, IRepositoryConnectionFactory<IOperateProvider>, IDisposable
    {
        /// <summary>
        /// Both OpenConnection methods return this one instance. Browse and operate callers
        /// therefore share its operations, topology ids and OwnerWindow.
        /// </summary>
        private readonly ConfigProvider provider;

        /// <summary>
        /// The ini is loaded here, so a bad path fails at construction. The system tables are read
        /// later, on first use.
        /// </summary>
        public ConfigProviderFactory(string iniPath)
        {
            this.provider = new ConfigProvider(IniFile.Load(iniPath));
        }

        /// <summary>
        /// This is an explicit interface implementation, so callers reach it only through an
        /// IRepositoryConnectionFactory&lt;IBrowseProvider&gt; reference.
        /// </summary>
        IBrowseProvider IRepositoryConnectionFactory<IBrowseProvider>.OpenConnection() => this.provider;

        /// <summary>
        /// The operate connection is the same object as the browse connection.
        /// </summary>
        IOperateProvider IRepositoryConnectionFactory<IOperateProvider>.OpenConnection() => this.provider;

        /// <summary>
        /// Nothing is released here, and the shared provider is not disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Browses the projects (one node each under the "Projects" hierarchy) and the topology of each project's tables
    /// (the "TopologyOnePassProjectBased" hierarchy: a project's computers and clusters, a computer's network
    /// addresses, a cluster's or an address's servers, an I/O server's devices), and runs the configuration actions
    /// the IDE sends, on the installation's projects (through the project database), graphics and programs.
    /// </summary>
    public sealed class ConfigProvider : IBrowseProvider, IOperateProvider
    {
        /// <summary>
        /// The first action the IDE sends. Its single parameter carries the window handle.
        /// </summary>
        public const string InitializeAction = "ConfigBrowseProvider.Initialize";
        /// <summary>
        /// This action stores the project's name as [CtEdit] LastDatabase in the ini.
        /// </summary>
        public const string SetActiveProjectAction = "Project.SetActive";
        /// <summary>
        /// Serves as the EntityType of project nodes in both hierarchies and as the name of the one
        /// entity definition.
        /// </summary>
        public const string ProjectEntityType = "Project";
        /// <summary>
        /// Serves both as the hierarchy's name and as its root node's name.
        /// </summary>
        public const string TopologyHierarchy = "TopologyOnePassProjectBased";

        /// <summary>The topology nodes' ids count up from here, above the ids of the project folders.</summary>
        private const ulong TopologyRootId = 1UL << 32;

        /// <summary>
        /// Rows of the SCANNER table become servers of this type. Only nodes of this type list I/O
        /// devices as children.
        /// </summary>
        private const string IOServerEntityType = "Vjc.Config.IOServerEntity";

        /// <summary>The programs of this build that ids start from the installation's Bin folder, with their ini switch.</summary>
        private static readonly Dictionary<string, string[]> Programs = new Dictionary<string, string[]>
        {
            { "Config.RuntimeManager", new[] { "RuntimeManager.exe", "-I" } },
            { "Config.EquipmentEditor", new[] { "JaldeMex.Scada.EquipmentEditor.Shell.exe", "-i" } },
        };

        /// <summary>The ids that open a folder named in the ini ([CtEdit]).</summary>
        private static readonly Dictionary<string, string> Folders = new Dictionary<string, string>
        {
            { "Config.OpenDataFolder", "Data" },
            { "Config.OpenLogsFolder", "Logs" },
            { "Config.OpenConfigFolder", "Config" },
        };

        /// <summary>Stand-in answers: the ids whose work belongs to a program that is not in this repository, and that program.</summary>
        private static readonly Dictionary<string, string> MissingPrograms = new Dictionary<string, string>
        {
            { "Config.GraphicsBuilder", "The Torleren graphics builder" },
            { "Config.GoToGraphic", "The Torleren graphics builder" },
            { "Config.ExecuteGraphicsCommand", "The Torleren graphics builder" },
            { "Config.NotifyGraphicChanged", "The Torleren graphics builder" },
            { "Config.CicodeEditor", "The Cicode editor" },
            { "Config.GoToCicode", "The Cicode editor" },
            { "Config.Compile", "The project compiler" },
            { "Config.Run", "The project compiler and runtime" },
            { "Config.FindAndReplace", "The find-and-replace tool" },
            { "Config.FindAndReplaceViewChanged", "The find-and-replace tool" },
            { "Config.ClearEditorCache", "The project editor" },
            { "Project.AddNewProject", "The new project wizard" },
            { "Project.AddProjectLink", "The project link dialog" },
            { "PowerSCADA.QuickStartWizard", "The quick start wizard" },
            { "Project.ComputerSetupWizard", "The computer setup wizard" },
            { "Project.ComputerSetupEditor", "The computer setup editor" },
            { "Config.ComputerSetupEditor", "The computer setup editor" },
            { "Config.ProfileWizard", "The profile wizard" },
            { "Config.Configurator", "The configurator" },
            { "Project.BackupProject", "The project backup dialog" },
            { "Project.RestoreProject", "The project restore dialog" },
            { "Project.CopyProject", "The project copy dialog" },
            { "Project.Pack", "The project pack dialog" },
            { "Project.PackWithIncludes", "The project pack dialog" },
            { "Project.ShowProjectProperties", "The project properties dialog" },
            { "Config.ImportTags", "The tag import wizard" },
            { "Config.ExportTags", "The tag export wizard" },
            { "Config.RefreshTags", "The tag refresh wizard" },
            { "Config.RefreshAllTags", "The tag refresh wizard" },
            { "Config.NewDevice", "The I/O device wizard" },
            { "Config.BrowseDataSources", "The data source browser" },
            { "Config.OnSetDatabaseType", "The I/O device database tool" },
            { "Config.DriverReferenceHelp", "The driver reference help" },
            { "Config.EquipGen", "The equipment generator" },
            { "PowerSCADA.DeviceProfileEditor", "The device profile editor" },
            { "PowerSCADA.DeviceManager", "The device manager" },
            { "PowerSCADA.OneLineConfigUtility", "The one-line configuration utility" },
            { "PowerSCADA.ConfifgurationUtility", "The configuration utility" },
            { "PowerSCADA.TemplateEditor", "The template editor" },
            { "PowerSCADA.MigrationTool", "The migration tool" },
            { "Project.MigrationTool", "The migration tool" },
            { "Config.Options", "The options dialog" },
            { "Config.ShowAboutDialog", "The about box" },
            { "License.LaunchSentinelKeyUpdate", "The licence key update tool" },
        };

        /// <summary>The server tables of the topology, with the entity type and class each server is served as.</summary>
        private static readonly Dictionary<string, Tuple<string, Type>> ServerTables = new Dictionary<string, Tuple<string, Type>>
        {
            { "SCANNER", Tuple.Create(IOServerEntityType, typeof(ServerEntity)) },
            { "ALMSRV", Tuple.Create(AlarmServerEntity.EntityTypeName, typeof(AlarmServerEntity)) },
            { "TRNSRV", Tuple.Create("Vjc.Config.TrendServerEntity", typeof(ServerEntity)) },
            { "REPSRV", Tuple.Create("Vjc.Config.ReportServerEntity", typeof(ServerEntity)) },
            { "OPCSRV", Tuple.Create(OpcServerEntity.EntityTypeName, typeof(OpcServerEntity)) },
        };

        /// <summary>The table columns of the entity properties whose column is named otherwise.</summary>
        private static readonly Dictionary<string, string> Columns = new Dictionary<string, string>
        {
            { "ServerPort", "PORT" },
            { "NetworkAddress", "NETADDR" },
            { "ServerMode", "MODE" },
            { "ExtendedMemory", "EXTMEM" },
            { "Address", "ADDR" },
        };

        /// <summary>
        /// Every folder and program path is read from the ini on each use, so a changed value
        /// applies from the next call.
        /// </summary>
        private readonly IIniFile iniFile;
        /// <summary>
        /// Holds every status ExecuteAction produced, keyed by its Id, whether it succeeded or
        /// failed. Entries are never removed.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, OperationStatus> operations = new ConcurrentDictionary<Guid, OperationStatus>();
        /// <summary>
        /// The system locale's code page, used to read the .frm file and every DBF table.
        /// </summary>
        private readonly System.Text.Encoding encoding = new EncodingHelper().GetEncodingForSystemLocale(default(CodePageType));
        /// <summary>
        /// Built by CreateSystem on first use. Lazy&lt;T&gt; in its default thread-safe mode caches
        /// an exception thrown by the factory, so later uses rethrow it.
        /// </summary>
        private readonly Lazy<ISystem> system;
        /// <summary>
        /// Its factory reads system.Value, so the first graphics action also builds the system.
        /// </summary>
        private readonly Lazy<IGalaxyRepositoryFactory> graphics;
        /// <summary>
        /// Maps "project\nentity type\nname" to a topology id, so the same row gets the same id on
        /// every expansion.
        /// </summary>
        private readonly ConcurrentDictionary<string, ulong> topologyIds = new ConcurrentDictionary<string, ulong>();
        /// <summary>
        /// Maps each topology id to its project and to the node last built for it. GetTopologyNode
        /// can expand only ids found here.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, Tuple<string, Node>> topologyNodes = new ConcurrentDictionary<ulong, Tuple<string, Node>>();
        /// <summary>
        /// Incremented atomically. The first topology child gets TopologyRootId + 1, and ids are
        /// never reused.
        /// </summary>
        private long lastTopologyId;

        /// <summary>
        /// Nothing is read from disk here. The system and the graphics factory are created on first
        /// use.
        /// </summary>
        public ConfigProvider(IIniFile iniFile)
        {
            this.iniFile = iniFile;
            this.system = new Lazy<ISystem>(this.CreateSystem);
            this.graphics = new Lazy<IGalaxyRepositoryFactory>(() => new GalaxyRepositoryFactory(this.system.Value));
        }

        /// <summary>
        /// Set by the Initialize action. It is IntPtr.Zero until then, or when the argument is not
        /// an IntPtr.
        /// </summary>
        public IntPtr OwnerWindow { get; private set; }

        /// <summary>
        /// Both roots are built on each call. The topology root comes without children;
        /// GetNode(TopologyRootId) lists them.
        /// </summary>
        public IEnumerable<Hierarchy> GetHierarchies()
        {
            // The projects root carries its project nodes as children, without their entities.
            yield return new Hierarchy { Name = "Projects", RootNode = this.GetNode(0, true, false) };
            // Only the root's id and name are set here.
            yield return new Hierarchy { Name = TopologyHierarchy, RootNode = new Node { Id = TopologyRootId, Name = TopologyHierarchy } };
        }

        /// <summary>
        /// Ids are split into ranges: 0 is the projects root, 1 to n are project folders by sorted
        /// position, and ids from 2^32 up are topology nodes.
        /// </summary>
        public Node GetNode(ulong nodeId, bool includeChildren, bool includeEntity)
        {
            // A topology id never reaches ReadProjects, so the two hierarchies' id ranges do not
            // mix.
            if (nodeId >= TopologyRootId)
            {
                return this.GetTopologyNode(nodeId);
            }

            // The folders are re-read on every call, and an id is just a position in that list.
            // Adding a folder that sorts earlier shifts the ids of the ones after it.
            var projects = this.ReadProjects();
            if (nodeId == 0)
            {
                // The root's id is 0. When includeChildren is false it gets an empty list rather
                // than null.
                return new Node
                {
                    Id = 0,
                    Name = "Projects",
                    Children = includeChildren ? projects.Select((p, i) => ToNode(p, (ulong)i + 1, includeEntity)).ToList() : new List<Node>(),
                };
            }

            // With three folders, id 3 gives projects[2] and id 4 gives null. A project node gets
            // no children, whatever includeChildren says.
            return nodeId <= (ulong)projects.Count ? ToNode(projects[(int)nodeId - 1], nodeId, includeEntity) : null;
        }

        /// <summary>
        /// Root nodes carry no entity, so they give null here. A topology node gives the entity
        /// TopologyChild filled from its row.
        /// </summary>
        public object GetNodeDetail(ulong nodeId, bool includeChildren) => this.GetNode(nodeId, includeChildren, true)?.Entity;

        /// <summary>
        /// Only project entities are defined, matching what GetEntities can return.
        /// </summary>
        public IEnumerable<EntityDefinition> GetEntityDefinitions()
        {
            yield return new EntityDefinition { Name = ProjectEntityType, Description = "A project folder" };
        }

        /// <summary>
        /// A null or empty filter returns every folder; otherwise a name must contain the filter,
        /// ignoring case. Any other entity type returns nothing.
        /// </summary>
        public IEnumerable<object> GetEntities(string entityType, string filter)
        {
            return entityType == ProjectEntityType
                ? this.ReadProjects().Where(p => string.IsNullOrEmpty(filter) || p.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                : Enumerable.Empty<object>();
        }

        /// <summary>
        /// Compares the whole name, ignoring case. It returns null for another entity type or when
        /// no folder has that name.
        /// </summary>
        public object GetEntity(string entityType, string entityId)
        {
            return this.GetEntities(entityType, null).OfType<ProjectEntity>().FirstOrDefault(p => string.Equals(p.Name, entityId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only a folder is created. Directory.CreateDirectory does nothing for an existing folder,
        /// so a duplicate name just returns the name again.
        /// </summary>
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

        /// <summary>
        /// Deleting is never supported here; project removal goes through the Project.RemoveProject
        /// action.
        /// </summary>
        public bool DeleteEntity(string entityType, string entityId)
        {
            throw new NotSupportedException(entityType);
        }

        /// <summary>
        /// Only these two actions are listed, although ExecuteAction handles many more ids.
        /// </summary>
        public IEnumerable<ActionDefinition> GetActionDefinitions()
        {
            yield return new ActionDefinition(InitializeAction, "Connects the provider to the IDE window", new[] { "windowHandle" });
            yield return new ActionDefinition(SetActiveProjectAction, "Makes a project the active one", new[] { "project" });
        }

        /// <summary>
        /// Gives null for every id not listed above, including ones ExecuteAction handles.
        /// </summary>
        public ActionDefinition GetActionDefinition(string actionId) => this.GetActionDefinitions().FirstOrDefault(a => a.Id == actionId);

        /// <summary>
        /// Every action runs to its end before this returns, so Completed is always true. The
        /// return value is the status's Success.
        /// </summary>
        public bool ExecuteAction(string actionId, IReadOnlyCollection<object> parameters, out OperationStatus status)
        {
            // Success keeps its default of false unless a branch sets it, as the unknown and
            // unhandled ids rely on.
            status = new OperationStatus { ActionId = actionId, Completed = true };
            // A null parameter collection gives a null argument. Most branches then report a
            // missing name or path.
            var argument = parameters?.FirstOrDefault();
            switch (actionId)
            {
                case InitializeAction:
                    // Any value that is not a boxed IntPtr, such as a long, sets IntPtr.Zero but
                    // still succeeds.
                    this.OwnerWindow = argument is IntPtr handle ? handle : IntPtr.Zero;
                    status.Success = true;
                    break;
                case SetActiveProjectAction:
                    // Accepts a system entity, a ProjectEntity or a plain string. Anything else
                    // gives null and fails.
                    var name = ProjectName(argument);
                    status.Success = !string.IsNullOrEmpty(name);
                    if (status.Success)
                    {
                        // Only the ini value changes. No folder or table is touched.
                        this.iniFile.SetString("CtEdit", "LastDatabase", name);
                        status.Result = name;
                    }
                    else
                    {
                        status.Message = "No project given.";
                    }

                    break;
                case "Project.RemoveProject":
                    // With errorAsResult false, a failure's Result is the error's text.
                    Report(status, this.system.Value.RemoveProject(ProjectName(argument)), false);
                    break;
                case "Project.RemoveProjectLink":
                    // Only the MASTER.DBF record is marked deleted; the project's files stay.
                    Report(status, this.RemoveProjectLink(ProjectName(argument)), false);
                    break;
                case "Project.UnlinkProjectTree":
                    // The same reporting applies as for RemoveProject.
                    Report(status, this.system.Value.UnlinkProjectTree(ProjectName(argument)), false);
                    break;
                case "Project.LinkProjectTree":
                    // Here the argument is passed as a plain string, not through ProjectName. On
                    // failure the IError object itself becomes the Result.
                    Report(status, this.system.Value.LinkProjectTree(argument as string), true);
                    break;
                case "Project.AsbDeploymentPreparation":
                    // Expects the project, description and version in that order. With fewer than
                    // three parameters, ElementAt throws before the status is stored.
                    status.Result = this.PreparePackage(argument as string, parameters.ElementAt(1) as string, parameters.ElementAt(2) as string);
                    status.Success = true;
                    break;
                case "Config.DeleteGraphic":
                    // The first parameter is the graphic's qualified name and the second is the
                    // project.
                    this.DeleteGraphic(status, argument as string, parameters.ElementAt(1) as string);
                    break;
                case "Config.FindAndReplaceStatus":
                    // No find-and-replace runs here: Config.FindAndReplace is a stand-in answer.
                    status.Result = false;
                    // Answering with a false result still counts as a successful query.
                    status.Success = true;
                    break;
                case "Config.EditReport":
                    // The argument is a file path opened in the shell's associated program.
                    Open(status, argument as string);
                    break;
                default:
                    // Lookups run in order: programs to start, then folders to open, then the
                    // table of ids that only answer with a message.
                    if (Programs.TryGetValue(actionId, out var program))
                    {
                        // program[0] is the executable's file name and program[1] its ini switch.
                        this.Start(status, program[0], program[1]);
                    }
                    else if (Folders.TryGetValue(actionId, out var folder))
                    {
                        // A missing ini key gives an empty path, which Open reports as a
                        // nonexistent file or folder.
                        Open(status, this.iniFile.GetString("CtEdit", folder, string.Empty));
                    }
                    else
                    {
                        // Success stays false. For example, Config.Compile gets a message naming
                        // the project compiler, and an unlisted id gets "Unknown action" with the
                        // id.
                        status.Message = MissingPrograms.TryGetValue(actionId, out var missing) ? missing + " is not part of this build." : "Unknown action " + actionId;
                    }

                    break;
            }

            // Failed statuses are stored as well, so GetOperations also shows rejected requests.
            this.operations[status.Id] = status;
            // This is the same value the caller can read from status.Success.
            return status.Success;
        }

        /// <summary>
        /// Returns a copied list, so actions running meanwhile do not disturb the caller's
        /// enumeration.
        /// </summary>
        public IEnumerable<OperationStatus> GetOperations() => this.operations.Values.ToList();

        /// <summary>
        /// Returns null for an id no ExecuteAction call produced.
        /// </summary>
        public OperationStatus GetOperationStatus(Guid operationId) => this.operations.TryGetValue(operationId, out var status) ? status : null;

        /// <summary>Actions complete before ExecuteAction returns, so there is nothing left to cancel.</summary>
        public OperationStatus CancelOperation(Guid operationId) => new OperationStatus { Id = operationId, Success = false, Message = "The operation has completed." };

        /// <summary>
        /// An empty string when the key is absent. ReadProjects then finds no such directory and
        /// returns no projects.
        /// </summary>
        private string UserDirectory => this.iniFile.GetString("CtEdit", "User", string.Empty);

        /// <summary>
        /// Treats every direct subfolder of the user directory as a project. Files are ignored.
        /// </summary>
        private List<ProjectEntity> ReadProjects()
        {
            var root = this.UserDirectory;
            if (!Directory.Exists(root))
            {
                return new List<ProjectEntity>();
            }

            // The order ignores case, so "alpha", "Beta", "gamma" get ids 1, 2, 3 regardless of
            // casing.
            return Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                .Select(d => new ProjectEntity { Name = Path.GetFileName(d), Path = d, LastModified = Directory.GetLastWriteTimeUtc(d) })
                .ToList();
        }

        /// <summary>
        /// Leaves Children unset; project nodes of this hierarchy have none.
        /// </summary>
        private static Node ToNode(ProjectEntity project, ulong id, bool includeEntity)
        {
            return new Node { Id = id, Name = project.Name, EntityType = ProjectEntityType, Entity = includeEntity ? project : null };
        }

        /// <summary>
        /// Tries a system entity first, then a ProjectEntity, then a string. Any other argument
        /// gives null.
        /// </summary>
        private static string ProjectName(object argument) => argument is JaldeMex.SCADASystem.IEntity entity ? entity.GetProjectName() : (argument as ProjectEntity)?.Name ?? argument as string;

        /// <summary>Success unless the error has one; a failure gives its text as the message and, as the result, the text or the error itself.</summary>
        private static void Report(OperationStatus status, IError error, bool errorAsResult)
        {
            // A null error counts as success, as RemoveProjectLink returns on a found record.
            status.Success = error == null || !error.HasError();
            if (!status.Success)
            {
                // Only reached with a non-null error, since a null one made Success true.
                status.Message = error.ToString();
                // The cast to object lets the conditional pick between the error and its text.
                status.Result = errorAsResult ? (object)error : status.Message;
            }
        }

        /// <summary>Opens the file or folder in the program the shell associates with it (off Windows through xdg-open).</summary>
        private static void Open(OperationStatus status, string path)
        {
            // Success is first set from whether the path exists. A null path passes neither check,
            // so it goes to the failure message.
            status.Success = File.Exists(path) || Directory.Exists(path);
            try
            {
                if (status.Success)
                {
                    // Windows uses the shell association. Other platforms use xdg-open with the
                    // path in quotes, so spaces survive.
                    var windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
                    // With UseShellExecute, Process.Start can return null when no new process
                    // starts, so the handle is disposed only if present.
                    Process.Start(windows ? new ProcessStartInfo(path) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", "\"" + path + "\"") { UseShellExecute = false })?.Dispose();
                }
                else
                {
                    status.Message = "There is no file or folder '" + path + "'.";
                }
            }
            catch (Win32Exception e)
            {
                status.Success = false;
                status.Message = e.Message;
            }
        }

        /// <summary>Starts the program of the installation's Bin folder on the ini (under Mono through mono); its process id is the result.</summary>
        private void Start(OperationStatus status, string program, string iniSwitch)
        {
            // An empty Bin value makes the path just the program's file name, relative to the
            // current directory.
            var bin = this.iniFile.GetString("CtEdit", "Bin", string.Empty);
            var path = Path.Combine(bin, program);
            // A missing executable fails without starting anything.
            status.Success = File.Exists(path);
            if (!status.Success)
            {
                status.Message = program + " is not in " + bin;
                return;
            }

            // Mono is detected by the presence of the Mono.Runtime type. The executable then runs
            // as an argument to mono.
            var mono = Type.GetType("Mono.Runtime") != null;
            // The switch and the quoted path are joined without a space. "-I" and C:\A\b.ini give
            // -I"C:\A\b.ini".
            var arguments = iniSwitch + "\"" + this.iniFile.Path + "\"";
            // The working directory is Bin, so the program finds files next to it.
            using (var process = Process.Start(new ProcessStartInfo(mono ? "mono" : path, mono ? "\"" + path + "\" " + arguments : arguments) { UseShellExecute = false, WorkingDirectory = bin }))
            {
                // Disposing releases only the handle; the started program keeps running.
                status.Result = process.Id;
            }
        }

        /// <summary>
        /// Builds the system from the .frm file and the extension XML and schema in the Bin folder,
        /// over the user directory and the ini's Config folder.
        /// </summary>
        private ISystem CreateSystem()
        {
            var bin = this.iniFile.GetString("CtEdit", "Bin", string.Empty);
            // The reader is disposed at the end of this block.
            using (var frmReader = new FrmReader(Path.Combine(bin, "torleren.frm"), this.encoding))
            {
                var document = SecureXmlExtensions.LoadXDocument(Path.Combine(bin, "TorlerenFrmExtensions.xml"), System.Xml.Linq.LoadOptions.None);
                // ToList enumerates the definitions while the reader is still open, before the
                // using block disposes it.
                var definitions = new TorlerenRepositoryDefinitionFactory(frmReader, document, Path.Combine(bin, "TorlerenFrmExtensions.xsd")).CreateEntityDefinitions().ToList();
                // The file watcher factory lets the system notice table changes on disk.
                return SystemFactory.CreateSystem(this.UserDirectory, definitions, bin, this.iniFile.GetString("CtEdit", "Config", string.Empty), this.encoding, new FileWatcherFactory(new FolderWatcherStore()));
            }
        }

        /// <summary>Marks the project's record in MASTER.DBF deleted, keeping its files; the project database's watch on MASTER.DBF takes it off the list.</summary>
        private IError RemoveProjectLink(string project)
        {
            // The file name is matched ignoring case, so this works on case-sensitive file
            // systems. First throws when there is no MASTER.DBF.
            var master = Directory.EnumerateFiles(this.UserDirectory).First(f => string.Equals(Path.GetFileName(f), "MASTER.DBF", StringComparison.OrdinalIgnoreCase));
            using (var dbf = new DbfFile(this.encoding))
            {
                dbf.Open(master, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                // Reads records in order. Only the first live record whose trimmed first column
                // equals the name, ignoring case, is marked deleted.
                for (var record = dbf.ReadNext(); record != null; record = dbf.ReadNext())
                {
                    if (!record.IsDeleted && string.Equals(record[0].Trim(), project, StringComparison.OrdinalIgnoreCase))
                    {
                        record.IsDeleted = true;
                        dbf.Update(record);
                        // Returning null tells Report the removal succeeded.
                        return null;
                    }
                }
            }

            // Reached when every record was read without a live match.
            return new TorlerenError(ErrorCode.ProjectNotFound) { ProjectName = project };
        }

        /// <summary>
        /// Deletes "Page:&lt;name&gt;" or "&lt;Type&gt;:&lt;library&gt;.&lt;name&gt;" from the project's graphics, the store the graphics
        /// browsers list.
        /// </summary>
        private void DeleteGraphic(OperationStatus status, string graphic, string project)
        {
            // Keeps the text after the first colon. With no colon, IndexOf gives -1, so the whole
            // string is kept.
            var name = graphic.Substring(graphic.IndexOf(':') + 1);
            // "Page:Main" gives "Main". "Symbol:lib.Pump" gives "lib.Pump", then "Pump" after the
            // last dot.
            name = graphic.StartsWith("Page:", StringComparison.Ordinal) ? name : name.Substring(name.LastIndexOf('.') + 1);
            // A project without a graphics repository gives null, and the action fails with the
            // message below.
            var repository = this.graphics.Value.GetRepository(project);
            var details = repository?.GetObjectInfo(name);
            status.Success = details != null;
            if (status.Success)
            {
                // Wait blocks until the deletion ends. A failure surfaces as an
                // AggregateException.
                repository.DeleteGraphics(new[] { details.Id }).Wait();
            }
            else
            {
                status.Message = "Project " + project + " has no graphic " + graphic;
            }
        }

        /// <summary>
        /// Packs the project and the projects it includes for the deployment server: a zip file in the temp folder with
        /// each project's files under its name and package.json, which holds the project's name, the version, the package type and the
        /// description (a ProjectCollection as JSON: the text and the projects). The result is the package's path.
        /// </summary>
        private string PreparePackage(string project, string description, string version)
        {
            // Only projects whose names appear in this included list are packed, matched ignoring
            // case.
            var included = this.system.Value.GetIncludedProjects(project);
            var projects = this.system.Value.GetProjects().Where(p => included.Contains(p.GetProjectName(), StringComparer.OrdinalIgnoreCase)).ToList();
            // Project "Plant" with version "1.2" gives Plant_1.2.aaspkg in the temp folder.
            var path = Path.Combine(Path.GetTempPath(), project + "_" + version + ".aaspkg");
            // ZipArchiveMode.Create opens the file with FileMode.CreateNew, so an earlier package
            // of the same name must be gone first. File.Delete does nothing if it is absent.
            File.Delete(path);
            using (var package = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var entity in projects)
                {
                    // The trailing separator is trimmed so the Substring below skips exactly one
                    // separator.
                    var folder = ((string)entity["Path"].Value).TrimEnd('\\', '/');
                    foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                    {
                        package.CreateEntryFromFile(file, entity.GetProjectName() + "/" + file.Substring(folder.Length + 1).Replace('\\', '/'));
                    }
                }

                // Built before package.json is written, and serialized into its Description.
                var collection = new ProjectCollection
                {
                    Description = description,
                    Projects = new ObservableCollection<ProjectSummaryDetailsModel>(projects.Select(p => new ProjectSummaryDetailsModel
                    {
                        Name = p.GetProjectName(),
                        Version = p["MajorRevision"].Value + "." + p["MinorRevision"].Value,
                        Description = p["Description"].Value as string,
                    })),
                };
                // The entry is written at the zip's root, next to the project folders.
                using (var writer = new StreamWriter(package.CreateEntry("package.json").Open()))
                {
                    // The collection is serialized once on its own and again inside the outer
                    // object, so Description holds JSON as a string.
                    writer.Write(JsonConvert.SerializeObject(new { Name = project, Version = version, PackageType = "Project", Description = JsonConvert.SerializeObject(collection) }));
                }
            }

            // The zip is complete here, because disposing the archive wrote its directory.
            return path;
        }

        /// <summary>
        /// A node of the topology with its children: the root's are the projects; a project's its computers and clusters
        /// (and a cluster without a name for the servers of none); a computer's its network addresses; a cluster's the
        /// servers of that cluster, an address's the servers on it; an I/O server's its I/O devices. Read from the
        /// tables of the project and the projects it includes.
        /// </summary>
        private Node GetTopologyNode(ulong nodeId)
        {
            // The root's children come from the system's projects, not from ReadProjects. Each
            // TopologyChild call registers a project node so it can be expanded later.
            if (nodeId == TopologyRootId)
            {
                return new Node { Id = nodeId, Name = TopologyHierarchy, Children = this.system.Value.GetProjects().Select(p => this.TopologyChild(p.GetProjectName(), ProjectEntityType, p.GetProjectName(), null)).ToList() };
            }

            // An id is known only after its parent was expanded in this provider instance. Any
            // other id gives null.
            if (!this.topologyNodes.TryGetValue(nodeId, out var known))
            {
                return null;
            }

            var project = known.Item1;
            var node = known.Item2;
            var children = new List<Node>();
            // Project, cluster and address nodes need the server rows. Computer and I/O server
            // nodes skip reading them, and other entity types get no children.
            var servers = node.EntityType == ComputerEntity.EntityTypeName || node.EntityType == IOServerEntityType ? null : this.ReadTables(project, ServerTables.Keys.ToArray()).ToList();
            switch (node.EntityType)
            {
                case ProjectEntityType:
                    // Computers come from the COMPUTER tables of the project and every project it
                    // includes.
                    children.AddRange(this.ReadTables(project, "COMPUTER").Select(r => this.TopologyChild(project, ComputerEntity.EntityTypeName, r.Item2, typeof(ComputerEntity))));
                    var clusters = this.ReadTables(project, "CLUSTER").Select(r => r.Item2).ToList();
                    // Servers with an empty CLUSTER column get an unnamed cluster. Its empty row
                    // gives the name "", which matches them when it is expanded.
                    if (servers.Any(s => Is(s.Item2, "CLUSTER", string.Empty)))
                    {
                        clusters.Add(new Dictionary<string, string>());
                    }

                    // Rows with the same cluster name collapse onto one id through the key
                    // TopologyChild builds.
                    children.AddRange(clusters.Select(r => this.TopologyChild(project, ClusterEntity.EntityTypeName, r, typeof(ClusterEntity))));
                    break;
                case ComputerEntity.EntityTypeName:
                    // Only addresses whose COMPUTER column names this computer, ignoring case.
                    children.AddRange(this.ReadTables(project, "NETADDR").Where(r => Is(r.Item2, "COMPUTER", node.Name)).Select(r => this.TopologyChild(project, NetworkAddressEntity.EntityTypeName, r.Item2, typeof(NetworkAddressEntity))));
                    break;
                case ClusterEntity.EntityTypeName:
                    // The table each server row came from picks its entity type and class.
                    children.AddRange(servers.Where(s => Is(s.Item2, "CLUSTER", node.Name)).Select(s => this.TopologyChild(project, ServerTables[s.Item1].Item1, s.Item2, ServerTables[s.Item1].Item2)));
                    break;
                case NetworkAddressEntity.EntityTypeName:
                    // The server's NETADDR column may list several addresses. "NA1, NA2" matches
                    // an address node named "na2".
                    children.AddRange(servers.Where(s => Value(s.Item2, "NETADDR").Split(',').Any(a => string.Equals(a.Trim(), node.Name, StringComparison.OrdinalIgnoreCase)))
                        .Select(s => this.TopologyChild(project, ServerTables[s.Item1].Item1, s.Item2, ServerTables[s.Item1].Item2)));
                    break;
                case IOServerEntityType:
                    // Only devices whose SERVER column names this I/O server, ignoring case.
                    children.AddRange(this.ReadTables(project, "UNITS").Where(r => Is(r.Item2, "SERVER", node.Name)).Select(r => this.TopologyChild(project, IODeviceEntity.EntityTypeName, r.Item2, typeof(IODeviceEntity))));
                    break;
            }

            // The entity of the stored node is reused, and the freshly read children are attached.
            return new Node { Id = nodeId, Name = node.Name, EntityType = node.EntityType, Entity = node.Entity, Children = children };
        }

        /// <summary>The node of a table row, its entity's properties filled from the row's columns.</summary>
        private Node TopologyChild(string project, string entityType, IDictionary<string, string> row, Type entityClass)
        {
            // The class needs a public parameterless constructor, as ServerTables' classes and the
            // other entity classes here have.
            var entity = Activator.CreateInstance(entityClass);
            // Only writable string properties are filled; properties of other types keep their
            // defaults.
            foreach (var property in entityClass.GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite))
            {
                // The property's own name is tried first, then its alias in Columns, both ignoring
                // case. ServerPort reads PORT; a property with neither column gets "".
                property.SetValue(entity, row.TryGetValue(property.Name, out var value) || (Columns.TryGetValue(property.Name, out var column) && row.TryGetValue(column, out value)) ? value : string.Empty);
            }

            // A row without a NAME column gives a node named "".
            return this.TopologyChild(project, entityType, Value(row, "NAME"), entity);
        }

        /// <summary>The node of that project, entity type and name, under the id it keeps.</summary>
        private Node TopologyChild(string project, string entityType, string name, object entity)
        {
            // Entities of the same project, type and name share one id, so matching rows in
            // included projects give one node. Only a new key increments lastTopologyId.
            var id = this.topologyIds.GetOrAdd(project + "\n" + entityType + "\n" + name, key => TopologyRootId + (ulong)Interlocked.Increment(ref this.lastTopologyId));
            // The stored node is overwritten, so the entity of the latest read wins.
            this.topologyNodes[id] = Tuple.Create(project, new Node { Id = id, Name = name, EntityType = entityType, Entity = entity });
            // A separate node is returned, so children the caller attaches do not touch the stored
            // one.
            return new Node { Id = id, Name = name, EntityType = entityType, Entity = entity };
        }

        /// <summary>The live rows (column to trimmed value) of the tables in the project and the projects it includes, with their table.</summary>
        private IEnumerable<Tuple<string, Dictionary<string, string>>> ReadTables(string project, params string[] tables)
        {
            // The project's tables are read along with those of every project it includes.
            var included = this.system.Value.GetIncludedProjects(project);
            foreach (var entity in this.system.Value.GetProjects().Where(p => included.Contains(p.GetProjectName(), StringComparer.OrdinalIgnoreCase)))
            {
                // Missing folders are skipped below rather than failing.
                var folder = (string)entity["Path"].Value;
                foreach (var table in tables)
                {
                    // The table file is found by name ignoring case. A project without that table
                    // adds no rows.
                    var file = Directory.Exists(folder) ? Directory.EnumerateFiles(folder).FirstOrDefault(f => string.Equals(Path.GetFileName(f), table + ".DBF", StringComparison.OrdinalIgnoreCase)) : null;
                    if (file == null)
                    {
                        continue;
                    }

                    using (var dbf = new DbfFile(this.encoding))
                    {
                        // Opened read-only with FileShare.ReadWrite, so other programs can still
                        // write the table.
                        dbf.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        for (var record = dbf.ReadNext(); record != null; record = dbf.ReadNext())
                        {
                            if (!record.IsDeleted)
                            {
                                // Deleted records are skipped. Each row maps column names to
                                // trimmed values, looked up ignoring case. The table stays open
                                // until the caller's enumeration moves past it.
                                yield return Tuple.Create(table, Enumerable.Range(0, dbf.Header.ColumnCount).ToDictionary(i => dbf.Header[i].Name, i => record[i].Trim(), StringComparer.OrdinalIgnoreCase));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A missing column reads as "", so rows without it compare like empty values.
        /// </summary>
        private static string Value(IDictionary<string, string> row, string column) => row.TryGetValue(column, out var value) ? value : string.Empty;

        /// <summary>
        /// Compares ignoring case, so a row with no such column matches "" only.
        /// </summary>
        private static bool Is(IDictionary<string, string> row, string column, string value) => string.Equals(Value(row, column), value, StringComparison.OrdinalIgnoreCase);
    }
}
