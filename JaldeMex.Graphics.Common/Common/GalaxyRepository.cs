/*
 * Gives each project's graphics a repository over a file-based graphics database in the project's
 * folder. GalaxyRepositoryFactory finds the project's path through the system's project trees,
 * then creates one GalaxyRepository per project, caches it by name ignoring case and raises
 * RepositoryAdded. GalaxyConfigFactory builds the service provider a repository exposes and
 * registers the database itself for the galaxy services. GalaxyRepository answers folder and
 * graphic queries from the database, changes folders and graphic files directly on disk, and
 * reports each change through FolderChanged or GraphicChanged. A repository keeps its handler on
 * the database until it is disposed, which the factory does on removal and on its own disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using global::Graphics.Web.Configuration;
using ArchestrA.Configuration;
using ArchestrA.Configuration.GalaxyGraphics;
using ArchestrA.Core;
using ArchestrA.IDE.Extensibility;
using ArchestrA.Visualization.GraphicFileDBProvider;
using ArchestrA.Visualization.GraphicFileDBProvider.Interfaces;
using ArchestrA.Visualization.GraphicLibrary;
using JaldeMex.SCADASystem;

namespace JaldeMex.Graphics.Common
{
    /// <summary>The graphics of one project as the galaxy (ArchestrA) sees them.</summary>
    public interface IGalaxyRepository
    {
        event EventHandler<GalaxyChangedEventArgs> FolderChanged;

        event EventHandler<GalaxyChangedEventArgs> GraphicChanged;

        string Project { get; }

        object GetService(Type serviceType);

        /// <summary>Checks the graphic out for editing; null when it does not exist.</summary>
        IConfigurationEditorSite3 GetConfigEditorSite(int objectId, bool readOnly);

        /// <summary>The graphic of that name, or null.</summary>
        ObjectDetails GetObjectInfo(string name);

        /// <summary>The graphics of the folder and every folder below it (0 = all).</summary>
        IReadOnlyCollection<ObjectDetails> GetAllObjects(int folderId);

        /// <summary>The folder's path below the project root, or null for an unknown id.</summary>
        string GetFolderFullName(int folderId);

        /// <summary>The id of the folder with that path (0 for the project root, ""), or -1.</summary>
        int GetFolderID(string folderName);

        /// <summary>Every folder below the folder.</summary>
        IEnumerable<FolderDetails> GetSubFolders(int folderId);

        /// <summary>Revalidates the graphics, e.g. after a symbol they embed was saved.</summary>
        Task ValidateObjects(int[] objectIds);

        /// <summary>Refreshes the project's web configuration (GraphicsV2\Web) after pages changed.</summary>
        Task UpdateAIGWebServerConfig();

        IReadOnlyCollection<ObjectDetails> GetAllObjects();

        /// <summary>UTC time of the last change to the project's graphics.</summary>
        DateTime GetLastModifiedTime();

        IReadOnlyCollection<string> GetReferencedSymbols(int id);

        IReadOnlyCollection<string> GetWarnings(int id);

        /// <summary>Deletes the rendered pages kept in GraphicsV2\Web\HTMLCache.</summary>
        void DeleteHTMLCache();

        /// <summary>Marks the project's graphics as changed now.</summary>
        void UpdateLastModifiedTime();

        /// <summary>The direct sub-folders of the folder.</summary>
        IEnumerable<FolderDetails> GetFolders(int parentId);

        /// <summary>The folder; null when it does not exist.</summary>
        FolderDetails GetFolderDetails(int folderId);

        /// <summary>Creates a folder (library) under the parent; returns its id.</summary>
        int CreateFolder(string name, int parentId);

        void RenameFolder(int folderId, string newName);

        /// <summary>Deletes the folder with what it still holds.</summary>
        void DeleteFolder(int folderId);

        /// <summary>Creates an empty page of the size at the project root.</summary>
        Task CreatePage(string name, int width, int height);

        /// <summary>Creates an empty symbol in the folder.</summary>
        Task CreateSymbol(string name, int folderId);

        /// <summary>Renames the graphic and points this project's graphics that embed it at the new name.</summary>
        void RenameObject(int objectId, string newName);

        Task DeleteGraphics(int[] objectIds);

        /// <summary>Points the graphics that embed the old name at the new one.</summary>
        Task UpdateRenamedReferences(string oldName, string newName);

        /// <summary>The graphic's large thumbnail image; null when it has none.</summary>
        byte[] GetLargeThumbnail(int objectId);

        /// <summary>Copies this project's graphic styles to the other repository's project; false when there are none.</summary>
        Task<bool> CopyStylesTo(IGalaxyRepository target);

        /// <summary>Opens the project's graphic styles for editing.</summary>
        void DisplayStylesEditor(IntPtr owner, string title);

        /// <summary>Opens the project's graphic languages for editing.</summary>
        void ConfigureLanguages();
    }

    public interface IGalaxyRepositoryFactory : IDisposable
    {
        /// <summary>Raised when a project's repository is first created.</summary>
        event EventHandler<RepositoryAddedEventArgs> RepositoryAdded;

        /// <summary>The repository of the project, created on first use; null for an unknown project.</summary>
        IGalaxyRepository GetRepository(string project);

        void RemoveRepository(string project);

        /// <summary>The repository of the first of the projects that holds a graphic of that name, or null.</summary>
        IGalaxyRepository GetFirstRepositoryContainingSymbol(IEnumerable<string> projects, string name);
    }

    /// <summary>
    /// Registers the galaxy services of a project's repository. Derived factories replace or add services.
    /// </summary>
    public class GalaxyConfigFactory
    {
        /// <summary>
        /// Filled by CreateServices before RegisterServices runs, so an override can find the
        /// project's database by name. A project seen again replaces its entry.
        /// </summary>
        private readonly Dictionary<string, GraphicFileDB> databases = new Dictionary<string, GraphicFileDB>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each call makes a new provider; the repository keeps it for GetService and for its
        /// symbol validator.
        /// </summary>
        internal IaaServiceProvider CreateServices(string project, GraphicFileDB database)
        {
            var services = new aaServiceProvider();
            this.databases[project] = database;
            this.RegisterServices(services, project);
            return services;
        }

        /// <summary>The project's graphics database serves the galaxy configuration, graphics, symbol validation and locale.</summary>
        protected virtual void RegisterServices(IaaServiceProvider aaServiceProvider, string project)
        {
            // One database object answers all four services; a derived factory may register other
            // objects instead.
            var database = this.databases[project];
            aaServiceProvider.RegisterService(typeof(IGalaxyConfiguration), database);
            aaServiceProvider.RegisterService(typeof(IGalaxyGraphics), database);
            aaServiceProvider.RegisterService(typeof(ISymbolValidator), database);
            aaServiceProvider.RegisterService(typeof(IGalaxyLocaleConfiguration), database);
        }
    }

    /// <summary>Makes one repository per project, over the graphics of the project's folder (GraphicsV2).</summary>
    public sealed class GalaxyRepositoryFactory : IGalaxyRepositoryFactory, IDisposable
    {
        private readonly ISystem system;
        private readonly GalaxyConfigFactory configFactory;
        /// <summary>
        /// Repositories by project name, ignoring case. Each one is disposed when it is removed or
        /// when the factory is disposed.
        /// </summary>
        private readonly Dictionary<string, GalaxyRepository> repositories = new Dictionary<string, GalaxyRepository>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A factory for <see cref="CreateRepository"/> only.</summary>
        public GalaxyRepositoryFactory()
            : this(null, new GalaxyConfigFactory())
        {
        }

        public GalaxyRepositoryFactory(ISystem system)
            : this(system, new GalaxyConfigFactory())
        {
        }

        public event EventHandler<RepositoryAddedEventArgs> RepositoryAdded;

        public GalaxyRepositoryFactory(ISystem system, GalaxyConfigFactory configFactory)
        {
            this.system = system;
            this.configFactory = configFactory;
        }

        /// <summary>The repository of project <paramref name="project"/> at <paramref name="path"/>, or null when the project holds no graphics store.</summary>
        public IGalaxyRepository CreateRepository(string project, string path)
        {
            // The repository is neither cached nor announced through RepositoryAdded. A folder
            // without the database's index file gives null.
            var database = new GraphicFileDB(path);
            return File.Exists(database.IndexPath) ? new GalaxyRepository(project, path, database, this.configFactory) : null;
        }

        public IGalaxyRepository GetRepository(string project)
        {
            // Null or empty names never reach the system.
            if (string.IsNullOrEmpty(project))
            {
                return null;
            }

            if (this.repositories.TryGetValue(project, out var repository))
            {
                return repository;
            }

            // When the system reports an error, or no tree has that name (ignoring case), the
            // project is unknown. Nothing is cached, so a later call asks the system again.
            var error = this.system.GetProjectTrees(out IReadOnlyCollection<IProjectTree> trees);
            var tree = error != null && error.HasError() ? null : trees.FirstOrDefault(t => string.Equals(t.ProjectName, project, StringComparison.OrdinalIgnoreCase));
            if (tree == null)
            {
                return null;
            }

            // The repository takes the tree's own spelling of the project name, while the cache
            // key is the name that was asked for.
            var path = (string)tree.ProjectEntity["Path"].Value;
            repository = new GalaxyRepository(tree.ProjectName, path, new GraphicFileDB(path), this.configFactory);
            this.repositories[project] = repository;
            // Raised only here, on first creation and after caching, so a handler that calls
            // GetRepository gets the same instance.
            this.RepositoryAdded?.Invoke(this, new RepositoryAddedEventArgs(repository));
            return repository;
        }

        public void RemoveRepository(string project)
        {
            // The entry is removed before the repository is disposed; an unknown name does
            // nothing.
            if (this.repositories.TryGetValue(project, out var repository))
            {
                this.repositories.Remove(project);
                repository.Dispose();
            }
        }

        public IGalaxyRepository GetFirstRepositoryContainingSymbol(IEnumerable<string> projects, string name)
        {
            // Select is lazy, so repositories are created and cached only up to the first project
            // whose database finds the name. Unknown projects give null and are skipped.
            return projects.Select(this.GetRepository).FirstOrDefault(r => r?.GetObjectInfo(name) != null);
        }

        public void Dispose()
        {
            // Disposes every cached repository and empties the cache; the factory can still create
            // new repositories afterwards.
            foreach (var repository in this.repositories.Values)
            {
                repository.Dispose();
            }

            this.repositories.Clear();
        }
    }

    internal sealed class GalaxyRepository : IGalaxyRepository, IDisposable
    {
        private readonly string path;
        private readonly GraphicFileDB database;
        private readonly IaaServiceProvider services;

        /// <summary>
        /// Builds the services through the config factory and takes the symbol validator from them,
        /// so the database uses whatever validator that factory registered. Until Dispose, the
        /// commit handler turns database commits into GraphicChanged.
        /// </summary>
        public GalaxyRepository(string project, string path, GraphicFileDB database, GalaxyConfigFactory configFactory)
        {
            this.Project = project;
            this.path = path;
            this.database = database;
            this.services = configFactory.CreateServices(project, database);
            this.database.SymbolValidator = (ISymbolValidator)this.services.GetService(typeof(ISymbolValidator));
            this.database.GraphicCommitted += this.OnGraphicCommitted;
        }

        public event EventHandler<GalaxyChangedEventArgs> FolderChanged;

        public event EventHandler<GalaxyChangedEventArgs> GraphicChanged;

        public string Project { get; }

        public object GetService(Type serviceType) => this.services.GetService(serviceType);

        public IConfigurationEditorSite3 GetConfigEditorSite(int objectId, bool readOnly) => this.database.OpenPackage(objectId, readOnly);

        public ObjectDetails GetObjectInfo(string name)
        {
            var entry = this.database.Find(name);
            // Looked up by name only; the details carry the name, folder id and id.
            return entry == null ? null : new ObjectDetails(entry.Name, entry.FolderId, entry.Id);
        }

        /// <summary>
        /// Folder 0 means all folders, so this lists every graphic of the project.
        /// </summary>
        public IReadOnlyCollection<ObjectDetails> GetAllObjects() => this.GetAllObjects(0).ToList();

        /// <summary>
        /// The index file's write time stands for the whole project's; UpdateLastModifiedTime
        /// touches the same file.
        /// </summary>
        public DateTime GetLastModifiedTime() => File.GetLastWriteTimeUtc(this.database.IndexPath);

        public void UpdateLastModifiedTime()
        {
            // A project without the index file is left alone.
            if (File.Exists(this.database.IndexPath))
            {
                File.SetLastWriteTimeUtc(this.database.IndexPath, DateTime.UtcNow);
            }
        }

        public IReadOnlyCollection<string> GetReferencedSymbols(int id) => this.database.GetReferencedSymbols(id);

        public IReadOnlyCollection<string> GetWarnings(int id) => this.database.GetWarnings(id);

        public void DeleteHTMLCache()
        {
            // The cache is deleted with everything below it; a missing cache does nothing.
            string cache = Path.Combine(this.path, "GraphicsV2\\Web\\HTMLCache");
            if (Directory.Exists(cache))
            {
                Directory.Delete(cache, true);
            }
        }

        public IReadOnlyCollection<ObjectDetails> GetAllObjects(int folderId)
        {
            // The set holds the folder and every folder below it. Folder 0 skips the test and
            // returns every graphic, including those in sub-folders.
            var folders = new HashSet<int>(this.GetSubFolders(folderId).Select(f => f.FolderId)) { folderId };
            return this.database.GetGraphics().Where(g => folderId == 0 || folders.Contains(g.FolderId)).Select(g => new ObjectDetails(g.Name, g.FolderId, g.Id)).ToList();
        }

        /// <summary>
        /// 0 is the project root, whose path is empty; an id that is not found gives null.
        /// </summary>
        public string GetFolderFullName(int folderId) => folderId == 0 ? string.Empty : this.database.GetFolders().FirstOrDefault(f => f.Id == folderId)?.FullName;

        /// <summary>
        /// Leading and trailing backslashes are ignored, so "\Pumps\" finds "Pumps". An empty or
        /// all-backslash name gives the root, 0, and a path that is not found gives -1.
        /// </summary>
        public int GetFolderID(string folderName) => folderName?.Trim('\\').Length == 0 ? 0 :
            this.database.GetFolders().FirstOrDefault(f => string.Equals(f.FullName, folderName?.Trim('\\'), StringComparison.OrdinalIgnoreCase))?.Id ?? -1;

        public IEnumerable<FolderDetails> GetSubFolders(int folderId)
        {
            var folders = this.database.GetFolders();
            var result = new List<FolderDetails>();
            // Breadth-first walk from the folder: each child is recorded and queued so its own
            // children are found next. The f.Id != parent test keeps a folder that lists itself as
            // its parent from being queued again and again.
            var parents = new Queue<int>(new[] { folderId });
            while (parents.Count > 0)
            {
                var parent = parents.Dequeue();
                foreach (var child in folders.Where(f => f.ParentId == parent && f.Id != parent))
                {
                    result.Add(new FolderDetails(child.FullName, child.Id) { ParentId = child.ParentId });
                    parents.Enqueue(child.Id);
                }
            }

            return result;
        }

        /// <summary>Each graphic's embedded symbols are checked again and the graphic is reported changed.</summary>
        public Task ValidateObjects(int[] objectIds)
        {
            // Runs on the thread pool, so GraphicChanged is raised on that thread. Ids without a
            // graphic are skipped, and no event is raised when none match.
            return Task.Run(() =>
            {
                var changes = new List<GalaxyChange>();
                foreach (var entry in this.database.GetGraphics().Where(g => objectIds.Contains(g.Id)))
                {
                    this.database.Validate(entry);
                    changes.Add(new GalaxyChange(GalaxyChangeType.Changed, entry.Name));
                }

                if (changes.Count > 0)
                {
                    this.GraphicChanged?.Invoke(this, new GalaxyChangedEventArgs(changes));
                }
            });
        }

        public Task UpdateAIGWebServerConfig()
        {
            return Task.Run(() =>
            {
                // The web configuration is disposed even if updating the files throws; the failure
                // surfaces through the returned task.
                using (var configuration = new WebConfiguration(this.path, this.Project))
                {
                    configuration.UpdateAppConfigFiles();
                }
            });
        }

        /// <summary>
        /// Only the direct children; a folder that names itself as its parent is left out.
        /// </summary>
        public IEnumerable<FolderDetails> GetFolders(int parentId) =>
            this.database.GetFolders().Where(f => f.ParentId == parentId && f.Id != parentId).Select(f => new FolderDetails(f.FullName, f.Id) { ParentId = f.ParentId }).ToList();

        public FolderDetails GetFolderDetails(int folderId) =>
            this.database.GetFolders().Where(f => f.Id == folderId).Select(f => new FolderDetails(f.FullName, f.Id) { ParentId = f.ParentId }).FirstOrDefault();

        public int CreateFolder(string name, int parentId)
        {
            // The parent's path comes from its id, so an unknown parent throws GalaxyException
            // before anything is created.
            var parent = this.FolderPath(parentId);
            var path = Path.Combine(parent, name);
            if (Directory.Exists(path))
            {
                throw new GalaxyException("The library " + name + " already exists.");
            }

            Directory.CreateDirectory(path);
            this.FolderChanged?.Invoke(this, new GalaxyChangedEventArgs(new[] { new GalaxyChange(GalaxyChangeType.Added, name) }));
            // The new id is looked up by path. Under the root the parent's full name is "", so
            // "Pumps" is looked up as "\Pumps", which GetFolderID trims to "Pumps"; under "Area"
            // it is "Area\Pumps".
            return this.GetFolderID(this.GetFolderFullName(parentId) + "\\" + name);
        }

        public void RenameFolder(int folderId, string newName)
        {
            var path = this.FolderPath(folderId);
            // The renamed folder stays in the same parent directory; a name already in use throws
            // before anything moves.
            var target = Path.Combine(Path.GetDirectoryName(path), newName);
            if (Directory.Exists(target))
            {
                throw new GalaxyException("The library " + newName + " already exists.");
            }

            Directory.Move(path, target);
            this.FolderChanged?.Invoke(this, new GalaxyChangedEventArgs(new[] { new GalaxyChange(GalaxyChangeType.Renamed, newName) }));
        }

        public void DeleteFolder(int folderId)
        {
            var path = this.FolderPath(folderId);
            // Removes the directory with everything it holds. The change reports the last path
            // segment, e.g. "Small" for "Pumps\Small".
            Directory.Delete(path, true);
            this.FolderChanged?.Invoke(this, new GalaxyChangedEventArgs(new[] { new GalaxyChange(GalaxyChangeType.Removed, Path.GetFileName(path)) }));
        }

        /// <summary>
        /// Pages always go to the project root, folder 0. The size is written as e.g.
        /// "size:800x600", and the invariant culture keeps culture-specific formatting out of the
        /// numbers.
        /// </summary>
        public Task CreatePage(string name, int width, int height) =>
            Task.Run(() => this.CreateGraphic(name, 0, string.Format(System.Globalization.CultureInfo.InvariantCulture, "size:{0}x{1}", width, height)));

        /// <summary>
        /// A symbol starts as an empty file.
        /// </summary>
        public Task CreateSymbol(string name, int folderId) => Task.Run(() => this.CreateGraphic(name, folderId, string.Empty));

        public void RenameObject(int objectId, string newName)
        {
            // An unknown id throws. The file keeps its directory and takes the new name with the
            // database's extension.
            var entry = this.database.Find(objectId) ?? throw new GalaxyException("Unknown graphic " + objectId);
            var file = this.GraphicPath(entry);
            var target = Path.Combine(Path.GetDirectoryName(file), newName + GraphicFileDB.Extension);
            // The name check comes before the move, so a clash leaves the file where it was.
            if (this.database.Find(newName) != null)
            {
                throw new GalaxyException("The graphic " + newName + " already exists.");
            }

            File.Move(file, target);
            // Waits for the reference update before reporting the rename, so handlers see graphics
            // already pointing at the new name. A failure in the update is thrown wrapped in an
            // AggregateException, after the file has already moved.
            this.UpdateRenamedReferences(entry.Name, newName).Wait();
            this.GraphicChanged?.Invoke(this, new GalaxyChangedEventArgs(new[] { new GalaxyChange(GalaxyChangeType.Renamed, newName) }));
        }

        public Task DeleteGraphics(int[] objectIds)
        {
            return Task.Run(() =>
            {
                var removed = new List<GalaxyChange>();
                foreach (var entry in this.database.GetGraphics().Where(g => objectIds.Contains(g.Id)).ToList())
                {
                    File.Delete(this.GraphicPath(entry));
                    removed.Add(new GalaxyChange(GalaxyChangeType.Removed, entry.Name));
                }

                // Raised even when no id matched, with an empty change list.
                this.GraphicChanged?.Invoke(this, new GalaxyChangedEventArgs(removed));
            });
        }

        public Task UpdateRenamedReferences(string oldName, string newName)
        {
            return Task.Run(() =>
            {
                // Reads every graphic file of the project on the thread pool.
                foreach (var entry in this.database.GetGraphics())
                {
                    var file = this.GraphicPath(entry);
                    var lines = File.ReadAllLines(file);
                    var changed = false;
                    for (int i = 0; i < lines.Length; i++)
                    {
                        // Only lines of the form "embed:<name>" count; the name after the prefix
                        // is trimmed and compared ignoring case. E.g. renaming Pump1 to Pump2
                        // turns "Embed: pump1" into "embed:Pump2", and other lines are untouched.
                        if (lines[i].StartsWith("embed:", StringComparison.OrdinalIgnoreCase)
                            && string.Equals(lines[i].Substring("embed:".Length).Trim(), oldName, StringComparison.OrdinalIgnoreCase))
                        {
                            lines[i] = "embed:" + newName;
                            changed = true;
                        }
                    }

                    // Files with no matching line are not rewritten.
                    if (changed)
                    {
                        File.WriteAllLines(file, lines);
                    }
                }
            });
        }

        /// <summary>The file graphics keep no thumbnails.</summary>
        public byte[] GetLargeThumbnail(int objectId) => null;

        public Task<bool> CopyStylesTo(IGalaxyRepository target)
        {
            return Task.Run(() =>
            {
                var source = this.StylesPath;
                // False when this project has no styles file, or when the target is not a
                // repository of this class. Otherwise the target's GraphicsV2 folder is created if
                // needed and its styles file is overwritten.
                if (!File.Exists(source) || !(target is GalaxyRepository other))
                {
                    return false;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(other.StylesPath));
                File.Copy(source, other.StylesPath, true);
                return true;
            });
        }

        /// <summary>
        /// The owner window and title are not used; the styles file is opened like the languages
        /// file.
        /// </summary>
        public void DisplayStylesEditor(IntPtr owner, string title) => OpenForEditing(this.StylesPath);

        public void ConfigureLanguages() => OpenForEditing(Path.Combine(this.path, "GraphicsV2", "Languages.json"));

        /// <summary>
        /// Only detaches from the database; the database and the services are not disposed here.
        /// </summary>
        public void Dispose()
        {
            this.database.GraphicCommitted -= this.OnGraphicCommitted;
        }

        private string StylesPath => Path.Combine(this.path, "GraphicsV2", "Styles.json");

        /// <summary>Opens the settings file (created empty when missing) in the program the shell associates with it.</summary>
        private static void OpenForEditing(string file)
        {
            // A missing file is created holding an empty JSON object, "{}", so there is something
            // to open.
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "{}");
            }

            // With UseShellExecute, the shell picks the program registered for the file's
            // extension.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
        }

        private string FolderPath(int folderId)
        {
            // Id 0 gives the empty name, so the path is the database folder itself; an unknown id
            // throws GalaxyException.
            var name = this.GetFolderFullName(folderId) ?? throw new GalaxyException("Unknown library " + folderId);
            return Path.Combine(this.database.Folder, name);
        }

        /// <summary>
        /// Finds the file by name anywhere below the database folder, so its library need not be
        /// known. First throws when no such file exists, and takes the first match when several
        /// folders hold one.
        /// </summary>
        private string GraphicPath(GraphicFileEntry entry) =>
            Directory.GetFiles(this.database.Folder, entry.Name + GraphicFileDB.Extension, SearchOption.AllDirectories).First();

        private void CreateGraphic(string name, int folderId, string content)
        {
            // Names are unique across the whole project rather than per folder, because Find takes
            // only the name.
            if (this.database.Find(name) != null)
            {
                throw new GalaxyException("The graphic " + name + " already exists.");
            }

            var folder = this.FolderPath(folderId);
            // Creates the folder if it is missing on disk.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name + GraphicFileDB.Extension), content);
            this.GraphicChanged?.Invoke(this, new GalaxyChangedEventArgs(new[] { new GalaxyChange(GalaxyChangeType.Added, name) }));
        }

        /// <summary>
        /// The database reports the committed graphic's name, which is passed on as a single
        /// Changed entry.
        /// </summary>
        private void OnGraphicCommitted(object sender, string name)
        {
            this.GraphicChanged?.Invoke(this, new GalaxyChangedEventArgs(new[] { new GalaxyChange(GalaxyChangeType.Changed, name) }));
        }
    }
}
