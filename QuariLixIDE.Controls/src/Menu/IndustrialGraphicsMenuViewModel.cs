using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.DocumentService;
using JaldeMex.ValraRio.Services.EventAggregator;
using JaldeMex.Common;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.Language;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.Common.Util;
using JaldeMex.Graphics.Analyzer;
using JaldeMex.Graphics.Browser;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Model;
using JaldeMex.SCADASystem;
using static JaldeMex.Common.ThrowHelper.ThrowHelper;
using static JaldeMex.Common.Util.DispatcherHelper;

using IDataAccess = JaldeMex.Graphics.Browser.IDataAccess;

namespace JaldeMex.ValraRio.Controls.Menu
{
    /// <summary>
    /// Interface for the Industrial Graphics Menu
    /// </summary>
    public interface IIndustrialGraphicsMenuViewModel
    {
        /// <summary>
        /// Gets or sets the document associated with the Industrial Graphics Menu
        /// </summary>
        IDocument Document { get; set; }

        /// <summary>
        /// Gets the <see cref="INamingService" /> that controls menu item naming
        /// </summary>
        ///
        /// <value>
        /// The naming service instance.
        /// </value>
        INamingService NamingService { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the Industrial Graphics Menu has been changed
        /// </summary>
        bool IsDirty { get; set; }

        /// <summary>
        /// Gets or sets the current highest offset user id for the Industrial Graphics Menu
        /// </summary>
        int CurrentHighestModelId { get; set; }

        IIndustrialGraphicsMenuTreeNodeViewModelFactory GraphicsMenuTreeNodeViewModelFactory { get; }

        bool IsPageValid(string pageName);
    }
    /// <summary>
    /// Navigatable VM for the Industrial Graphics Menu control
    /// </summary>
    ///
    /// <remarks>
    /// This view model interfaces with all the underlying methods of the Industrial Graphics Menu control.
    /// </remarks>
    public class IndustrialGraphicsMenuViewModel : NavigatableViewModelBase, IIndustrialGraphicsMenuViewModel, IPropertyGridHost, IDisposable
    {
        private const int MaximumBranchLevel = 9;
        private const int MaximumItemLevel = 10;

        private readonly IDocumentManager documentManager;
        private readonly IGalaxyRepositoryFactory repositoryFactory;
        private readonly TaskCompletionSource<bool> initializeComplete = new TaskCompletionSource<bool>();
        private readonly Lazy<INamingService> namingService = new Lazy<INamingService>(
            () => {
                return new IndustrialGraphicsMenuNamingService(n => true);
            }
        );

        private int workInProgressCount;
        private int thumbnailLoadInProgressCount;
        private string activeProjectName;
        private IEnumerable<IIndustrialGraphicsMenuTreeNodeViewModel> selectedNodes;
        private IIndustrialGraphicsMenuItemViewModel singleSelectedItem;
        private string renameNodePath;
        private string selectNodePath;
        private IBrowserViewModel browser;
        private AvailableProjectsArgs projects;
        private JsonDocument document;
        private IIndustrialGraphicsMenuTreeNodeViewModel rootNode;
        private bool isPageSelectButtonCenterStage;
        private string targetPagePaneInstructions;
        private string targetPagePaneErrorMessage;
        private byte[] thumbnail;
        private int defaultBranchNameCounter;
        private int defaultItemNameCounter;
        private HashSet<string> monitoredPageEventsAddDeleteRename;
        private bool isDocumentAvailable;
        private IndustrialGraphicsMenuListPagesDialog selectPageDialog;

        /// <summary>
        /// Initializes a new instance of the <see cref="IndustrialGraphicsMenuViewModel"/> class
        /// </summary>
        /// <param name="serviceProvider">serviceProvider instance</param>
        public IndustrialGraphicsMenuViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            JaldeMex.Common.ThrowHelper.ThrowHelper.ThrowIfArgumentNull(serviceProvider, nameof(serviceProvider));

            this.ServiceProvider = serviceProvider;
            this.AsbClientManager = ServiceProvider.GetService(typeof(IAsbClientManager)) as IAsbClientManager;
            ThrowInvalidOperation(AsbClientManager == null, "ServiceProvider has no IAsbClientManager");

            this.repositoryFactory = AsbClientManager.GalaxyRepositoryFactory;
            JaldeMex.Common.ThrowHelper.ThrowHelper.ThrowIfArgumentNull(
                this.repositoryFactory,
                "ServiceProvider has no IGalaxyRepositoryFactory");

            var documentService = (IDocumentService)ServiceProvider.GetService(typeof(IDocumentService));
            ThrowInvalidOperation(documentService == null, "ServiceProvider has no IDocumentService");

            var eventAggregator = (IEventAggregatorService)ServiceProvider.GetService(typeof(IEventAggregatorService));
            ThrowInvalidOperation(eventAggregator == null, "ServiceProvider has no IEventAggregatorService");

            this.DialogService = (IDialogService)ServiceProvider.GetService(typeof(IDialogService));
            ThrowInvalidOperation(this.DialogService == null, "ServiceProvider has no IDialogService");

            this.documentManager =
                serviceProvider.GetService(typeof(IDocumentManager)) as IDocumentManager;
            JaldeMex.Common.ThrowHelper.ThrowHelper.ThrowIfArgumentNull(this.documentManager, "documentManger");

            var availableProjectsViewModelFactory =
                new AvailableProjectsViewModelFactory(AsbClientManager, eventAggregator, documentService);

