using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using JaldeMex.Common.FileWatcher;
using JaldeMex.Graphics.Analyzer;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Model;
using JaldeMex.SCADASystem;

namespace JaldeMex.Graphics.Browser
{
    public enum BrowserType
    {
        GraphicBrowser,
        CdaTreeBrowser,
        IndustrialGraphics,
        TorlerenGraphics,
    }

    public enum FilterType
    {
        Automatic,
        Graphic,
        All,
        None,
        Name,
        Device,
        BrowseControlsDefault,
        CompareToMajorVersion,
        GenieLibraryType,
        GenieReferencedy,
        SymbolReferencedy,
        NonSuperGenieOnly,
        SuperGenieOnly,
        PanelType,
        TemplateType,
    }

    public enum DetailsModeColumn
    {
        Name,
        Description,
        ChildDependencies,
        CreationTime,
        CreationTimeAgo,
        Device,
        Device3rdParty,
        DisplayPath,
        FileName,
        GraphicType,
        ItemState,
        ModificationTime,
        ModificationTimeAgo,
        Path,
        Project,
        ShowDescriptionColumn,
        ShowFolderColumn,
        ShowHeightColumn,
        ShowIncludeModesColumn,
        ShowIsSuperGenieColumn,
        ShowModifiedByColumn,
        ShowModifiedDateColumn,
        ShowNotesColumn,
        ShowProjectColumn,
        ShowRequiresProjectNameColumn,
        ShowWidthColumn,
        Type,
    }

    /// <summary>Which projects the browser lists: the active project's own, the system (built-in) projects, the other included ones.</summary>
    [Flags]
    public enum ProjectAndLibraryMode
    {
        None = 0,
        Current = 1,
        System = 2,
        Shared = 4,

        // The browsing modes below list the current project (and, for the wider ones, all projects) besides their own bit.
        Project = 8 | Current,
        Projects = 16 | Current | System | Shared,
        Library = 32 | Current,
        Libraries = 64 | Current | System | Shared,
        SingleProject = 128 | Current,
        SingleLibrary = 256 | Current,
        ProjectOnly = 512 | Current,
        LibraryOnly = 1024 | Current,
        DeviceOnly = 2048,
        ProjectAndDevice = 4096 | Current,
    }

    public sealed class DspSymGeniesChangedEventArgs : EventArgs
    {
    }

    public sealed class BrowserOptions
    {
        public IList<GraphicType> ItemTypes { get; } = new List<GraphicType>();

        public ProjectAndLibraryMode InitialMode { get; set; } = ProjectAndLibraryMode.Current;

        public IList<ProjectAndLibraryMode> AllowedModes { get; } = new List<ProjectAndLibraryMode>();

        public bool ExcludeSystemProjectsByDefault { get; set; }

        public bool IndicateEmptyProjectsAndLibraries { get; set; }

        public IList<FilterType> FilterTypes { get; } = new List<FilterType>();

        /// <summary>The graphic the browser is opened from; it is not listed.</summary>
        public LibraryPage SourceItem { get; set; }

        public IList<DetailsModeColumn> DetailsModeColumns { get; } = new List<DetailsModeColumn>();

        public IDictionary<DetailsModeColumn, double> DetailsModeColumnWidths { get; } = new Dictionary<DetailsModeColumn, double>();

        // Kept as int (Extended by default: the browsers open and delete several items) so that the class loads where WPF is absent.
        private int selectionMode = (int)SelectionMode.Extended;

        public SelectionMode SelectionMode
        {
            get { return (SelectionMode)this.selectionMode; }
            set { this.selectionMode = (int)value; }
        }

        /// <summary>Runs when an item is opened (double-clicked).</summary>
        public ICommand OpenCommand { get; set; }

        /// <summary>Runs when the selected graphics are deleted.</summary>
        public ICommand DeleteCommand { get; set; }

        /// <summary>Runs when the selected library is deleted.</summary>
        public ICommand DeleteLibraryCommand { get; set; }
    }

    /// <summary>The graphics of the projects of a library graph, for browsing.</summary>
    public interface IDataAccess : IDisposable
    {
        event EventHandler<LibraryGraphChangeEventArgs> ItemsChanged;

        event EventHandler<DspSymGeniesChangedEventArgs> DspSymGeniesChanged;

        event EventHandler ContentTypesChanged;

        bool IsReady { get; }

        string ActiveProject { get; }

        IEnumerable<string> ContentTypes { get; }

        Task Init(IReadOnlyCollection<string> projects, string activeProject);

        void Reset();

        IEnumerable<string> GetProjects(string library, bool excludeSystemProjects);

        bool IsSystemProject(string project);

        IEnumerable<string> GetLibraries(string project, bool excludeSystemProjects);

        IEnumerable<ILibraryItem> GetItems(string project, string library, bool excludeSystemProjects, bool includeChildLibraries, IList<GraphicType> itemTypes);

        IEnumerable<ILibraryItem> GetAllItems();

        bool IsItemMatch(ILibraryItem item, string project, string library, bool excludeSystemProjects, bool includeChildLibraries, IList<GraphicType> itemTypes);

        bool IsDspSymGenie(LibraryPage identity);

        bool IsDuplicateItem(ILibraryItem item);
    }

    public interface IGraphicViewModel
    {
        LibraryPage Identity { get; }

        string Name { get; }
    }

    public interface IItemList : INotifyPropertyChanged
    {
        IReadOnlyList<IGraphicViewModel> Items { get; }

        IReadOnlyList<IItemViewModel> SelectedItems { get; set; }

        /// <summary>Selects just this item (null clears the selection).</summary>
        object SelectedItem { get; set; }
    }

    public interface IBrowserViewModel : IDisposable
    {
        BrowserOptions Options { get; }

        IItemList ItemList { get; }

        IDataAccess DataAccess { get; }

        IProjectAndLibraryViewModel ProjectAndLibrary { get; }

        /// <summary>Selects the graphic (and its project and library); false when the graphic is not listed.</summary>
        bool SelectItem(LibraryPage identity);

        Task Init(IReadOnlyCollection<string> projects, string activeProject);

        void Reset();
    }

    public interface IBrowserViewModelFactory
    {
        IDataAccess CreateDataAccess(ISystem system, IGalaxyRepositoryFactory repositoryFactory, IFileWatcherFactory fileWatcherFactory,
            IList<string> builtInProjects, Encoding encoding, BrowserType browserType);

        /// <param name="fileWatcherFactory">Not used by the graphic browser (null).</param>
        IBrowserViewModel CreateBrowser(IDataAccess dataAccess, ISystem system, IGalaxyRepositoryFactory repositoryFactory,
            IFileWatcherFactory fileWatcherFactory, Encoding encoding, BrowserOptions options);
    }
}
