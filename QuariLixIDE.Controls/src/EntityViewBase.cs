namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web.Http;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using ArchestrA.Visualization.Client.Application.View;
    using Torleren.Platform.Logging;
    using System.Windows.Controls.Primitives;
    using JaldeMex.ValraRio.Controls.View;
    using JaldeMex.ValraRio.Services;
    using JaldeMex.ValraRio.Services.DocumentService;
    using JaldeMex.ValraRio.Services.EventAggregator;
    using JaldeMex.ValraRio.Services.Events;
    using JaldeMex.Common.DialogService;
    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.Common.Util;
    using JaldeMex.SCADASystem;
    using Telerik.Windows.Controls;
    using Telerik.Windows.Controls.GridView;
    using Telerik.Windows.Data;

    /// <summary>
    /// This provides common support for entity based views.
    /// </summary>
    public class EntityViewBase : UserControl, IDisposable
    {
        /// <summary>
        /// The name of the folder to store grid settings on disk.
        /// </summary>
        private const string GridSettingFolder = "Grid Settings";

        /// <summary>
        /// The asb client manager.
        /// </summary>
        private readonly IAsbClientManager asbClientManager;

        /// <summary>
        /// The document manager.
        /// </summary>
        private readonly IDocumentManager documentManager;

        /// <summary>
        /// The event aggregator.
        /// </summary>
        private readonly IEventAggregatorService eventAggregator;

        /// <summary>
        /// The dialog service.
        /// </summary>
        private readonly IDialogService dialogService;

        /// <summary>
        /// The navigation service.
        /// </summary>
        private readonly INavigationService navigationService;

        /// <summary>
        /// The ini file service.
        /// </summary>
        private readonly ITorlerenIniFileService torlerenIniFileService;

        /// <summary>
        /// The view model.
        /// </summary>
        private EntityViewModel viewModel;

        /// <summary>
        /// The system.
        /// </summary>
        private ISystem system;

        /// <summary>
        /// The entity name.
        /// </summary>
        private string entityName;

        /// <summary>
        /// Flag indicating if the entity values changed.
        /// </summary>
        private bool entityChanged;

        /// <summary>
        /// A flag indicating whether the external changes dialog is being shown.
        /// </summary>
        private bool isExternalChangeDialogShown;

        /// <summary>
        /// A flag indicating whether the error message is shown.
        /// </summary>
        private bool isErrorDialogShown;

        /// <summary>
        /// A flag indicating whether this is disposed.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// A flag indicating whether a refresh is required.
        /// </summary>
        private bool refreshRequired;

        /// <summary>
        /// Storage for projects list to avoid call filter again.
        /// </summary>
        private IReadOnlyCollection<string> distinctProjectsList;

        /// <summary>
        /// Task to wait for initializing the projects and filter.
        /// </summary>
        private readonly TaskCompletionSource<bool> initializeProjectsTask = new TaskCompletionSource<bool>();

        /// <summary>
        /// The gridview.
        /// </summary>
        private CiGridView gridView;

        /// <summary>
        /// The propertygrid.
        /// </summary>
        private PropertyGrid propertyGrid;

        /// <summary>
        /// The counter to control the max row in cell selection.
        /// </summary>
        private readonly int maxRowsCellSelection = 1000;

        /// <summary>
        /// The counter to control the max row in rows selection.
        /// </summary>
        private readonly int maxRowsRowSelection = 20000;

        /// <summary>
        /// Initializes a new instance of the <see cref="EntityViewBase"/> class.
        /// </summary>
        public EntityViewBase()
        {
            // Without an application instance, construction stops here and no services or handlers
            // are wired up.
            var app = App.Apps.FirstOrDefault();
            if (app == null)
            {
                return;
            }

            this.Provider = new AppToIServiceProviderAdapter(app);
            this.asbClientManager = this.Provider.GetService(typeof(IAsbClientManager)) as IAsbClientManager;
            ThrowHelper.ThrowIfArgumentNull(this.asbClientManager, nameof(this.asbClientManager));

            this.documentManager = this.Provider.GetService(typeof(IDocumentManager)) as IDocumentManager;
            ThrowHelper.ThrowIfArgumentNull(this.documentManager, nameof(this.documentManager));

            this.eventAggregator = (IEventAggregatorService)this.Provider.GetService(typeof(IEventAggregatorService));
            ThrowHelper.ThrowIfArgumentNull(this.eventAggregator, nameof(this.eventAggregator));

            this.dialogService = (IDialogService)this.Provider.GetService(typeof(IDialogService));
            ThrowHelper.ThrowIfArgumentNull(this.dialogService, nameof(this.dialogService));

            this.navigationService = (INavigationService)this.Provider.GetService(typeof(INavigationService));
            ThrowHelper.ThrowIfArgumentNull(this.navigationService, nameof(this.navigationService));

            this.torlerenIniFileService = (ITorlerenIniFileService)this.Provider.GetService(typeof(ITorlerenIniFileService));
            ThrowHelper.ThrowIfArgumentNull(this.torlerenIniFileService, nameof(this.torlerenIniFileService));

            // These subscriptions are made on construction. Dispose removes the document manager,
            // navigation and system handlers, and the aggregator handlers then do nothing.
            this.documentManager.DocumentSaving += this.OnDocumentSaving;
            this.documentManager.DocumentDiscarding += this.OnDocumentDiscarding;
            this.eventAggregator.Register<SystemErrorEvent>(this, this.OnSystemErrorEvent);
            this.eventAggregator.Register<WindowClosingEvent>(this, this.OnWindowClosing);
            this.navigationService.LocationChanged += this.LocationChanged;
            this.navigationService.PreviewLocationChanging += this.PreviewLocationChanging;

            // The configured limits override the field defaults only when they parse as integers.
            // A missing or non-numeric entry keeps 1000 cell rows and 20000 selection rows.
            string maxRowsCellSelectionStr = this.asbClientManager.IniFile.GetString(
                "ValraRio",
                "MaxRowsCellSelection", 
                this.maxRowsCellSelection.ToString());

            string maxRowsRowSelectionStr = this.asbClientManager.IniFile.GetString(
                "ValraRio",
                "MaxRowsRowSelection",
                this.maxRowsRowSelection.ToString());

            if (int.TryParse(maxRowsCellSelectionStr, out var maxRowsCellSelectionValue))
            {
                this.maxRowsCellSelection = maxRowsCellSelectionValue;
            }

            if (int.TryParse(maxRowsRowSelectionStr, out var maxRowsRowSelectionValue))
            {
                this.maxRowsRowSelection = maxRowsRowSelectionValue;
            }
        }

        /// <summary>
        /// GotoParameterProperty dependency property.
        /// e.g. 
        /// <ccControl:EntityRunStatusDetailsView.GotoParameter>
        /// <ccEntity:EntityGotoParameter Field="Active" EntityId="HostRunStatus|10.64.28.22"/>
        /// </ccControl:EntityRunStatusDetailsView.GotoParameter>
        /// </summary>
        public static readonly DependencyProperty GotoParameterProperty =
                DependencyProperty.Register(
                nameof(GotoParameter),
                typeof(EntityGotoParameter),
                typeof(EntityViewBase),
                new PropertyMetadata(null, OnGotoParameterChanged));

        /// <summary>
        /// Gets or sets the goto parameter.
        /// </summary>
        public EntityGotoParameter GotoParameter
        {
            get { return (EntityGotoParameter)this.GetValue(GotoParameterProperty); }
            set { this.SetValue(GotoParameterProperty, value); }
        }

        /// <summary>
        /// Gets the Provider.
        /// </summary>
        protected IServiceProvider Provider { get; private set; }

        /// <summary>
        /// Disposes the view.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Initializes the view model.
        /// </summary>
        /// <param name="viewModel">
        /// The view model.
        /// </param>
        protected void InitializeViewModel(EntityViewModel viewModel)
        {
            this.viewModel = viewModel;

            this.viewModel.AvailableProjects.MainProjectChanged += this.OnMainProjectChanged;
            this.viewModel.AvailableProjects.ProjectsChanged += OnAvailableProjectsChanged;
            this.viewModel.PropertyChanged += this.ViewModelOnPropertyChanged;
            this.viewModel.EntityChanged += this.ViewModelOnEntityChanged;

            this.DataContext = this.viewModel;

            this.InitializeSystem();
        }

        /// <summary>
        /// Initializes the controls.
        /// </summary>
        /// <param name="gridView">
        /// The gridview.
        /// </param>
        /// <param name="propertyGrid">
        /// The propertygrid.
        /// </param>
        protected void InitializeControls(CiGridView gridView, PropertyGrid propertyGrid)
        {
            this.gridView = gridView;
            this.propertyGrid = propertyGrid;

            this.gridView.AddingNewDataItem += this.CiGridView_OnAddingNewDataItem;
            this.gridView.BeginningEdit += this.CiGridView_OnBeginningEdit;
            this.gridView.CellEditEnded += this.CiGridView_OnCellEditEnded;
            this.gridView.DistinctValuesLoading += this.GridViewOnDistinctValuesLoading;
            this.gridView.DefaultColumnsLoaded += this.CiGridViewOnDefaultColumnsLoaded;
            this.gridView.Sorting += this.OnSorting;
            this.gridView.FilterOperatorsLoading += OnRadGridViewFilterOperatorsLoading;
            this.gridView.RowSelectionChanging += this.OnRowSelectionChanging;
        }

        /// <summary>
        /// Gets the Available's Projects.
        /// </summary>
        /// <returns>Return IAvailableProjectsViewModel.</returns>
        protected IAvailableProjectsViewModel GetAvailableProjects()
        {
            var documentService =
                (IDocumentService)this.Provider.GetService(typeof(IDocumentService));
            ThrowHelper.ThrowIfArgumentNull(documentService, "documentService");

            var availableProjectsFactory =
                new AvailableProjectsViewModelFactory(this.asbClientManager, this.eventAggregator, documentService);

            return availableProjectsFactory.Create(this.navigationService.CurrentLocation.ContentUri);
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        /// <param name="disposing">If true dispose managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.isDisposed)
            {
                if (disposing)
                {
                    if (this.system != null)
                    {
                        this.system.EntityChangedEvent -= this.OnEntityChanged;
                    }

                    if (this.documentManager != null)
                    {
                        this.documentManager.DocumentSaving -= this.OnDocumentSaving;
                        this.documentManager.DocumentDiscarding -= this.OnDocumentDiscarding;
                    }

                    if (this.navigationService != null)
                    {
                        this.navigationService.LocationChanged -= this.LocationChanged;
                        this.navigationService.PreviewLocationChanging -= this.PreviewLocationChanging;
                    }

                    // The data context is the view model set in InitializeViewModel, so the view
                    // disposes it as its owner.
                    if (this.DataContext is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                }

                // The flag is set even when disposing is false, so a later Dispose(true) does
                // nothing.
                this.isDisposed = true;
            }
        }

        /// <summary>
        /// OnGotoParameterChanged event of the EntityViewBase.
        /// </summary>
        /// <param name="obj">
        /// Object of the view.
        /// </param>
        /// <param name="args">
        /// Args to change Goto Parameters.
        /// </param>
        private static void OnGotoParameterChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var entityView = (EntityViewBase)obj;
            var gotoParameter = (EntityGotoParameter)args.NewValue;
            if (gotoParameter != null)
            {
                // The jump runs asynchronously on the UI thread. Setting the property returns at
                // once, and a null value starts nothing.
                DispatcherHelper.CheckBeginInvokeOnUIAsync(async () =>
                    {
                        await entityView.GotoByParameter(gotoParameter);
                    });
            }
        }

        /// <summary>
        /// Remove the constraint filters from Telerik grid.
        /// </summary>
        /// <param name="sender">Object of sender.</param>
        /// <param name="e">FilterOperatorsLoadingEventArgs.</param>
        private static void OnRadGridViewFilterOperatorsLoading(object sender, FilterOperatorsLoadingEventArgs e)
        {
            // Only equality and containment style operators stay in the filter menus. Ordering
            // comparisons and empty checks are removed from every column.
            e.AvailableOperators.Remove(FilterOperator.IsLessThan);
            e.AvailableOperators.Remove(FilterOperator.IsLessThanOrEqualTo);
            e.AvailableOperators.Remove(FilterOperator.IsGreaterThanOrEqualTo);
            e.AvailableOperators.Remove(FilterOperator.IsGreaterThan);
            e.AvailableOperators.Remove(FilterOperator.IsEmpty);
            e.AvailableOperators.Remove(FilterOperator.IsNotEmpty);
        }

        /// <summary>
        /// Navigation call event to commit the change.
        /// </summary>
        /// <param name="sender">Object of sender.</param>
        /// <param name="args">Args to change locations.</param>
        private void PreviewLocationChanging(object sender, PreviewLocationChangingEventArgs args)
        {
            // Navigating away while a row is in edit mode, commit the change in the grid.
            if (this.gridView.RowInEditMode != null)
            {
                this.gridView.CommitEdit();
            }
        }

        /// <summary>
        /// Initializes the system instance.
        /// </summary>
        private async void InitializeSystem()
        {
            var system = await this.asbClientManager.GetSystem();
            // GetSystem is awaited, so the view may be disposed meanwhile. Subscribing after
            // disposal would leave a handler that Dispose never removes.
            if (this.isDisposed)           
            {
                return;
            }

            this.system = system;
            this.system.EntityChangedEvent += this.OnEntityChanged;
        }

        /// <summary>
        /// Initializes project column.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="eventArgs">
        /// The event args.
        /// </param>
        private void CiGridViewOnDefaultColumnsLoaded(object sender, EventArgs eventArgs)
        {
            if (this.gridView.Columns.Count <= 0)
            {
                return;
            }

            // The saved layout is restored only once after each entity-name change, and only when
            // the grid actually has columns. Otherwise an empty grid would swallow the pending
            // load.
            if (this.entityChanged)
            {
                this.entityChanged = false;
                this.Load();
            }

            DispatcherHelper.CheckBeginInvokeOnUIAsync(async () =>
            {
                var provider = await this.viewModel.AvailableProjects.GetProjectsAsync();
                this.SetupProjectColumn(provider.AvailableProjects, provider.ProjectsInDefaultFilter);
                // TrySetResult is used because this handler can run many times while the task can
                // complete only once. Later calls simply leave it completed.
                this.initializeProjectsTask.TrySetResult(true);
            });
        }

        /// <summary>
        /// Handle the sorting event,filters could be left in the cleared table
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="gridViewSortingEventArgs">EventArgs value.</param>
        private void OnSorting(object sender, GridViewSortingEventArgs gridViewSortingEventArgs)
        {
            // Focus is moved off the property grid first, so a value being edited there is
            // committed before the sort.
            if (this.propertyGrid.IsKeyboardFocusWithin)
            {
                this.gridView.Focus();
            }

            // Sorting is refused while there are unsaved updates. Sorting reorders the rows of the
            // query and could separate edited rows from their pending changes.
            if (this.viewModel.HasUpdates)
            {
                gridViewSortingEventArgs.Cancel = true;
            }
        }

        /// <summary>
        /// Supplies the distinct values of the project column.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">Relevant parameters.</param>
        private void GridViewOnDistinctValuesLoading(object sender, GridViewDistinctValuesLoadingEventArgs args)
        {
            if (args.Column.UniqueName == "PROJECTNAME")
            {
                args.ItemsSource = this.distinctProjectsList;
            }
        }

        /// <summary>
        /// Handles a property changed event of the view model.
        /// </summary>
        /// <param name="sender">
        /// The event sender.
        /// </param>
        /// <param name="propertyChangedEventArgs">
        /// The event args.
        /// </param>
        private void ViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // The layout of the previous entity is saved under its old name before the name is
            // replaced. The first assignment has no previous name, so nothing is saved.
            if (propertyChangedEventArgs.PropertyName == nameof(EntityViewModel.EntityName))
            {
                if (!string.IsNullOrWhiteSpace(this.entityName))
                {
                    this.Save();
                }

                this.entityName = this.viewModel.EntityName;
                // The actual load is deferred to the next DefaultColumnsLoaded, because the
                // columns for the new entity do not exist yet.
                this.entityChanged = true;
            }
            else
            {
                if (propertyChangedEventArgs.PropertyName == nameof(EntityViewModel.IsAutoFittingColumns))
                {
                    // Each column is fitted to the rows in view. Fitting stops at the first column
                    // that cannot be fitted, and the horizontal scroll position is then restored
                    // because fitting shifts it.
                    var scrollView = this.gridView.FindChildByType<GridViewScrollViewer>();
                    var rows = this.gridView.GetRowsInView(scrollView);
                    if (rows.Any())
                    {
                        var scrollPos = scrollView.HorizontalOffset;
                        var columns = this.gridView.GetColumnsInView();
                        foreach (var column in columns)
                        {
                            if (!this.gridView.TryAutoFitColumn(column, rows, columns))
                            {
                                break;
                            }
                        }

                        scrollView.ScrollToHorizontalOffset(scrollPos);
                    }

                    // The property is reset after every request, even when no rows were in view.
                    // Without the reset, setting it to true again would raise no change.
                    this.viewModel.IsAutoFittingColumns = false;
                }
            }
        }

        /// <summary>
        /// On document saving.
        /// </summary>
        /// <param name="sender">The sender that is this page.</param>
        /// <param name="args">DocumentEventArgs definitae that the document saving.</param>
        private void OnDocumentSaving(object sender, DocumentEventArgs args)
        {
            // Only the grid of the document being saved or discarded is touched. Other open entity
            // views ignore the event.
            if (this.viewModel.Document == args.Document)
            {
                this.gridView.CommitEdit();
            }
        }

        /// <summary>
        /// On document discarding.
        /// </summary>
        /// <param name="sender">The sender that is this page.</param>
        /// <param name="args">DocumentEventArgs definitae that the document discarded.</param>
        private void OnDocumentDiscarding(object sender, DocumentEventArgs args)
        {
            if (this.viewModel.Document == args.Document)
            {
                this.gridView.CancelEdit();
            }
        }

        /// <summary>
        /// Handles an entity view model entity changed event.
        /// </summary>
        /// <param name="sender">
        /// The event sender.
        /// </param>
        /// <param name="args">
        /// The event args.
        /// </param>
        private void ViewModelOnEntityChanged(object sender, ModifiedEntitiesChangedArgs args)
        {
            // Only removals are handled. A removed entity is dropped from the selected rows, or,
            // when no row is selected, from every selected cell of its row.
            if (args.Entity != null && args.Entity.EditState == EditState.Deleted)
            {
                // Need directly remove the entity from the SelectedItems and Cells
                // when the Command GridView.DeleteSelectedRow work,
                // because the Remove of the entity delay the selected item and selected cells removed.
                if (this.gridView.SelectedItems != null && this.gridView.SelectedItems.Any())
                {
                    this.gridView.SelectedItems.Remove(args.Entity);
                }
                else if (this.gridView.SelectedCells != null && this.gridView.SelectedCells.Any())
                {
                    // The loop runs backwards because cells are removed from the same list it
                    // walks.
                    for (int i = this.gridView.SelectedCells.Count - 1; i >= 0; i--)
                    {
                        GridViewCellInfo cell = this.gridView.SelectedCells[i];
                        if (cell.Item == args.Entity)
                        {
                            this.gridView.SelectedCells.Remove(cell);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a location changed event.
        /// </summary>
        /// <param name="sender">
        /// The event sender.
        /// </param>
        /// <param name="args">
        /// The event args.
        /// </param>
        private void LocationChanged(object sender, LocationChangedEventArgs args)
        {
            // The flag is cleared before Refresh, so a refresh that raises a new error can set it
            // again without being lost.
            if (this.viewModel.IsNavigationHere() && this.refreshRequired)
            {
                this.refreshRequired = false;
                this.viewModel.Refresh();
            }
        }

        /// <summary>
        /// Handles an entity changed event.
        /// </summary>
        /// <param name="sender">
        /// The event sender.
        /// </param>
        /// <param name="args">
        /// The event args.
        /// </param>
        private void OnEntityChanged(object sender, EntityChangedEventArgs args)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(async () =>
            {
                // The flag is tested before the await. A second change that arrives while the
                // dialog is open is therefore dropped rather than queued.
                if (!this.isExternalChangeDialogShown && await EntityDocumentHelper.IsEntityChangeForDocument(
                    args, this.viewModel, this.viewModel.Document, this.viewModel.AvailableProjects))
                {
                    // A pending row edit is committed first, so HasUpdates below also counts the
                    // value the user was typing.
                    if (this.gridView.RowInEditMode != null)
                    {
                        this.gridView.CommitEdit();
                    }

                    if (this.viewModel.IsNavigationHere() && this.viewModel.HasUpdates)
                    {
                        // The flag is raised only for the duration of the dialog call. The finally
                        // block clears it even if the dialog throws, so later changes and error
                        // dialogs are not blocked for good.
                        try
                        {
                            this.isExternalChangeDialogShown = true;
                            EntityDocumentHelper.DisplayExternalChangeDialog(
                                this.navigationService,
                                this.dialogService);
                        }
                        finally
                        {
                            this.isExternalChangeDialogShown = false;
                        }
                    }

                    // Local edits are thrown away whenever an external change hits this document.
                    // The dialog above only informs the user when the page is in view. With no
                    // local edits, the data is simply reloaded.
                    if (this.viewModel.HasUpdates)
                    {
                        this.viewModel.ForceDiscardCommand.Execute(null);
                    }
                    else
                    {
                        this.viewModel.Refresh();
                    }
                }
            });
        }

        /// <summary>
        /// Handles a window closing event.
        /// </summary>
        /// <param name="args">
        /// The event args.
        /// </param>
        private void OnWindowClosing(WindowClosingEvent args)
        {
            if (this.isDisposed)
            {
                return;
            }

            this.Save();
        }

        /// <summary>
        /// Handle the event of main project changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The event args.</param>
        private void OnMainProjectChanged(object sender, AvailableProjectsArgs args)
        {
            // Order matters here. The view model is torn down, and the scroll position, sorting
            // and filters are reset, before the project column is rebuilt for the new main
            // project. Data is reloaded only when this page is the current location.
            this.viewModel.Uninitialize();

            this.gridView.ScrollIndexIntoView(0);
            this.gridView.ClearSorting();
            this.gridView.ClearFilters();

            this.SetupProjectColumn(args.AvailableProjects, args.ProjectsInDefaultFilter);

            if (this.viewModel.IsNavigationHere())
            {
                this.viewModel.InitializeAsync().Ignore();
            }
        }

        /// <summary>
        /// Handle the event of available projects changed.
        /// It makes the query filter return quickly.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The event args.</param>
        private void OnAvailableProjectsChanged(object sender, AvailableProjectsArgs args)
        {
            var projectColumn = this.gridView.Columns["PROJECTNAME"];
            if (projectColumn == null)
            {
                return;
            }

            // The cached list is replaced first, so the distinct-values drop-down of the project
            // column always offers exactly the loaded projects.
            this.distinctProjectsList = args.AvailableProjects;

            // No need filter when projects not available
            if (this.distinctProjectsList == null)
            {
                projectColumn.ColumnFilterDescriptor.DistinctFilter.Clear();
                return;
            }

            /* Remove projects from the filter when they are unloaded and the
             * number of distinct filter is larger than the available projects.
             * Sometime Telerik distinct filter DistinctValues return object
             * so ToString here
             */
            var distincts = projectColumn.ColumnFilterDescriptor.DistinctFilter.DistinctValues.Select(x => x.ToString());
            // ToList materializes the names before any are removed. Removing while the lazy query
            // still enumerates DistinctValues would change the collection during iteration.
            var unavailableProjects = distincts.Where(projectName => !this.distinctProjectsList.Contains(projectName)).ToList();
            unavailableProjects.ForEach(projectName =>
                {
                    projectColumn.ColumnFilterDescriptor.DistinctFilter.RemoveDistinctValue(projectName);
                });
        }

        /// <summary>
        /// Restrict the column filter distinct list.
        /// </summary>
        /// <param name="availableProjects">Available project list.</param>
        /// <param name="projectsInDefaultFilter">Project ID extracted from default filter.</param>
        private void SetupProjectColumn(IReadOnlyCollection<string> availableProjects, IReadOnlyCollection<string> projectsInDefaultFilter)
        {
            var projectColumn = this.gridView.Columns["PROJECTNAME"];
            if (projectColumn == null)
            {
                return;
            }

            projectColumn.ShowDistinctFilters = true;
            projectColumn.ShowFieldFilters = false;
            projectColumn.IsFilterable = true;
            projectColumn.IsFilteringDeferred = true;
            projectColumn.IsSortable = true;

            // Notifications are suspended so that clearing and re-adding the distinct values
            // applies as one filter change instead of one per project.
            projectColumn.ColumnFilterDescriptor.SuspendNotifications();
            projectColumn.ColumnFilterDescriptor.DistinctFilter.Clear();

            this.distinctProjectsList = availableProjects;

            // Only the projects in the default filter are preselected. Other available projects
            // appear in the drop-down but are not ticked.
            foreach (var projectName in projectsInDefaultFilter)
            {
                projectColumn.ColumnFilterDescriptor.DistinctFilter.AddDistinctValue(projectName);
            }

            projectColumn.ColumnFilterDescriptor.ResumeNotifications();
        }

        /// <summary>
        /// Save the columns configuration to local disk.
        /// </summary>
        private void Save()
        {
            if (string.IsNullOrWhiteSpace(this.entityName))
            {
                return;
            }

            // Layouts live in one file per entity name inside the config directory. A failure to
            // create the folder or to write the file is logged and never thrown.
            var gridSettingFolder = Path.Combine(this.torlerenIniFileService.ConfigDirectory, GridSettingFolder);

            try
            {
                if (!Directory.Exists(gridSettingFolder))
                {
                    Directory.CreateDirectory(gridSettingFolder);
                }
                
                GridStorage.Serialize(this.gridView, Path.Combine(gridSettingFolder, this.entityName));
            }
            catch (Exception)
            {
                Logger.Write($"Unable to serialize grid settings to \'{Path.Combine(gridSettingFolder, this.entityName)}\'.", 0, TraceEventType.Error, GenericConstants.SystemModelLoggingCategory);
            }
        }

        /// <summary>
        /// Load the columns configuration from local disk.
        /// </summary>
        private void Load()
        {
            // The file name comes from the view model's current entity name, the same name Save
            // uses as entityName.
            var gridSettingFile =
                Path.Combine(this.torlerenIniFileService.ConfigDirectory, GridSettingFolder, this.viewModel.EntityName);
            if (!File.Exists(gridSettingFile))
            {
                return;
            }

            try
            {
                GridStorage.Deserialize(this.gridView, gridSettingFile);
            }
            catch (Exception)
            {
                Logger.Write($"Unable to deserialize grid settings from \'{gridSettingFile}\'.", 0, TraceEventType.Error, GenericConstants.SystemModelLoggingCategory);
            }
        }

        /// <summary>
        /// Handler for grid ViewAddingNewEventArgs event, generating a new entity when handled.
        /// </summary>
        /// <param name="sender">Parameter is not used.</param>
        /// <param name="e">
        /// The event args receiving the new entity.
        /// </param>
        private void CiGridView_OnAddingNewDataItem(object sender, GridViewAddingNewEventArgs e)
        {
            if ((this.viewModel != null))
            {
                IClientEntity newEntity = this.viewModel.CreateNewEntity();
                e.NewObject = newEntity;
            }
        }

        /// <summary>
        /// Handler for grid begin editing event.
        /// - Prevent user to edit readonly cell when there are multiple cell selection.
        /// </summary>
        /// <param name="sender">Object source calling the event.</param>
        /// <param name="e">
        /// The event args.
        /// </param>
        private void CiGridView_OnBeginningEdit(object sender, GridViewBeginningEditRoutedEventArgs e)
        {
            IClientEntity rowEntity = e.Row.Item as IClientEntity;
            var gridView = sender as CiGridView;

            if (rowEntity != null)
            {
                // Cancel edit if row is a deleted new row, has a system error, or the cell is readonly with multiple cells selected.
                if (rowEntity.EditState == EditState.DeletedPlaceholder || rowEntity.Error.ErrorCode != ErrorCode.NoError || (rowEntity[e.Cell.Column.UniqueName].GetFieldProperty<bool>("ReadOnly") && gridView != null && gridView.SelectedCells.Count > 1))
                {
                    e.Cancel = true;
                }
            }

            // Use smart password dialog for user vm
            if (e.Cell.Column.UniqueName == "PASSWORD")
            {
                var selectedEntities = this.gridView.SelectedCells.Select(cell => cell.Item).OfType<IClientEntity>().Where(selectedEntity => selectedEntity.EditState != EditState.DeletedPlaceholder);

                SetPasswordDialog setPasswordDialog = new SetPasswordDialog(selectedEntities);

                var dialogService = (IDialogService)this.Provider.GetService(typeof(IDialogService));
                setPasswordDialog.PasswordVersion = ServerUserHelper.GetPasswordVersion(this.asbClientManager);

                dialogService.DisplayModalDialog(setPasswordDialog);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Handler for grid cell edit ended event.
        /// Call OnSetDatabaseTypeCommand command to set the PROTOCOL and LICENCE for teh multiple selected cell
        /// when the DRIVERID changed as PCA/TCP. Dependency.
        /// </summary>
        /// <param name="sender">The grid.</param>
        /// <param name="e">
        /// The event args.
        /// </param>
        private void CiGridView_OnCellEditEnded(object sender, GridViewCellEditEndedEventArgs e)
        {
            // The command runs only when a DRIVERID edit is committed with a changed value. It
            // receives every selected item, not just the edited row.
            if (e.EditAction == GridViewEditAction.Cancel || !e.Cell.Column.UniqueName.Equals("DRIVERID", StringComparison.OrdinalIgnoreCase) || Equals(e.OldData, e.NewData))
            {
                return;
            }

            this.viewModel.OnSetDatabaseTypeCommand.Execute(this.gridView.InclusiveSelectedItems);
        }

        private void OnSystemErrorEvent(SystemErrorEvent errorEvent)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Disables dialogs when changes are not saved
                if (this.isDisposed || this.isErrorDialogShown || this.isExternalChangeDialogShown)
                {
                    return;
                }

                // When inner errors exist, only their project names are used and the outer name is
                // ignored. Null names are dropped, and if none remain the event is ignored.
                string[] projectNames = errorEvent.Error.InnerErrors == null ?
                    new[] { errorEvent.Error.ProjectName }.Where(x => x != null).ToArray() :
                    errorEvent.Error.InnerErrors.Select(x => x.ProjectName).Where(x => x != null).ToArray();

                if (!projectNames.Any())
                {
                    return;
                }

                // When the page is not in view, the error is only remembered. LocationChanged
                // performs the refresh once the user navigates back here.
                if (!this.viewModel.IsNavigationHere())
                {
                    this.refreshRequired = true;
                    return;
                }

                // Only errors raised by this document's own content provider are shown. Errors
                // from other senders still reach the check above but are otherwise ignored.
                if (this.viewModel.Document != null && errorEvent.Sender == this.viewModel.Document.Contents.Provider)
                {
                    string commandId = this.navigationService.CurrentLocation.CommandName;
                    string caption = ControlsModule.UIProvider.GetUI(commandId).Label;
                    string errorMessage = string.Format(this.viewModel.HasUpdates ? Controls.Resources.DirtyEntityReadError_Message : Controls.Resources.EntityReadError_Message, caption, string.Join(Environment.NewLine, projectNames));

                    try
                    {
                        this.isErrorDialogShown = true;
                        NotificationHelper.DisplayNotificationDialog(this.dialogService, errorMessage, caption);
                    }
                    finally
                    {
                        this.isErrorDialogShown = false;
                    }

                    // Failed projects leave the project filter only when there are no pending
                    // edits. With edits pending, the dirty-read message is shown and the filter
                    // stays as it is.
                    if (!this.viewModel.HasUpdates)
                    {
                        this.RemoveProjectsFromFilter(projectNames);
                    }
                }
            });
        }

        private void RemoveProjectsFromFilter(IEnumerable<string> projects)
        {
            var projectColumn = this.gridView.Columns["PROJECTNAME"];
            if (projectColumn == null)
            {
                return;
            }

            foreach (string project in projects)
            {
                projectColumn.ColumnFilterDescriptor.DistinctFilter.RemoveDistinctValue(project);
            }
        }

        /// <summary>
        /// Select the row/cell and begin edit the cell, according to GoToParameters.
        /// </summary>
        /// <param name="gotoParameter">
        /// The gotoParameters.
        /// </param>
        private async Task GotoByParameter(EntityGotoParameter gotoParameter)
        {
            int rowIndex;

            // Make sure the original load finish.
            await this.viewModel.InitializeCompletionTask;
            // The project filter is rebuilt after the default columns load, and that rebuild
            // clears the distinct filter. Waiting here keeps a jump from landing on a row that the
            // project filter would then hide or move.
            await this.initializeProjectsTask.Task;

            // Any earlier selection is cleared before the lookup. If the entity id cannot be
            // mapped to a row, the grid is left with nothing selected rather than with a stale
            // selection.
            RadGridViewExtensions.ClearAllSelection(this.gridView);

            if (!this.viewModel.EntityIdToVirtualIndex(gotoParameter.EntityId, out rowIndex))
            {
                return;
            }

            if (this.gridView.ItemsSource is VirtualQueryableEntities virtualEntities)
            {
                // The item count is fetched before the single-row load so the virtual source knows
                // its size and can place row rowIndex. A failed load ends the jump quietly.
                await virtualEntities.GetVirtualItemCountAsync();
                bool isSuccess = await virtualEntities.LoadItemsAsync(rowIndex, 1, true);
                if (!isSuccess)
                {
                    return;
                }
            }

            // Background priority lets the grid generate its item containers for the newly loaded
            // row before the row is looked up by index and selected.
            DispatcherHelper.UIDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => this.GotoTargetRowAndCell(rowIndex, gotoParameter.Field))).Ignore();
        }

        private void GotoTargetRowAndCell(int rowIndex, string rowField)
        {
            // Items may still hold fewer entries than rowIndex, for example when a filter or the
            // virtual window hides the target. In that case nothing is selected or edited.
            var row = rowIndex < this.gridView.Items.Count ? this.gridView.Items[rowIndex] : null;

            if (row != null)
            {
                // An unknown or empty field name falls back to the first column. The chosen column
                // is forced visible so the cell can become current and be edited.
                Telerik.Windows.Controls.GridViewColumn column = this.gridView.Columns[rowField] ?? this.gridView.Columns[0];
                column.IsVisible = true;
                GridViewCellInfo gridViewCellInfo = new GridViewCellInfo(row, column, this.gridView);
                this.gridView.SelectedItems.Add(row);
                this.gridView.CurrentCellInfo = gridViewCellInfo;
               
                Action<FrameworkElement> beginEdit = _ =>
                {
                    // Get the focus is on the cell and start editing 
                    GridViewCell gvcell = this.gridView.CurrentCell;
                    gvcell?.BringIntoView();

                    this.gridView.BeginEdit();
                };

                // Editing starts only in the callback, after the row has been scrolled into view.
                // Before that, CurrentCell may have no realized container, which is why it is
                // null-checked.
                this.gridView.ScrollIndexIntoViewAsync(rowIndex, column, beginEdit, () => { });
            }
        }

        /// <summary>
        /// Control the select on the grid view.
        /// To avoid too many selection.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event.</param>
        private void OnRowSelectionChanging(object sender, RowSelectionChangingEventArgs e)
        {
            var selectionMode = e.Mode;
            switch (selectionMode)
            {
                case View.SelectionMode.Cells:
                    // unselected case
                    if (e.NewRowCount <= this.maxRowsCellSelection)
                    {
                        break;
                    }

                    // Rule that exceeds the maximum limit of rows.
                    ConfirmationDialogParameters singleCellParameter = new ConfirmationDialogParameters()
                    {
                        Title = Controls.Resources.MultiCellSelect_Title,
                        ConfirmText = string.Format(Controls.Resources.MultiCellSelect_MaxRows_Message, this.maxRowsCellSelection, this.maxRowsRowSelection),
                        IsCloseButtonVisible = false,
                        Commands =
                        {
                            new ConfirmationDialogSimpleCommand("OkButton", Services.Resources.OkButton_Label, true)
                        }
                    };

                    this.dialogService.DisplayConfirmationSimpleDialog(singleCellParameter);
                    e.Cancel = true;
                    break;

                case View.SelectionMode.Rows:
                    // unselected case
                    if (e.NewRowCount <= this.maxRowsRowSelection)
                    {
                        break;
                    }

                    // Rule that exceeds the maximum limit of rows.
                    ConfirmationDialogParameters multiRowParameter = new ConfirmationDialogParameters()
                    {
                        Title = Controls.Resources.MultiRowSelect_Title,
                        ConfirmText = string.Format(Controls.Resources.MultiRowSelect_MaxRows_Message, this.maxRowsRowSelection),
                        IsCloseButtonVisible = false,
                        Commands =
                        {
                            new ConfirmationDialogSimpleCommand("OkButton", Services.Resources.OkButton_Label, true)
                        }
                    };

                    this.dialogService.DisplayConfirmationSimpleDialog(multiRowParameter);
                    e.Cancel = true;
                    break;
            }
        }
    }
}