            this.GraphicsMenuTreeNodeViewModelFactory = new IndustrialGraphicsMenuTreeNodeViewModelFactory(this);
            this.monitoredPageEventsAddDeleteRename = new HashSet<string>();
            this.AvailableProjects = availableProjectsViewModelFactory.Create(ContentUri);

            this.documentManager.DocumentClosed += this.OnDocumentManagerDocumentClosed;

            this.RootNode = new IndustrialGraphicsMenuRootViewModel(this);
            this.RootNode.Children.Add(new IndustrialGraphicsMenuHomeViewModel(this));

            this.SaveCommand = EntityDocumentHelper.GetSaveCommand(() => this.Document, this.documentManager, this.DialogService);
            this.DiscardCommand = EntityDocumentHelper.GetDiscardCommand(() => this.Document, this.documentManager, this.DialogService);

            this.AddCommand = new RelayCommand(
                () =>
                {
                    var newNode =
                        new IndustrialGraphicsMenuItemViewModel(
                            this,
                            string.Format(
                                Resources.IndustrialGraphicsMenu_NewItemName,
                                ++this.defaultItemNameCounter));

                    // With nothing selected, the new node goes under or after Children[0], which
                    // is the Home node.
                    var selectedNode = this.SelectedNodes?.FirstOrDefault() ?? this.RootNode.Children[0];
                    AddNode(selectedNode, newNode);
                    this.RenameItem(newNode);
                },
                () => this.isDocumentAvailable
                    && this.SelectedNodeDepth <= MaximumItemLevel
                    && this.SelectedNodes.Count() < 2);

            this.RemoveCommand = new RelayCommand(
                () =>
                {
                    var removableNodes =
                        this.SelectedNodes.Where(n => n.CanRemove).ToList();

                    // A second copy is taken because the walk consumes it, while the first copy
                    // still lists every node to remove.
                    var nodesToRemove = removableNodes.ToList();

                    IIndustrialGraphicsMenuTreeNodeViewModel lastNodeToRemove = null;
                    // The walk runs in tree order and stops at the last selected node, so
                    // selection moves on from the lowest removed node and not from the first one
                    // the user picked.
                    this.RootNode.Visit<IndustrialGraphicsMenuTreeNodeBaseViewModel>(
                        n =>
                        {
                            if (nodesToRemove.Contains(n))
                            {
                                lastNodeToRemove = n;
                                nodesToRemove.Remove(n);
                                if (!nodesToRemove.Any())
                                {
                                    return false;
                                }
                            }

                            return true;
                        }, visitParentAfterChildren: false, depthFirst: true);

                    // The next node is worked out before anything is removed, while the node still
                    // has its parent and siblings.
                    var nodeForSelection = lastNodeToRemove?.GetNextNodeForSelection();

                    foreach (var n in removableNodes)
                    {
                        RemoveNode(n);
                    }

                    this.SelectItem(nodeForSelection);
                },
                () => this.isDocumentAvailable && this.SelectedNodes.Any(n => n.CanRemove));

            this.RenameCommand = new RelayCommand(
                () =>
                {
                    var node = this.SelectedNodes.First();
                    this.RenameItem(node);
                },
                () => this.isDocumentAvailable
                    && this.SelectedNodes.Count() == 1
                    && this.SelectedNodes.First().CanRename);

            this.AddBranchCommand = new RelayCommand(
                () =>
                {
                    var newNode =
                        new IndustrialGraphicsMenuBranchViewModel(
                            this,
                            string.Format(
                                Resources.IndustrialGraphicsMenu_NewBranchName,
                                ++this.defaultBranchNameCounter));

                    var selectedNode = this.SelectedNodes?.FirstOrDefault() ?? this.RootNode.Children[0];
                    AddNode(selectedNode, newNode);
                    this.RenameItem(newNode);
                },
                () =>
                {
                    var selectedNode = this.SelectedNodes?.FirstOrDefault() ?? this.RootNode.Children[0];

                    // A null SelectedNodes makes the lifted comparison false, so the command is
                    // disabled.
                    if (this.isDocumentAvailable
                    && this.SelectedNodes?.Count() < 2)
                    {
                        // A branch selection nests the new branch inside it, so its depth must be
                        // below the branch limit; a leaf places the new branch beside it at the
                        // same depth, which is checked against the item limit.
                        return (this.SelectedNodeDepth < MaximumBranchLevel && selectedNode.CanHaveChildren)
                                || (this.SelectedNodeDepth < MaximumItemLevel && !selectedNode.CanHaveChildren);
                    }

                    return false;
                });

            this.OpenSelectPageDlgCommand = new RelayCommand(
                () =>
                {
                    var item = this.FirstSelectedItem;
                    this.selectPageDialog = new IndustrialGraphicsMenuListPagesDialog(this.browser, item.PageName);
                    string dialogResult = this.DialogService.DisplayModalDialog(this.selectPageDialog);
                    if (string.Equals(dialogResult, "OkButton"))
                    {
                        item.PageName = this.selectPageDialog.SelectedPage;
                    }
                },
                () => this.isDocumentAvailable && this.SingleSelectedItem != null);

            this.ClearItemPageCommand = new RelayCommand(
                () =>
                {
                    var item = this.FirstSelectedItem;
                    item.PageName = string.Empty;
                },
                () => this.isDocumentAvailable && this.SingleSelectedItem != null);

            this.Command = new RelayCommand<string>(
                name =>
                {
                    // The command is looked up by property name through reflection; an unknown
                    // name does nothing.
                    var cmdProp = this.GetType().GetProperty(name);
                    var cmdInvokable = (ICommand)cmdProp?.GetValue(this);
                    cmdInvokable?.Execute(null);
                },
                name => this.isDocumentAvailable);

