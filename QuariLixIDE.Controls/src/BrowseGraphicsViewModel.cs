/*
 * Holds the shared state and commands for the graphics browsers. The constructor resolves the ASB
 * client manager, document, event and dialog services, builds the available-projects model and
 * subscribes to its project events. OnInitializeAsync creates the SCADA system link and the
 * browser on first use, then loads the project list into the browser and completes
 * InitializationComplete. When the main project or the project list changes, ResetBrowser either
 * reloads the browser at once or marks the model uninitialized so that the next OnInitializeAsync
 * reloads it. Derived classes supply the browser type, the options and the open and delete
 * operations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Windows.Input;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.DocumentService;
using JaldeMex.ValraRio.Services.EventAggregator;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.Language;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.Common.Util;
using JaldeMex.Graphics.Analyzer;
using JaldeMex.Graphics.Model;
using JaldeMex.Graphics.Browser;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls
{
    internal abstract class BrowseGraphicsViewModel : NavigatableViewModelBase, IPropertyGridHost, IDisposable
    {
        private IBrowserViewModel browser;
        private bool isInitialized;
        /// <summary>
        /// This counter backs IsWorkInProgress; every increment below is paired with a decrement
        /// once the awaited work ends.
        /// </summary>
        private int workInProgressCount;
        private bool isReadOnly;
        /// <summary>
        /// ResetBrowser replaces this source, so code that awaits InitializationComplete after a
        /// reset waits for the next full initialization.
        /// </summary>
        private TaskCompletionSource<bool> initializeComplete = new TaskCompletionSource<bool>();
        /// <summary>
        /// Holds a copy of the projects last loaded into the browser; OnProjectsChanged compares
        /// new lists against it.
        /// </summary>
        private IEnumerable<string> currentProjects = Enumerable.Empty<string>();

        protected BrowseGraphicsViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            ThrowHelper.ThrowIfArgumentNull(serviceProvider, "serviceProvider");
            ServiceProvider = serviceProvider;

            // Of the four services, only AsbClientManager and DialogService are kept; the document
            // service and event aggregator are used only to build the projects factory below.
            AsbClientManager = ServiceProvider.GetService(typeof(IAsbClientManager)) as IAsbClientManager;
            ThrowHelper.ThrowInvalidOperation(AsbClientManager == null, "ServiceProvider has no IAsbClientManager");

            var documentService = (IDocumentService)ServiceProvider.GetService(typeof(IDocumentService));
            ThrowHelper.ThrowInvalidOperation(documentService == null, "ServiceProvider has no IDocumentService");

            var eventAggregator = (IEventAggregatorService)ServiceProvider.GetService(typeof(IEventAggregatorService));
            ThrowHelper.ThrowInvalidOperation(eventAggregator == null, "ServiceProvider has no IEventAggregatorService");

            DialogService = (IDialogService)ServiceProvider.GetService(typeof(IDialogService));
            ThrowHelper.ThrowInvalidOperation(DialogService == null, "ServiceProvider has no IDialogService");

            var availableProjectsFactory = new AvailableProjectsViewModelFactory(AsbClientManager, eventAggregator, documentService);
            // The projects model is created for this view's ContentUri, and both of its events can
            // reset the browser.
            AvailableProjects = availableProjectsFactory.Create(ContentUri);
            AvailableProjects.MainProjectChanged += OnMainProjectChanged;
            AvailableProjects.ProjectsChanged += OnProjectsChanged;
        }

        public PropertyGridViewModel PropertyGridViewModel { get; } = new PropertyGridViewModel();

        public IBrowserViewModel Browser
        {
            get { return browser; }
            private set { SetProperty(ref browser, value, "Browser"); }
        }

        public virtual string EmptyPropertyGridMessage => string.Empty;

        public virtual bool ShowPropertyGrid => false;

        public virtual bool ShowUsageDetails => false;

        /// <summary>
        /// This is true while any initialization or reload is running, for example when
        /// OnInitializeAsync and ResetBrowser overlap and the count is 2.
        /// </summary>
        public bool IsWorkInProgress => workInProgressCount != 0;

        public bool IsReadOnly
        {
            get { return isReadOnly; }
            protected set { SetProperty(ref isReadOnly, value, "IsReadOnly"); }
        }

        public ICommand OpenCommand
        {
            get
            {
                return new RelayCommand<IGraphicViewModel>(
                    async item =>
                    {
                        // A null parameter means opening the whole current selection; a list copy
                        // is taken so later selection changes do not affect the loop.
                        IReadOnlyCollection<IGraphicViewModel> items = item == null
                            ? Browser.ItemList.SelectedItems.Cast<IGraphicViewModel>().ToList()
                            : new[] { item };
                        // Items open one after another, and each open is awaited before the next
                        // one starts.
                        foreach (var graphic in items)
                        {
                            await OpenItem(graphic.Identity);
                        }
                    },
                    item => !IsUpdating
                            && (item != null
                                || (Browser.ItemList.SelectedItems?.Count > 0 && Browser.ItemList.SelectedItems.Count <= 20)));
            }
        }

        public ICommand DeleteCommand
        {
            get
            {
                return new RelayCommand(
                    () =>
                    {
                        string confirmText;
                        // With one item selected, the message comes from a resource named after
                        // the graphic type, filled with project name, item name and file name as
                        // {0}, {1} and {2}.
                        if (Browser.ItemList.SelectedItems.Count == 1)
                        {
                            var selected = (IGraphicViewModel)Browser.ItemList.SelectedItems.First();
                            string resourceKey = "DeleteConfirm_Type_" + selected.Identity.Type.ToString();
                            string template = Resources.ResourceManager.GetString(resourceKey);
                            confirmText = string.Format(template, selected.Identity.ProjectName, selected.Name, selected.Identity.FileName);
                        }
                        else
                        {
                            // With several items selected, the message gets only the count, for
                            // example 3 items.
                            confirmText = string.Format(Resources.DeleteConfirm_ManyItems, Browser.ItemList.SelectedItems.Count);
                        }

                        var parameters = new ConfirmationDialogParameters
                        {
                            Title = Resources.Delete_Label,
                            ConfirmText = confirmText,
                            IsCloseButtonVisible = false,
                            Commands =
                            {
                                new ConfirmationDialogSimpleCommand("YesButton", Services.Resources.DeleteButton_Label, true),
                                new ConfirmationDialogSimpleCommand("CancelButton", Services.Resources.CancelButton_Label, false)
                            }
                        };

                        string result = DialogService.DisplayConfirmationSimpleDialog(parameters);
                        // The dialog returns the id of the pressed command, so only the YesButton
                        // id leads to deletion.
                        if (result == "YesButton")
                        {
                            DialogService.ShowIfBusyDialog(
                                async () =>
                                {
                                    // The identities are read from the selection when the busy
                                    // dialog runs the task, not when the confirmation was shown.
                                    List<LibraryPage> identities = Browser.ItemList.SelectedItems
                                        .Select(i => ((IGraphicViewModel)i).Identity)
                                        .ToList();
                                    await DeleteItems(identities);
                                    return new DialogTaskResult(DialogTaskResultCode.Success, null);
                                },
                                Resources.DeleteItem_BusyMessage,
                                string.Empty,
                                Resources.DeleteItem_Label,
                                false);
                        }
                    },
                    () => CanDelete);
            }
        }

        protected abstract BrowserType BrowserType { get; }

        protected Task InitializationComplete => initializeComplete.Task;

        protected IDialogService DialogService { get; }

        protected IAvailableProjectsViewModel AvailableProjects { get; }

        protected virtual IModifiedItemProvider ModifiedItemProvider => null;

        /// <summary>
        /// This is false until ScadaSystem has been set in OnInitializeAsync.
        /// </summary>
        protected bool IsUpdating => ScadaSystem?.IsSuspendedProjectRepositoryRefresh ?? false;

        protected virtual bool CanDelete
        {
            get
            {
                // Deletion needs 1 to 500 selected items, and it is blocked while IsUpdating is
                // true.
                return !IsUpdating
                       && Browser.ItemList.SelectedItems?.Count > 0
                       && Browser.ItemList.SelectedItems?.Count <= 500;
            }
        }

        protected int WorkInProgressCount
        {
            get { return workInProgressCount; }
            set
            {
                // Every assignment raises a change for IsWorkInProgress, even when the value stays
                // the same.
                workInProgressCount = value;
                OnPropertyChanged("IsWorkInProgress");
            }
        }

        protected ISystem ScadaSystem { get; set; }

        protected IAsbClientManager AsbClientManager { get; }

        protected IServiceProvider ServiceProvider { get; }

        protected IEnumerable<string> CurrentProjects => currentProjects;

        void IPropertyGridHost.SetDirty()
        {
        }

        ResourceManager IPropertyGridHost.GetResourceManager(Type type)
        {
            // The same ResourceManager is returned whatever type is passed.
            return Resources.ResourceManager;
        }

        public virtual Task GotoError(EntityGotoParameter param)
        {
            // By default this returns a completed task and does nothing; derived view models
            // override it.
            return Task.FromResult(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The item-list handler is removed before the browser is disposed and cleared;
                // clearing Browser also makes a second Dispose skip this block.
                if (Browser != null)
                {
                    ((INotifyPropertyChanged)Browser.ItemList).PropertyChanged -= OnItemListPropertyChanged;
                    ((IDisposable)Browser).Dispose();
                    Browser = null;
                }

                if (ScadaSystem != null)
                {
                    ScadaSystem.EntityChangedEvent -= OnScadaSystemEntityChanged;
                }
            }
        }

        protected abstract BrowserOptions CreateBrowserOptions();

        protected abstract Task OpenItem(LibraryPage identity);

        protected abstract Task DeleteItems(IEnumerable<LibraryPage> identities);

        protected override async Task<bool> OnInitializeAsync()
        {
            // The count is raised before any await, so IsWorkInProgress is true for the whole
            // initialization.
            WorkInProgressCount++;

            // The browser is built only once per instance; a reset calls Reset on it but keeps it,
            // so later calls skip straight to the project load.
            if (Browser == null)
            {
                ScadaSystem = await AsbClientManager.GetSystem();
                ScadaSystem.EntityChangedEvent += OnScadaSystemEntityChanged;

                BrowserOptions options = CreateBrowserOptions();
                // The base commands are assigned after CreateBrowserOptions and replace any the
                // subclass put in the options.
                options.OpenCommand = OpenCommand;
                options.DeleteCommand = DeleteCommand;

                // One encoding, taken from the system locale's primary code page, is shared by the
                // data access and the browser.
                var encoding = new EncodingHelper().GetEncodingForSystemLocale(CodePageType.Primary);
                var factory = new BrowserViewModelFactory();
                IDataAccess dataAccess = factory.CreateDataAccess(
                    ScadaSystem,
                    AsbClientManager.GalaxyRepositoryFactory,
                    AsbClientManager.FileWatcherFactory,
                    Services.Constants.BuiltInProjects,
                    encoding,
                    BrowserType);
                Browser = factory.CreateBrowser(
                    dataAccess,
                    ScadaSystem,
                    AsbClientManager.GalaxyRepositoryFactory,
                    ModifiedItemProvider,
                    encoding,
                    options);
                ((INotifyPropertyChanged)Browser.ItemList).PropertyChanged += OnItemListPropertyChanged;
            }

            // This branch runs on the first call and again after a reset has cleared
            // isInitialized.
            if (!isInitialized)
            {
                AvailableProjectsArgs projects = await AvailableProjects.GetProjectsAsync();
                await InitBrowser(projects);
                isInitialized = true;
                // TrySetResult is used so that completing an already completed source does not
                // throw.
                initializeComplete.TrySetResult(true);
            }

            WorkInProgressCount--;
            return true;
        }

        protected virtual void OnSelectionChanged()
        {
        }

        protected virtual void OnScadaSystemEntityChanged(object sender, EntityChangedEventArgs e)
        {
        }

        protected virtual async void OnMainProjectChanged(object sender, AvailableProjectsArgs e)
        {
            await ResetBrowser(e);
        }

        protected async Task ResetBrowser(AvailableProjectsArgs projects)
        {
            // The browser is reset before anything else, even when it is not reloaded right away.
            Browser?.Reset();
            // An immediate reload needs a browser, this view as the current navigation target, a
            // project list and a non-empty main project. Otherwise the reload waits for the next
            // OnInitializeAsync.
            if (Browser != null && IsNavigationHere() && projects.AvailableProjects != null && !string.IsNullOrEmpty(projects.MainProject))
            {
                WorkInProgressCount++;
                await InitBrowser(projects);
                WorkInProgressCount--;
            }
            else
            {
                // With these cleared, the next OnInitializeAsync reloads the projects, and a new
                // completion source lets callers await that reload.
                isInitialized = false;
                currentProjects = Enumerable.Empty<string>();
                initializeComplete = new TaskCompletionSource<bool>();
            }
        }

        private async Task InitBrowser(AvailableProjectsArgs projects)
        {
            await Browser.Init(projects.AvailableProjects, projects.MainProject);
            // ToList copies the list, so later changes to the source do not affect the comparison
            // in OnProjectsChanged.
            currentProjects = projects.AvailableProjects.ToList();
        }

        private async void OnProjectsChanged(object sender, AvailableProjectsArgs e)
        {
            // A null list counts as empty, and the comparison depends on order, so changing from
            // A,B to B,A still resets the browser.
            if (!currentProjects.SequenceEqual(e.AvailableProjects ?? Enumerable.Empty<string>()))
            {
                await ResetBrowser(e);
            }
        }

        private void OnItemListPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to SelectedItems reach OnSelectionChanged; other item-list properties
            // are ignored.
            if (e.PropertyName == "SelectedItems")
            {
                OnSelectionChanged();
            }
        }
    }
}
