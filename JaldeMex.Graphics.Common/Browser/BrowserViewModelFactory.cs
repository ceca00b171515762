/*
 * Builds the browser for the industrial graphics: the factory makes a DataAccess over a library
 * graph and a BrowserViewModel over that data access. DataAccess loads the graph of the given
 * projects in Init and answers project, library and item queries by filtering the graph's nodes;
 * its ItemsChanged passes on the graph's Changed event. BrowserViewModel turns the matching nodes
 * into GraphicViewModel rows held in an ItemList. It rebuilds that list on Init, on ItemsChanged
 * and, when a modified-item provider is given, on the provider's events. Until Init has finished,
 * the graph is null and every query sees no items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using JaldeMex.Common.FileWatcher;
using JaldeMex.Graphics.Analyzer;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Model;
using JaldeMex.SCADASystem;

namespace JaldeMex.Graphics.Browser
{
    public sealed class BrowserViewModelFactory : IBrowserViewModelFactory
    {
        /// <summary>
        /// The system, encoding and browser type are not passed on. A null list of built-in
        /// projects becomes an empty one, so IsSystemProject has a list to search.
        /// </summary>
        public IDataAccess CreateDataAccess(ISystem system, IGalaxyRepositoryFactory repositoryFactory, IFileWatcherFactory fileWatcherFactory,
            IList<string> builtInProjects, Encoding encoding, BrowserType browserType)
        {
            return new DataAccess(repositoryFactory, fileWatcherFactory, builtInProjects ?? new List<string>());
        }

        /// <summary>
        /// Reachable only through the interface. The browser it makes refreshes on graph changes
        /// alone, with no modified-item provider.
        /// </summary>
        IBrowserViewModel IBrowserViewModelFactory.CreateBrowser(IDataAccess dataAccess, ISystem system, IGalaxyRepositoryFactory repositoryFactory,
            IFileWatcherFactory fileWatcherFactory, Encoding encoding, BrowserOptions options)
        {
            return new BrowserViewModel(dataAccess, options);
        }

        /// <summary>A browser that lists again whenever the provider reports a graphic modified, saved or discarded.</summary>
        public IBrowserViewModel CreateBrowser(IDataAccess dataAccess, ISystem system, IGalaxyRepositoryFactory repositoryFactory,
            IModifiedItemProvider modifiedItemProvider, Encoding encoding, BrowserOptions options)
        {
            var browser = new BrowserViewModel(dataAccess, options);
            // With no provider, the browser still refreshes on graph changes. Each of the three
            // events rebuilds the whole item list, and their event arguments are not read.
            if (modifiedItemProvider != null)
            {
                modifiedItemProvider.ModifiedChanged += (s, e) => browser.Refresh();
                modifiedItemProvider.ModificationsSaved += (s, e) => browser.Refresh();
                modifiedItemProvider.ModificationsDiscarded += (s, e) => browser.Refresh();
            }

            return browser;
        }
    }

    /// <summary>The graphics of a library graph over the projects' repositories; a library is a folder path.</summary>
    internal sealed class DataAccess : IDataAccess
    {
        private readonly IGalaxyRepositoryFactory repositoryFactory;
        private readonly IFileWatcherFactory fileWatcherFactory;
        private readonly IList<string> builtInProjects;
        /// <summary>
        /// Both are null until Init finishes and again after Reset; IsReady tests the graph alone.
        /// </summary>
        private ILibraryItemReader reader;
        private ILibraryGraph graph;

        public DataAccess(IGalaxyRepositoryFactory repositoryFactory, IFileWatcherFactory fileWatcherFactory, IList<string> builtInProjects)
        {
            this.repositoryFactory = repositoryFactory;
            this.fileWatcherFactory = fileWatcherFactory;
            this.builtInProjects = builtInProjects;
        }

        public event EventHandler<LibraryGraphChangeEventArgs> ItemsChanged;

        public event EventHandler<DspSymGeniesChangedEventArgs> DspSymGeniesChanged;

        public event EventHandler ContentTypesChanged;

        public bool IsReady => this.graph != null;

        public string ActiveProject { get; private set; }

        /// <summary>The industrial graphics carry no content types.</summary>
        public IEnumerable<string> ContentTypes => Enumerable.Empty<string>();

        /// <summary>
        /// Builds the graph on the thread pool. The change handler is attached and monitoring is
        /// started before the fields are set, so IsReady turns true only once the new graph is
        /// wired up.
        /// </summary>
        public async Task Init(IReadOnlyCollection<string> projects, string activeProject)
        {
            // Set first, so it holds the new value even if building the graph throws.
            this.ActiveProject = activeProject;
            var newReader = LibraryGraphFactory.Instance.CreateIndustrialGraphicsReader(this.repositoryFactory, this.fileWatcherFactory);
            var newGraph = await Task.Run(() => LibraryGraphFactory.Instance.CreateLibraryGraph(projects, newReader, out _));
            newGraph.Changed += this.OnGraphChanged;
            newReader.MonitorForChanges();
            this.reader = newReader;
            this.graph = newGraph;
        }

        /// <summary>
        /// Stops the reader's monitoring and detaches from the graph before dropping both, so later
        /// graph changes no longer reach ItemsChanged. Both are null-checked, so calling it before
        /// Init or twice does nothing.
        /// </summary>
        public void Reset()
        {
            this.reader?.StopMonitoring();
            if (this.graph != null)
            {
                this.graph.Changed -= this.OnGraphChanged;
            }

            this.reader = null;
            this.graph = null;
        }

        /// <summary>
        /// A null or empty library takes the projects of every item; otherwise only items in that
        /// library or a child of it count. Names are deduplicated ignoring case, so "Plant" and
        /// "PLANT" give one entry.
        /// </summary>
        public IEnumerable<string> GetProjects(string library, bool excludeSystemProjects) =>
            this.GetAllItems().Where(i => string.IsNullOrEmpty(library) || IsInLibrary(i, library, true)).Select(i => i.Page.ProjectName)
                .Where(p => !excludeSystemProjects || !this.IsSystemProject(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        public bool IsSystemProject(string project) => this.builtInProjects.Contains(project, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Passes no library and no item types, so every library path of the project's items is
        /// returned once, compared ignoring case; a null project takes all projects.
        /// </summary>
        public IEnumerable<string> GetLibraries(string project, bool excludeSystemProjects) =>
            this.GetAllItems().Where(i => this.IsItemMatch(i, project, null, excludeSystemProjects, true, null)).Select(i => i.Page.Library)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        public IEnumerable<ILibraryItem> GetItems(string project, string library, bool excludeSystemProjects, bool includeChildLibraries, IList<GraphicType> itemTypes) =>
            this.GetAllItems().Where(i => this.IsItemMatch(i, project, library, excludeSystemProjects, includeChildLibraries, itemTypes)).ToList();

        /// <summary>
        /// Before Init or after Reset the graph is null, so every query built on this returns
        /// nothing.
        /// </summary>
        public IEnumerable<ILibraryItem> GetAllItems() => this.graph?.AllNodes ?? Enumerable.Empty<ILibraryItem>();

        /// <summary>A null project or library matches any; item types null or empty match every type. A page is one of the
        /// industrial graphics, a symbol an industrial symbol.</summary>
        public bool IsItemMatch(ILibraryItem item, string project, string library, bool excludeSystemProjects, bool includeChildLibraries, IList<GraphicType> itemTypes)
        {
            // Besides the exact type, a list naming IndustrialGraphics accepts every Page, and one
            // naming IndustrialSymbol accepts every other type. E.g. with itemTypes
            // {IndustrialGraphics} and a page of type Page, Contains(Page) fails, but the mapped
            // value IndustrialGraphics is found, so the page matches.
            var page = item.Page;
            return (project == null || string.Equals(page.ProjectName, project, StringComparison.OrdinalIgnoreCase))
                && (library == null || IsInLibrary(item, library, includeChildLibraries))
                && (!excludeSystemProjects || !this.IsSystemProject(page.ProjectName))
                && (itemTypes == null || itemTypes.Count == 0 || itemTypes.Contains(page.Type)
                    || itemTypes.Contains(page.Type == GraphicType.Page ? GraphicType.IndustrialGraphics : GraphicType.IndustrialSymbol));
        }

        /// <summary>The industrial graphics hold no DynamicSymbolGenie containers.</summary>
        public bool IsDspSymGenie(LibraryPage identity) => false;

        /// <summary>Another project in the graph has a graphic of the same name.</summary>
        public bool IsDuplicateItem(ILibraryItem item) =>
            this.GetAllItems().Any(i => i != item && string.Equals(i.Page.PageName, item.Page.PageName, StringComparison.OrdinalIgnoreCase));

        public void Dispose() => this.Reset();

        /// <summary>
        /// The exact path matches, ignoring case. With child libraries, an empty library matches
        /// every item; otherwise the path must start with the library plus a backslash, so "Pumps"
        /// takes "Pumps\Small" but not "PumpsOld". Callers check for a null library before calling.
        /// </summary>
        private static bool IsInLibrary(ILibraryItem item, string library, bool includeChildLibraries) =>
            string.Equals(item.Page.Library, library, StringComparison.OrdinalIgnoreCase)
            || (includeChildLibraries && (library.Length == 0 || item.Page.Library.StartsWith(library + "\\", StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// Passes the graph's arguments on unchanged, with this object as sender.
        /// </summary>
        private void OnGraphChanged(object sender, LibraryGraphChangeEventArgs e) => this.ItemsChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Wraps one library node as a list row and property-grid item. The child count is taken once,
    /// at construction, so later changes to the node's children show only after the list is
    /// rebuilt.
    /// </summary>
    internal sealed class GraphicViewModel : IItemViewModel
    {
        public GraphicViewModel(ILibraryItem item)
        {
            this.Model = item;
            this.Identity = item.Page;
            this.Children = item.Children.Count;
        }

        public ILibraryItem Model { get; }

        public GraphicType GraphicType => this.Identity.Type;

        /// <summary>The library reader knows no SuperGenie pages.</summary>
        public bool IsSuperGeniePage => false;

        /// <summary>
        /// Read from the file system on each access. Gives DateTime.MinValue when the identity's
        /// file does not exist.
        /// </summary>
        public DateTime ModifiedTime => System.IO.File.Exists(this.Identity.FileName) ? System.IO.File.GetLastWriteTime(this.Identity.FileName) : DateTime.MinValue;

        // The library reader does not read the page templates and sizes.
        public string TemplateLibrary => null;

        public string TemplateName => null;

        public string Resolution => null;

        public bool? Titlebar => null;

        public string Width => null;

        public string Height => null;

        public LibraryPage Identity { get; }

        public string Name => this.Identity.PageName;

        public string Project => this.Identity.ProjectName;

        public string Library => this.Identity.Library;

        public int Children { get; }
    }

    /// <summary>
    /// Holds the rows and selection the view binds to; PropertyChanged is how the view learns of
    /// new rows or a new selection.
    /// </summary>
    internal sealed class ItemList : IItemList
    {
        private IReadOnlyList<IGraphicViewModel> items = Array.Empty<IGraphicViewModel>();
        private IReadOnlyList<IItemViewModel> selectedItems = Array.Empty<IItemViewModel>();

        public event PropertyChangedEventHandler PropertyChanged;

        public IReadOnlyList<IGraphicViewModel> Items
        {
            get => this.items;
            set
            {
                this.items = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Items)));
                // Replacing the rows always clears the selection. SelectItem therefore sets the
                // selection only after the rows are in place.
                this.SelectedItem = null;
            }
        }

        public IReadOnlyList<IItemViewModel> SelectedItems
        {
            get => this.selectedItems;
            set
            {
                // Null becomes an empty list, so the getters never return null. SelectedItem is
                // reported as well, because it is derived from this list.
                this.selectedItems = value ?? Array.Empty<IItemViewModel>();
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.SelectedItem)));
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.SelectedItems)));
            }
        }

        public object SelectedItem
        {
            get => this.selectedItems.FirstOrDefault();
            // Anything that is not an IItemViewModel, null included, clears the selection; the
            // getter returns the first selected row.
            set => this.SelectedItems = value is IItemViewModel item ? new[] { item } : null;
        }
    }

    /// <summary>Lists the graphics of the current mode's projects, of the option's item types, except the source item.</summary>
    internal sealed class BrowserViewModel : IBrowserViewModel
    {
        private readonly IDataAccess dataAccess;
        private readonly ItemList itemList = new ItemList();
        /// <summary>
        /// The projects given to Init. Refresh lists only items of these projects, so before Init
        /// the list stays empty.
        /// </summary>
        private IReadOnlyCollection<string> projects = Array.Empty<string>();

        public BrowserViewModel(IDataAccess dataAccess, BrowserOptions options)
        {
            this.dataAccess = dataAccess;
            this.Options = options;
            // Mode starts from the options and decides, through IsListed, which projects are
            // shown. Changing it takes effect at the next Refresh.
            this.Mode = options.InitialMode;
            this.ProjectAndLibrary = new ProjectAndLibraryViewModel(options, dataAccess);
            // Subscribed here and removed in Dispose, which also disposes the data access, so the
            // browser owns it.
            this.dataAccess.ItemsChanged += this.OnItemsChanged;
        }

        public BrowserOptions Options { get; }

        public ProjectAndLibraryMode Mode { get; set; }

        public IItemList ItemList => this.itemList;

        public IDataAccess DataAccess => this.dataAccess;

        public IProjectAndLibraryViewModel ProjectAndLibrary { get; }

        /// <summary>
        /// Selects the project and library first, then looks for the row by identity among the
        /// current rows. Returns false, with the selection cleared, when the graphic is not listed,
        /// e.g. because it is the source item or its project is excluded by Mode.
        /// </summary>
        public bool SelectItem(LibraryPage identity)
        {
            this.ProjectAndLibrary.SelectItem(identity);
            this.itemList.SelectedItem = this.itemList.Items.FirstOrDefault(i => i.Identity.Equals(identity));
            return this.itemList.SelectedItem != null;
        }

        public async Task Init(IReadOnlyCollection<string> projects, string activeProject)
        {
            // The data access is initialised before the projects are stored, so Refresh sees the
            // new graph and the new project set together.
            await this.dataAccess.Init(projects, activeProject);
            this.projects = projects;
            this.Refresh();
        }

        /// <summary>
        /// Clears only the browser's own state; the data access keeps its graph until its own Reset
        /// or Dispose.
        /// </summary>
        public void Reset()
        {
            this.projects = Array.Empty<string>();
            this.itemList.Items = Array.Empty<IGraphicViewModel>();
        }

        public void Dispose()
        {
            this.dataAccess.ItemsChanged -= this.OnItemsChanged;
            this.dataAccess.Dispose();
        }

        /// <summary>
        /// Classifies the project as the active one, a built-in one, or neither, and tests the
        /// matching flag of Mode. E.g. Projects (16|1|2|4) lists all three kinds, Current (1) lists
        /// only the active project, and DeviceOnly (2048) has none of the three bits and lists
        /// nothing. A project that is both active and built-in is listed under either flag.
        /// </summary>
        private bool IsListed(string project)
        {
            var isCurrent = string.Equals(project, this.dataAccess.ActiveProject, StringComparison.OrdinalIgnoreCase);
            var isSystem = this.dataAccess.IsSystemProject(project);
            return (this.Mode.HasFlag(ProjectAndLibraryMode.Current) && isCurrent)
                || (this.Mode.HasFlag(ProjectAndLibraryMode.System) && isSystem)
                || (this.Mode.HasFlag(ProjectAndLibraryMode.Shared) && !isCurrent && !isSystem);
        }

        internal void Refresh()
        {
            // Asks for every item of the option's types across all projects and libraries. It
            // keeps those of an Init project that Mode allows, drops the source item, and sorts by
            // page name ignoring case in the current culture. Assigning the list also clears the
            // selection.
            this.itemList.Items = this.dataAccess.GetItems(null, null, false, true, this.Options.ItemTypes)
                .Where(i => this.projects.Contains(i.Page.ProjectName, StringComparer.OrdinalIgnoreCase) && this.IsListed(i.Page.ProjectName) && !i.Page.Equals(this.Options.SourceItem))
                .OrderBy(i => i.Page.PageName, StringComparer.CurrentCultureIgnoreCase)
                .Select(i => (IGraphicViewModel)new GraphicViewModel(i))
                .ToList();
        }

        /// <summary>
        /// Any graph change rebuilds the whole list; the change details are ignored.
        /// </summary>
        private void OnItemsChanged(object sender, LibraryGraphChangeEventArgs e) => this.Refresh();
    }
}