            this.ActiveProjectName = "<Unset>";

            // This starts as an empty array rather than null, so the can-execute checks that call
            // Count() or Any() do not throw before anything is selected.
            this.selectedNodes = new IndustrialGraphicsMenuTreeNodeBaseViewModel[0];
        }

        /// <summary>
        /// Gets or sets the document associated with the Industrial Graphics Menu
        /// </summary>
        public IDocument Document
        {
            get
            {
                return this.document;
            }

            set
            {
                if (this.document == value)
                {
                    return;
                }

                if (this.document != null)
                {
                    ((System.ComponentModel.INotifyPropertyChanged)this.Document).PropertyChanged -= this.OnDocumentPropertyChanged;
                }

                this.document = (JsonDocument)value;

                if (this.document != null)
                {
                    ((System.ComponentModel.INotifyPropertyChanged)this.Document).PropertyChanged += this.OnDocumentPropertyChanged;
                }

                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets the property grid view model
        /// </summary>
        public PropertyGridViewModel PropertyGridViewModel { get; } = new PropertyGridViewModel();

        /// <summary>
        /// Gets or sets the current highest offset user id for the Industrial Graphics Menu
        /// </summary>
        public int CurrentHighestModelId { get; set; }

        /// <summary>
        /// Gets the <see cref="INamingService" /> that controls menu item naming
        /// </summary>
        ///
        /// <value>
        /// The naming service instance.
        /// </value>
        public INamingService NamingService => this.namingService.Value;

        /// <summary>
        /// Gets or sets a value indicating whether the Industrial Graphics Menu has been changed
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return this.Document?.IsDirty ?? false;
            }

            set
            {
                if (this.Document != null)
                {
                    this.Document.IsDirty = value;
                }
            }
        }

        /// <summary>
        /// Gets the root tree node view model representing the industrial graphics menu
        /// </summary>
        public IIndustrialGraphicsMenuTreeNodeViewModel RootNode
        {
            get
            {
                return this.rootNode;
            }

            private set
            {
                this.SetProperty(ref this.rootNode, value);
            }
        }

        /// <summary>
        /// Gets the graphics browser view model
        /// </summary>
        public IBrowserViewModel Browser
        {
            get
            {
                return this.browser;
            }

            private set
            {
                this.SetProperty(ref this.browser, value);
            }
        }

        /// <summary>
        /// Gets or sets the options used to configure the graphics browser.
        /// </summary>
        public BrowserOptions Options { get; set; }

        /// <summary>
        /// Gets the active project name
        /// </summary>
        public string ActiveProjectName
        {
            get
            {
                return this.activeProjectName;
            }

            private set
            {
                this.SetProperty(ref this.activeProjectName, value);
            }
        }

        /// <summary>
        /// Gets or sets the path of a tree view node to start renaming
        /// </summary>
        public string RenameNodePath
        {
            get
            {
                return this.renameNodePath;
            }

            set
            {
                this.SetProperty(ref this.renameNodePath, value);
            }
        }

        /// <summary>
        /// Gets or sets the path of the tree view node to select
        /// </summary>
        public string SelectNodePath
        {
            get
            {
                return this.selectNodePath;
            }

            set
            {
                this.SetProperty(ref this.selectNodePath, value);
            }
        }

        /// <summary>
        /// Gets the command to save the Industrial Graphic Menu
        /// </summary>
        public ICommand SaveCommand { get; private set; }

        /// <summary>
        /// Gets the command to discard changes to the Industrial Graphics Menu
        /// </summary>
        public ICommand DiscardCommand { get; private set; }

        /// <summary>
        /// Gets the command to add an item
        /// </summary>
        public ICommand AddCommand { get; private set; }

        /// <summary>
        /// Gets the command to remove the selected item(s) and all of it's children
        /// </summary>
        public ICommand RemoveCommand { get; private set; }

        /// <summary>
        /// Gets the command to rename the selected item and its branches
        /// </summary>
        public ICommand RenameCommand { get; private set; }

        /// <summary>
        /// Gets the command to add a branch
        /// </summary>
        public ICommand AddBranchCommand { get; private set; }

        /// <summary>
        /// Gets a Command to open the menu page select dialog.
        /// </summary>
        public ICommand OpenSelectPageDlgCommand { get; private set; }

        /// <summary>
        /// Gets a command to clear the page field of a menu item.
        /// </summary>
        public ICommand ClearItemPageCommand { get; private set; }

        /// <summary>
        /// Gets a command that can be used to invoke commands by name from a 'read only' view/xaml
        /// </summary>
        public ICommand Command { get; private set; }

        /// <inheritdoc />
        public virtual string EmptyPropertyGridMessage
        {
            get { return string.Empty; }
        }

        /// <inheritdoc />
        public virtual bool ShowPropertyGrid
        {
            get { return true; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the document has been loaded.
        /// </summary>
        public bool IsDocumentAvailable
        {
            get { return this.isDocumentAvailable; }
            set { this.SetProperty(ref this.isDocumentAvailable, value); }
        }

        /// <summary>
        /// Gets a value indicating whether the Industrial Graphics Menu is busy performing tasks.
        /// </summary>
        public bool IsWorkInProgress
        {
            get { return this.workInProgressCount != 0; }
        }

        /// <summary>
        /// Gets a value indicating whether a thumbnail is being loaded.
        /// </summary>
        public bool IsThumbnailLoadInProgress
        {
            get { return this.ThumbnailLoadInProgressCount != 0; }
        }

        /// <summary>
        /// Gets a value indicating whether instructions are being displayed in the target page pane.
        /// </summary>
        public bool IsTargetPagePaneInstructions
        {
            get { return this.TargetPagePaneInstructions != null; }
        }

        /// <summary>
        /// Gets a value indicating whether an error message is being displayed in the target page pane.
        /// </summary>
        public bool IsTargetPagePaneError
        {
            get { return this.TargetPagePaneErrorMessage != null; }
        }

        /// <summary>
        /// Gets the depth of the node that is selected (0 for root, 1 for first level of children, etc...)
        /// </summary>
        public int SelectedNodeDepth
        {
            get { return this.SelectedNodes?.FirstOrDefault()?.Depth ?? 0; }
        }

        /// <summary>
        /// Gets or sets the library items of the model.
        /// </summary>
        public IEnumerable<ILibraryItem> ModelItems { get; set; }

        /// <summary>
        /// Gets the service that creates view models used to represent nodes in the IGM depending on their model representation.
        /// </summary>
        public IIndustrialGraphicsMenuTreeNodeViewModelFactory GraphicsMenuTreeNodeViewModelFactory { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the Page Select Button is at centre stage.
        /// </summary>
        /// <remarks>
        /// Centre stage is between the top and instructions but in the same position as a preview would be.
        /// </remarks>
        public bool IsPageSelectButtonCenterStage
        {
            get
            {
                return this.isPageSelectButtonCenterStage;
            }

            set
            {
                this.SetProperty(ref this.isPageSelectButtonCenterStage, value);
            }
        }

        /// <summary>
        /// Gets or sets a message to display in the target page pane's instructions region.
        /// </summary>
        public string TargetPagePaneInstructions
        {
            get
            {
                return this.targetPagePaneInstructions;
            }

            set
            {
                if (this.SetProperty(ref this.targetPagePaneInstructions, value))
                {
                    this.OnPropertyChanged("IsTargetPagePaneInstructions");
                }
            }
        }

        /// <summary>
        /// Gets or sets a message to display in the target page pane's error region.
        /// </summary>
        public string TargetPagePaneErrorMessage
        {
            get
            {
                return this.targetPagePaneErrorMessage;
            }

            set
            {
                if (this.SetProperty(ref this.targetPagePaneErrorMessage, value))
                {
                    this.OnPropertyChanged("IsTargetPagePaneError");
                }
            }
        }

        /// <summary>
        /// Gets or sets the bitmap to display in the target page pane's preview region.
        /// </summary>
        public byte[] Thumbnail
        {
            get
            {
                return this.thumbnail;
            }

            set
            {
                if (this.SetProperty(ref this.thumbnail, value))
                {
                    // A loaded image replaces any instructions or error text in the pane; a null
                    // leaves them as they are, for the caller to set.
                    if (value != null)
                    {
                        this.TargetPagePaneErrorMessage = null;
                        this.TargetPagePaneInstructions = null;
                        this.IsPageSelectButtonCenterStage = false;
                    }
                }
            }
        }

        /// <summary>
        /// Gets a task that signals when the view model has completed initializing throughout the menu definition and current project.
        /// </summary>
        internal Task InitializationComplete
                => this.initializeComplete.Task;

        /// <summary>
        /// Gets or sets the <see cref="IIndustrialGraphicsMenuTreeNodeViewModel"/> instances that are currently selected
        /// </summary>
        internal IEnumerable<IIndustrialGraphicsMenuTreeNodeViewModel> SelectedNodes
        {
            get
            {
                return this.selectedNodes;
            }

            set
            {
                this.SetProperty(ref this.selectedNodes, value);
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="IIndustrialGraphicsMenuItemViewModel"/> instance that is selected, or <c>null</c> if its not selected or many items are selected
        /// </summary>
        internal IIndustrialGraphicsMenuItemViewModel SingleSelectedItem
        {
            get
            {
                return this.singleSelectedItem;
            }

            set
            {
                if (this.singleSelectedItem == value)
                {
                    return;
                }

                if (this.singleSelectedItem != null)
                {
                    this.SingleSelectedItem.PropertyChanged -= this.SingleSelectedItemPropertyChanged;
                }

                this.singleSelectedItem = value;

                if (this.singleSelectedItem != null)
                {
                    this.SingleSelectedItem.PropertyChanged += this.SingleSelectedItemPropertyChanged;
                }

                this.OnPropertyChanged();

                this.PropertyGridViewModel.PreSelectedObjects = new[] { this.singleSelectedItem };
            }
        }

        /// <summary>
        /// Gets the first <see cref="IndustrialGraphicsMenuItemViewModel"/> of any items that are currently selected
        /// </summary>
        internal IIndustrialGraphicsMenuItemViewModel FirstSelectedItem
        {
            get
            {
                return this.SelectedNodes.OfType<IIndustrialGraphicsMenuItemViewModel>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Gets the dialog service
        /// </summary>
        protected IDialogService DialogService { get; }

        /// <summary>
        /// Gets the service used to retrieve the projects available
        /// </summary>
        protected IAvailableProjectsViewModel AvailableProjects { get; }

        /// <summary>
        /// Gets or sets the number of tasks that this view model is currently working on
        /// </summary>
        protected int WorkInProgressCount
        {
            get
            {
                return this.workInProgressCount;
            }

            set
            {
                this.workInProgressCount = value;

                this.OnPropertyChanged("IsWorkInProgress");
            }
        }

        /// <summary>
        /// Gets or sets the number of thumbnails that are currently being loaded.
        /// </summary>
        protected int ThumbnailLoadInProgressCount
        {
            get
            {
                return this.thumbnailLoadInProgressCount;
            }

            set
            {
                this.thumbnailLoadInProgressCount = value;

                this.OnPropertyChanged("IsThumbnailLoadInProgress");
            }
        }

        /// <summary>
        /// Gets the <see cref="IAsbClientManager"/> instance to use
        /// </summary>
        protected IAsbClientManager AsbClientManager { get; }

        /// <summary>
        /// Gets the service provider instance to use
        /// </summary>
        private IServiceProvider ServiceProvider { get; }

        /// <inheritdoc />
        void IPropertyGridHost.SetDirty()
        { /*  We don't care about dirty when deployed and we use IDocument.IsDirty in non-deployed mode. */ }

        /// <inheritdoc />
        System.Resources.ResourceManager IPropertyGridHost.GetResourceManager(System.Type type)
            => Resources.ResourceManager;

        /// <summary>
        /// Releases all resources used by this <see cref="IndustrialGraphicsMenuViewModel"/> instance
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sets the properties that control the associated Target Page Pane.
        /// </summary>
        ///
        /// <exception cref="InvalidOperationException">Thrown when a call is made out of context such as without graphics browser initialized or when the PageName is not valid.</exception>
        ///
        /// <param name="item">Item associated with the Target Page Pane.</param>
        ///
        /// <returns>A task </returns>
        public async Task SetPreviewPaneContents(IIndustrialGraphicsMenuItemViewModel item)
        {
            if (item == null)
            {
                // Clear page status messages and preview target page.
                this.Thumbnail = null;
                this.IsPageSelectButtonCenterStage = false;
                this.TargetPagePaneInstructions = Resources.IndustrialGraphicsMenuTargetPagePaneInstructions_BranchSelected;
                return;
            }

            if (string.IsNullOrEmpty(item.PageName))
            {
                this.Thumbnail = null;
                this.IsPageSelectButtonCenterStage = true;
                this.TargetPagePaneErrorMessage = null;
                this.TargetPagePaneInstructions = Resources.IndustrialGraphicsMenuTargetPagePaneInstructions_PageUnassigned;
                return;
            }

            // A null thumbnail here means the page was not found or has no image, which leads to
            // the error message below.
            this.Thumbnail = await this.GetThumbnailAsync(item.PageName);
            this.IsPageSelectButtonCenterStage = false;
            if (this.Thumbnail != null)
            {
                this.TargetPagePaneInstructions = null;
                return;
            }

            var errorMessageFormat = Resources.IndustrialGraphicsMenuTargetPagePaneErrorMessage_PageUnavailable;
            this.TargetPagePaneErrorMessage = string.Format(errorMessageFormat, item.PageName);
            this.TargetPagePaneInstructions = Resources.IndustrialGraphicsMenuTargetPagePaneInstructions_PageUnavailable;
        }

        /// <summary>
        /// Controls graphic page preview contents and displaying either single item properties or instructions.
        /// </summary>
        ///
        /// <exception cref="InvalidOperationException">Thrown when a call is made without a graphics browser being initialized.</exception>
        ///
        /// <param name="nodes">Nodes to select</param>
        ///
        /// <returns>A Task</returns>
        public async Task SetSelectedNodes(IEnumerable<IIndustrialGraphicsMenuTreeNodeViewModel> nodes)
        {
            this.SelectedNodes = nodes;
            this.TargetPagePaneErrorMessage = null;
            // Only a single selection shows a preview; for several nodes, FirstSelectedItem is
            // null for a single branch, which SetPreviewPaneContents handles.
            if (nodes.Count() == 1)
            {
                var item = this.FirstSelectedItem;
                this.SingleSelectedItem = item;
                await this.SetPreviewPaneContents(item);
            }
            else
            {
                this.SingleSelectedItem = null;
                this.Thumbnail = null;
                this.IsPageSelectButtonCenterStage = false;
                this.TargetPagePaneInstructions = Resources.IndustrialGraphicsMenuTargetPagePaneInstructions_SelectSingleItem;
            }
        }

        /// <summary>
        /// Determines whether a page with the given name is known to the graphics browser.
        /// </summary>
        ///
        /// <param name="pageName">Name of the page to check.</param>
        ///
        /// <returns>True if the page exists; otherwise false.</returns>
        public bool IsPageValid(string pageName)
        {
            if (string.IsNullOrWhiteSpace(pageName))
            {
                return false;
            }

            ILibraryItem libraryItem = this.Browser?.DataAccess.GetAllItems().FirstOrDefault(li => string.Equals(li.Page.PageName, pageName, StringComparison.InvariantCultureIgnoreCase));
            return libraryItem != null;
        }

        /// <summary>
        /// Disposes <see cref="IndustrialGraphicsMenuViewModel"/> resources.
        /// </summary>
        ///
        /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The handler is detached from the document manager first, so a close event cannot
                // reach an object that is being disposed.
                this.documentManager.DocumentClosed -= this.OnDocumentManagerDocumentClosed;

                if (this.Document != null)
                {
                    ((System.ComponentModel.INotifyPropertyChanged)this.Document).PropertyChanged -= this.OnDocumentPropertyChanged;
                    this.Document = null;
                }

                this.StopMonitoringGraphics();
                this.monitoredPageEventsAddDeleteRename.Clear();
            }
        }

        /// <inheritdoc />
        protected override async Task<bool> OnInitializeAsync()
        {
            this.WorkInProgressCount++;
            try
            {
                var availableProjectNamesOld = this.projects?.AvailableProjects ?? new string[0];

                this.projects = await this.AvailableProjects.GetProjectsAsync();

                this.ActiveProjectName = this.projects.MainProject;

                var isDocumentChanged = false;

                if (this.Document == null)
                {
                    // The id counter is reset before a new document loads, and
                    // InitializeNodeViewModelFromModel moves it on past the highest id the model
                    // holds.
                    IndustrialGraphicsMenuNode.SetCurrentId(0);
                    var newDocument = await this.documentManager.OpenDocument(this.ContentUri, null, default);
                    // This compare must run before the assignment below; once Document is replaced
                    // it would always be false.
                    isDocumentChanged = newDocument != this.Document;
                    this.Document = newDocument;
                }

                if (this.Browser == null)
                {
                    this.Browser = await this.CreateBrowser();
                }

                // The handler is detached before the browser may be reset, and attached again
                // below, so it is never attached twice.
                this.StopMonitoringGraphics();

                if (this.Document != null)
                {
                    // The pattern variable shadows the RootNode property; it holds the document's
                    // model and not the tree view model.
                    if (document.Content is IndustrialGraphicsMenuNode rootNode)
                    {
                        this.Document.Identity.Name = Resources.IndustrialGraphicsMenuViewModel_IndustrialGraphics_Menu;
                        // The page sets are rebuilt only when the project list or the document has
                        // changed; otherwise pending page events are kept.
                        if (!availableProjectNamesOld.SequenceEqual(this.projects.AvailableProjects) || isDocumentChanged)
                        {
                            this.monitoredPageEventsAddDeleteRename.Clear();

                            // Pages of projects that were removed are read before Reset, while the
                            // browser still knows them.
                            var deletedProjectNames = availableProjectNamesOld.Except(this.projects.AvailableProjects);
                            var deletedProjectItems = deletedProjectNames.SelectMany(deletedProject =>
                                this.Browser.DataAccess
                                    .GetItems(deletedProject, "*", true, false, new[] { GraphicType.Page })
                                    .Select(li => li.Page.PageName));
                            this.monitoredPageEventsAddDeleteRename.AddRange(deletedProjectItems);

                            this.Browser.Reset();
                            await this.Browser.Init(this.projects.AvailableProjects, this.projects.MainProject);

                            // Pages of added projects can only be listed after Init has loaded
                            // them.
                            var addedProjectNames = this.projects.AvailableProjects.Except(availableProjectNamesOld);
                            var addedProjectItems = addedProjectNames.SelectMany(addedProject =>
                                this.Browser.DataAccess
                                    .GetItems(addedProject, "*", true, false, new[] { GraphicType.Page })
                                    .Select(li => li.Page.PageName));
                            this.monitoredPageEventsAddDeleteRename.AddRange(addedProjectItems);
                        }

                        this.InitializeNodeViewModelFromModel(rootNode);
                    }
                }

                // TrySetResult is used because initialization can run more than once, and only the
                // first call completes the task.
                this.initializeComplete.TrySetResult(true);
                this.StartMonitoringGraphics();
            }
            finally
            {
                this.WorkInProgressCount--;
            }

            return true;
        }

        /// <inheritdoc />
        protected override void OnRegisterCommands()
        {
            this.CommandManager
                .AddSimpleCommand(this.SaveCommand, ControlsModule.UIProvider.GetUI("Save"))
                .AddSimpleCommand(this.DiscardCommand, ControlsModule.UIProvider.GetUI("Discard"))
                .BeginCommandGroup()
                .AddSimpleCommand(this.AddBranchCommand, ControlsModule.UIProvider.GetUI("IndustrialGraphicsMenuAddBranch"))
                .AddSimpleCommand(this.AddCommand, ControlsModule.UIProvider.GetUI("IndustrialGraphicsMenuAdd"))
                .AddSimpleCommand(this.RenameCommand, ControlsModule.UIProvider.GetUI("IndustrialGraphicsMenuRename"))
                .AddSimpleCommand(this.RemoveCommand, ControlsModule.UIProvider.GetUI("IndustrialGraphicsMenuRemove"));
        }

        /// <summary>
        /// This method adds a node to the selected node
        /// </summary>
        /// <param name="selectedNode">selected node</param>
        /// <param name="nodeToAdd">node to add</param>
        private static void AddNode(
            IIndustrialGraphicsMenuTreeNodeViewModel selectedNode,
            IIndustrialGraphicsMenuTreeNodeViewModel nodeToAdd)
        {
            if (selectedNode.CanHaveChildren)
            {
                selectedNode.Children.Add(nodeToAdd);
            }
            else
            {
                var collection = selectedNode.Parent?.Children;
                // Without a parent, nothing is inserted; a leaf node gets its new sibling right
                // after itself.
                collection?.Insert(collection.IndexOf(selectedNode) + 1, nodeToAdd);
            }
        }

        /// <summary>
        /// Removes a node from the tree view.
        /// </summary>
        ///
        /// <param name="nodeToRemove">Node to be removed.</param>
        private static void RemoveNode(IIndustrialGraphicsMenuTreeNodeViewModel nodeToRemove)
        {
            var parentCollection = nodeToRemove?.Parent?.Children;
            parentCollection?.Remove(nodeToRemove);
        }

        private void OnDocumentManagerDocumentClosed(object sender, DocumentEventArgs e)
        {
            // Close events for other documents are ignored.
            if (e.Document != this.Document)
            {
                return;
            }

            this.StopMonitoringGraphics();
            this.monitoredPageEventsAddDeleteRename.Clear();
            this.Document = null;
        }

        /// <summary>
        /// Creates a new Graphic Browser ViewModel.
        /// </summary>
        ///
        /// <returns>A new IBrowserViewModel instance.</returns>
        private async Task<IBrowserViewModel> CreateBrowser()
        {
            // Create instances of graphics browser's view model and data access
            BrowserViewModelFactory factory = new BrowserViewModelFactory();
            Encoding encoding = new EncodingHelper().GetEncodingForSystemLocale(CodePageType.Primary);
            BrowserOptions options = this.CreateBrowserOptions();
            var system = await this.AsbClientManager.GetSystem();
            IDataAccess dataAccess = factory.CreateDataAccess(system, this.AsbClientManager.GalaxyRepositoryFactory, this.AsbClientManager.FileWatcherFactory, Constants.BuiltInProjects, encoding, BrowserType.CdaTreeBrowser);
            IBrowserViewModel browser = factory.CreateBrowser(dataAccess, system, this.AsbClientManager.GalaxyRepositoryFactory, null, encoding, options);

            // Initialize graphics browser
            await browser.Init(this.projects.AvailableProjects, this.projects.MainProject);
            return browser;
        }

        private BrowserOptions CreateBrowserOptions()
        {
            return new BrowserOptions
            {
                ItemTypes = { GraphicType.Page },
                InitialMode = ProjectAndLibraryMode.Libraries,
                AllowedModes = { ProjectAndLibraryMode.Libraries, ProjectAndLibraryMode.Projects },
                ExcludeSystemProjectsByDefault = false,

                // Open command
                SelectionMode = System.Windows.Controls.SelectionMode.Single,
                OpenCommand = new RelayCommand(
                    () =>
                        {
                            if (this.selectPageDialog != null)
                            {
                                // This runs when a page is opened in the browser hosted by the
                                // select-page dialog; it applies the page directly and closes the
                                // dialog.
                                this.FirstSelectedItem.PageName = this.selectPageDialog.SelectedPage;

                                this.selectPageDialog.CloseCommand.Execute(null);
                            }
                        }),

                FilterTypes = { FilterType.All },
                DetailsModeColumns =
                {
                    DetailsModeColumn.Name,
                    DetailsModeColumn.DisplayPath
                },
            };
        }

        /// <summary>
        /// Handles events fired when any document's property changes
        /// </summary>
        private void OnDocumentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Content")
            {
                // Document events can arrive off the UI thread, so tree and command updates are
                // marshalled to the UI.
                CheckBeginInvokeOnUI(
                    () =>
                    {
                        this.ResetSelection();
                        this.InitializeNodeViewModelFromModel((IndustrialGraphicsMenuNode)document.Content);
                        if (this.isDocumentAvailable)
                        {
                            this.SelectItem(this.RootNode.Children[0]);
                        }
                    });
            }

            if (e.PropertyName == "IsDirty")
            {
                CheckBeginInvokeOnUI(() =>
                {
                    this.SaveCommand.RaiseCanExecuteChanged();
                });
            }
        }

        /// <summary>
        /// Handles events when items added/removed/renamed in library.
        /// </summary>
        ///
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event containing changed libraries items.</param>
        private async void DataAccessOnItemsChanged(object sender, LibraryGraphChangeEventArgs e)
        {
            // Add, remove and rename events are only recorded here and applied later in
            // AlignWithGraphicsChanges; modify events reload the thumbnail right away when they
            // affect the selected item's page.
            foreach (var change in e.Changes)
            {
                var pageName = change.Item.Page.PageName;
                switch (change.ChangeType)
                {
                    case LibraryGraphChangeType.Add:
                    case LibraryGraphChangeType.Remove:
                    case LibraryGraphChangeType.Rename:
                        {
                            this.monitoredPageEventsAddDeleteRename.Add(pageName);
                        }

                        break;
                    case LibraryGraphChangeType.Modify:
                        {
                            if (this.singleSelectedItem != null && string.Equals(pageName, this.singleSelectedItem.PageName, StringComparison.CurrentCultureIgnoreCase))
                            {
                                var updatedThumbnail = await this.GetThumbnailAsync(pageName);
                                CheckBeginInvokeOnUI(() => this.Thumbnail = updatedThumbnail);
                            }
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Event handler for single selected item property changed to ensure preview gets updated on lost focus.
        /// </summary>
        private async void SingleSelectedItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PageName")
            {
                await this.SetPreviewPaneContents(this.SingleSelectedItem);
            }
        }

        /// <summary>
        /// Selects an item in the tree with the specified path
        /// </summary>
        /// <param name="node">node</param>
        private void SelectItem(IIndustrialGraphicsMenuTreeNodeViewModel node)
        {
            // Setting the path and then clearing it raises two change notifications, so the view
            // reacts even when the same node is selected twice in a row.
            this.SelectNodePath = node.GetFullyQualifiedNameHierarchy();
            this.SelectNodePath = null;
        }

        /// <summary>
        /// Starts renaming the tree item at the specified path
        /// </summary>
        /// <param name="node">node</param>
        private void RenameItem(IIndustrialGraphicsMenuTreeNodeViewModel node)
        {
            // Setting and clearing the path pulses the notification, so the view starts an edit
            // each time, even for a path it saw before.
            this.RenameNodePath = node.GetFullyQualifiedNameHierarchy();
            this.RenameNodePath = null;
        }

        /// <summary>
        /// Initializes tree nodes from model data for nodes labeled home, root nodes, branches and items.
        /// </summary>
        ///
        /// <param name="model">Model from tree node structure.</param>
        private async void InitializeNodeViewModelFromModel(IndustrialGraphicsMenuNode model)
        {
            // When the tree already represents this model, it is kept and only brought into line
            // with page changes, so expansion and selection are not lost.
            if (this.GraphicsMenuTreeNodeViewModelFactory.IsViewModelForThisModel(this.RootNode, model))
            {
                await this.AlignWithGraphicsChanges();
                return;
            }

            this.IsDocumentAvailable = model != null;
            if (this.IsDocumentAvailable)
            {
                // Building the view models is expected to raise CurrentHighestModelId; the result
                // seeds the node id counter, so new nodes get ids above those already loaded.
                this.CurrentHighestModelId = 0;
                this.RootNode = this.GraphicsMenuTreeNodeViewModelFactory.CreateViewModel(model);
                IndustrialGraphicsMenuNode.SetCurrentId(this.CurrentHighestModelId);
            }
            else
            {
                string label = ControlsModule.UIProvider.GetUI(((IApplicationItem)this.NavigationService.CurrentLocation).CommandName).Label;
                string msg = string.Format(Resources.IndustrialGraphicsMenuReadError_Message);
                NotificationHelper.DisplayNotificationDialog(this.DialogService, msg, label);
                this.RootNode = new IndustrialGraphicsMenuRootViewModel(this);
            }

            // A Home node is always present at index 0; adding it here is not counted as a user
            // edit, so the dirty flag is cleared.
            if (!this.RootNode.Children.OfType<IndustrialGraphicsMenuHomeViewModel>().Any())
            {
                this.RootNode.Children.Insert(0, new IndustrialGraphicsMenuHomeViewModel(this));
                this.IsDirty = false;
            }

            if (this.RootNode is IndustrialGraphicsMenuBranchViewModel rootNodeAsBranch)
            {
                // The counters continue from the highest default number already used, so new
                // default names do not repeat existing ones. For example, if "Branch 3" exists,
                // the next new branch gets 4.
                this.defaultBranchNameCounter =
                    rootNodeAsBranch.GetIndexFromDefaultTreeItems<IndustrialGraphicsMenuBranchViewModel>(
                        string.Format(Resources.IndustrialGraphicsMenu_NewBranchName, @"([0-9]+)"));

                this.defaultItemNameCounter =
                    rootNodeAsBranch.GetIndexFromDefaultTreeItems<IndustrialGraphicsMenuItemViewModel>(
                        string.Format(Resources.IndustrialGraphicsMenu_NewItemName, @"([0-9]+)"));
            }

            if (this.IsDocumentAvailable)
            {
                // Children[0] is always the Home node, so it is selected first.
                this.SelectItem(this.RootNode.Children[0]);
            }
        }

        /// <summary>
        /// Reset the collection of selected nodes.
        /// </summary>
        private void ResetSelection()
        {
            this.SelectedNodes = Enumerable.Empty<IIndustrialGraphicsMenuTreeNodeViewModel>();
        }

        /// <summary>
        /// Gets a bitmap from the current project's galaxy datastore for the associated page.
        /// </summary>
        ///
        /// <param name="pageName">Pages's GRP key.</param>
        ///
        /// <returns>A bitmap created from the large thumbnail of a graphic page.</returns>
        private byte[] GetThumbnail(string pageName)
        {
            if (string.IsNullOrWhiteSpace(pageName))
            {
                return null;
            }

            var libraryItem = this.Browser?.DataAccess.GetAllItems().FirstOrDefault(li => string.Equals(li.Page.PageName, pageName, StringComparison.InvariantCultureIgnoreCase));
            if (libraryItem == null)
            {
                return null;
            }

            IGalaxyRepository galaxyRepository = this.repositoryFactory.GetRepository(libraryItem.Page.ProjectName);
            var objectInfo = galaxyRepository?.GetObjectInfo(pageName);
            if (objectInfo == null)
            {
                return null;
            }

            byte[] bytes = galaxyRepository.GetLargeThumbnail(objectInfo.Id);
            // An empty byte array is treated as no thumbnail, so the pane shows the unavailable
            // message rather than a blank image.
            return bytes != null && bytes.Length == 0 ? null : bytes;
        }

        private async Task<byte[]> GetThumbnailAsync(string pageName)
        {
            this.ThumbnailLoadInProgressCount++;
            // The repository lookup runs on a worker thread; the counter keeps the loading
            // indicator on until the lookup finishes.
            byte[] thumbnail = await Task.Run(() => this.GetThumbnail(pageName));
            this.ThumbnailLoadInProgressCount--;
            return thumbnail;
        }

        private void RefreshPageValidity(HashSet<string> changedPages)
        {
            this.RootNode.Visit<IIndustrialGraphicsMenuItemViewModel>((item) =>
            {
                if (item != null && changedPages.Contains(item.PageName))
                {
                    item.RaisePropertyChange();
                }

                return true;
            }, true, true);
        }

        private void StartMonitoringGraphics()
        {
            this.browser.DataAccess.ItemsChanged += this.DataAccessOnItemsChanged;
        }

        private void StopMonitoringGraphics()
        {
            if (this.browser != null)
            {
                this.browser.DataAccess.ItemsChanged -= this.DataAccessOnItemsChanged;
            }
        }

        private async Task AlignWithGraphicsChanges()
        {
            // Applying the current selection again refreshes the preview pane for the page of the
            // selected item.
            await this.SetSelectedNodes(this.SelectedNodes);

            // Page names gathered from add, remove and rename events, and from projects joining or
            // leaving, are replayed here once; the set is then emptied so each change refreshes
            // validity only once.
            var pageNames = this.monitoredPageEventsAddDeleteRename;
            if (pageNames.Count != 0)
            {
                this.RefreshPageValidity(pageNames);
                pageNames.Clear();
            }
        }
    }
}
