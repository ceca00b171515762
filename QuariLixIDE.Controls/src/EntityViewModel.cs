/*
 * Presents one entity document as an editable, paged grid. On first initialization it resolves the
 * document manager and dialog service, opens the document at ContentUri, wraps its contents in a
 * VirtualQueryableEntities that becomes the grid's Datasource, and follows the document's
 * ModifiedEntities.Changed event to keep HasUpdates current. HasUpdates, Document and the
 * selection decide which commands are enabled, and EntityName decides which commands
 * OnRegisterCommands puts on the toolbar. Selected rows feed the property grid and the commands
 * that start external tools through OperationContextHelper.RunTask, several of which first ask to
 * save pending changes. Uninitialize drops the data and hands out a fresh completion task for the
 * next initialization.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Dynamic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Resources;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using ArchestrA.Visualization.Client.Application;
    using Torleren.Platform.Logging;
    using JaldeMex.ValraRio.Controls.Generic;
    using JaldeMex.ValraRio.Services;
    using JaldeMex.ValraRio.Services.DocumentService;
    using JaldeMex.Common.DialogService;
    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.Common.Util;
    using JaldeMex.ConfigBrowseProvider.Interfaces;
    using JaldeMex.SCADASystem;
    using Telerik.Windows.Controls;
    using Telerik.Windows.Data;
    using LocalResources = Resources;

    /// <summary>
    /// Dispose detaches the document-manager handlers and clears Document, which also detaches the
    /// document's own handlers.
    /// </summary>
    public class EntityViewModel : NavigatableViewModelBase, IPropertyGridHost, IDisposable
    {
        private readonly IServiceProvider serviceProvider;
        private readonly IAsbClientManager asbClientManager;
        /// <summary>
        /// Set to true by OnInitializeComplete at the end of every initialization, and replaced
        /// with an unset source by Uninitialize, so code awaiting InitializeCompletionTask after an
        /// Uninitialize waits for the next run.
        /// </summary>
        private TaskCompletionSource<bool> initializeCompletionTask;
        private IEnumerable datasource;
        private IEnumerable<object> selectedItems;
        private IEnumerable defaultColumns;
        /// <summary>
        /// Paged view over Document.Contents, built in OnInitializeAsync and set back to null by
        /// Uninitialize; Refresh, RefreshFilter, EntityIdToVirtualIndex and the document property
        /// handler check it for null before use.
        /// </summary>
        private VirtualQueryableEntities virtualData;
        private IDocumentManager documentManager;
        private IEntityDocument document;
        private bool hasUpdates;
        private string entityName;
        private IDialogService dialogService;
        /// <summary>
        /// Created anew with each virtual data set; its IsWorkInProgress is OR-ed with the local
        /// flag in the IsWorkInProgress getter.
        /// </summary>
        private WorkInProgressMonitor workInProgressMonitor;
        private bool isWorkInProgress;
        private bool isAutoFittingColumns;
        /// <summary>
        /// Captured from the synchronization context that is current when the document manager is
        /// first resolved; OnDocumentClosed queues OnClosed on it.
        /// </summary>
        private TaskScheduler taskScheduler;

        /// <summary>
        /// Static, so a single GUID string is created once per process and shared by every
        /// instance; ControlId returns it unless a subclass overrides it.
        /// </summary>
        private static readonly string id = Guid.NewGuid().ToString();

        /// <summary>
        /// Both arguments must be non-null and the provider must supply an IAsbClientManager,
        /// otherwise construction throws. Other services are resolved later, in OnInitializeAsync.
        /// </summary>
        public EntityViewModel(IServiceProvider serviceProvider, IAvailableProjectsViewModel availableProjects)
            : base(serviceProvider)
        {
            ThrowHelper.ThrowIfArgumentNull(serviceProvider, "serviceProvider");
            ThrowHelper.ThrowIfArgumentNull(availableProjects, "availableProjects");

            this.serviceProvider = serviceProvider;

            this.AvailableProjects = availableProjects;
            // A change of main project closes the open document, see OnMainProjectChanged.
            this.AvailableProjects.MainProjectChanged += this.OnMainProjectChanged;

            this.asbClientManager = this.serviceProvider.GetService(typeof(IAsbClientManager)) as IAsbClientManager;
            if (this.asbClientManager == null)
            {
                throw new ArgumentException("ServiceProvider has no IAsbClientManager", "serviceProvider");
            }

            this.EditReportCommand = new RelayCommand(this.EditReports, this.EditReportCanExecute);
            this.RefreshFilterCommand = new RelayCommand(async () => await this.RefreshFilter(), () => true);
            // The parameter is expected to be a collection of rows. A non-enumerable parameter
            // does nothing, and elements that are not IClientEntity are dropped by OfType, so a
            // mixed selection only processes the entity rows.
            this.OnSetDatabaseTypeCommand = new RelayCommand<object>(
                async o =>
                    {
                        IEnumerable objects = o as IEnumerable;
                        if (objects == null)
                        {
                            return;
                        }

                        await this.OnSetDatabaseType(objects.OfType<IClientEntity>().ToArray());
                    },
                o => true);

            // InitializeDefaultColumns always builds a new list, so the DefaultColumns setter sees
            // a different reference and raises its change even when the columns are the same.
            this.ResetGridStateCommand = new RelayCommand(async () => await this.InitializeDefaultColumns(), () => true);
            // The IsAutoFittingColumns setter has no equality check and raises its notification
            // whenever it is set to true, so each execution notifies again even if the flag is
            // already true.
            this.AutoFitColumnsCommand = new RelayCommand(() => this.IsAutoFittingColumns = true, () => true);

            this.PropertyGridViewModel = new PropertyGridViewModel();

            // Initial completion source; OnInitializeComplete completes it and Uninitialize
            // replaces it.
            this.initializeCompletionTask = new TaskCompletionSource<bool>();

            // Save and Discard are only enabled while the document reports unsaved changes; both
            // go through EntityDocumentHelper with the dialog service.
            this.SaveCommand = new RelayCommand(() => EntityDocumentHelper.Save(this.Document, this.documentManager, this.dialogService), () => this.Document != null && this.HasUpdates);
            this.DiscardCommand = new RelayCommand(() => EntityDocumentHelper.Discard(this.Document, this.documentManager, this.dialogService), () => this.Document != null && this.HasUpdates);
            // Needs only a document, not pending updates, and calls Discard on the document
            // manager directly instead of going through EntityDocumentHelper.
            this.ForceDiscardCommand = new RelayCommand(() => this.documentManager.Discard(this.Document), () => this.Document != null);
            // The selection is copied into a list first, so the OnDeleting hook and the removal
            // loop work on the same fixed set of rows. The removals are bracketed by OnDeleting
            // and OnDeleted on the virtual data, and the hook sees every row before any is
            // removed.
            this.DeleteRowsCommand = new RelayCommand(
                () =>
                {
                    var entities = this.SelectedItems.Cast<IClientEntity>().ToList();
                    this.virtualData.OnDeleting();
                    this.OnDeleting(entities);
                    entities.ForEach(i => this.virtualData.Remove(i));
                    this.virtualData.OnDeleted();
                },
                () => this.CanDeleteRows && this.Document != null && this.GridDataSelected());
            // Export and Import are disabled while there are unsaved changes, so they always work
            // on saved data.
            this.ExportCommand = new RelayCommand(() => EntityDocumentHelper.ExportToCsv(this.Document, this.dialogService), () => this.Document != null && !this.HasUpdates);
            this.ImportCommand = new RelayCommand(this.ImportFromCsv, () => this.Document != null && !this.HasUpdates);
            this.EditReportCommand = new RelayCommand(this.EditReports, this.EditReportCanExecute);
            // The launch commands only need a document here; the pending-changes prompt is made
            // inside the launch methods by EnsureNoPendingChangesOnCommand.
            this.LaunchEquipmentEditorCommand = new AwaitableDelegateCommand(
                async () => await this.LaunchEquipmentEditor(),
                () => this.Document != null);
            this.LaunchEquipGenCommand = new AwaitableDelegateCommand(
                async () => await this.LaunchEquipGen(),
                () => this.Document != null);
            this.LaunchProfileWizardCommand = new AwaitableDelegateCommand(
                async () => await this.LaunchProfileWizard(),
                () => this.Document != null);
            // Unlike the other launchers, this one also needs at least one selected row, because
            // the editor is opened for the first selected profile.
            this.LaunchComputerSetupEditorCommand = new AwaitableDelegateCommand(
                async () => await this.LaunchComputerSetupEditor(),
                this.ComputerSetupEditorCanExecute);
            // The tag commands do no save prompt of their own; they are disabled while HasUpdates
            // is true instead.
            this.ImportTagsCommand = new AwaitableDelegateCommand(
                async () => await this.ImportTags(),
                () => this.Document != null && !this.HasUpdates);
            this.ExportTagsCommand = new AwaitableDelegateCommand(
                async () => await this.ExportTags(),
                () => this.Document != null && !this.HasUpdates);
            this.RefreshTagsCommand = new AwaitableDelegateCommand(
                async () => await this.RefreshTags(),
                () => this.Document != null && !this.HasUpdates);
            this.RefreshAllTagsCommand = new AwaitableDelegateCommand(
                async () => await this.RefreshAllTags(),
                () => this.Document != null && !this.HasUpdates);
            this.NewDeviceCommand = new AwaitableDelegateCommand(async () => await this.NewDeviceWizard(), () => this.Document != null);
            this.DriverReferenceHelpCommand = new AwaitableDelegateCommand(
                async () => await this.LaunchDriverReferenceHelp(),
                () => this.Document != null);
            this.LaunchPowerScadaDeviceManagerCommand = new AwaitableDelegateCommand(
                async () => await this.LaunchPowerScadaDeviceManager(),
                () => this.Document != null);
            this.LaunchPowerScadaDeviceProfileEditorCommand = new AwaitableDelegateCommand(
                async () => await this.LaunchPowerScadaDeviceProfileEditor(),
                () => this.Document != null);
        }

        /// <summary>
        /// Raised after each ModifiedEntities.Changed of the current document, with the document's
        /// sender and arguments passed through unchanged.
        /// </summary>
        public event EventHandler<ModifiedEntitiesChangedArgs> EntityChanged;

        public PropertyGridViewModel PropertyGridViewModel { get; private set; }

        /// <summary>
        /// Mirrors the HasUpdates flag of the last ModifiedEntities.Changed notification and is
        /// forced to false when the document closes; the Save, Discard, Export, Import and tag
        /// commands read it.
        /// </summary>
        public bool HasUpdates
        {
            get
            {
                return this.hasUpdates;
            }

            set
            {
                if (this.hasUpdates == value)
                {
                    return;
                }

                this.hasUpdates = value;
                this.OnPropertyChanged("HasUpdates");
            }
        }

        /// <summary>
        /// True while the local flag is set or the monitor reports work. The setter only notifies
        /// for the local flag; monitor changes are relayed by the handler added in
        /// OnInitializeAsync.
        /// </summary>
        public bool IsWorkInProgress
        {
            get
            {
                return this.isWorkInProgress || (this.workInProgressMonitor != null && this.workInProgressMonitor.IsWorkInProgress);
            }

            private set
            {
                this.SetProperty(ref this.isWorkInProgress, value);
            }
        }

        public IEnumerable Datasource
        {
            get
            {
                return this.datasource;
            }

            set
            {
                if (object.Equals(value, this.datasource))
                {
                    return;
                }

                this.datasource = value;
                this.OnPropertyChanged("Datasource");
            }
        }

        /// <summary>
        /// Returns the task of whichever source is current; a caller that took the task before
        /// Uninitialize keeps the old, already-completed one.
        /// </summary>
        public Task<bool> InitializeCompletionTask
        {
            get { return this.initializeCompletionTask.Task; }
        }

        /// <summary>
        /// Setting null raises the change notification but skips OnSelectedItemsChanged, so the
        /// property grid keeps its previous objects; an empty sequence does update it.
        /// </summary>
        public IEnumerable<object> SelectedItems
        {
            get
            {
                return this.selectedItems;
            }

            set
            {
                if (object.Equals(value, this.selectedItems))
                {
                    return;
                }

                this.selectedItems = value;
                this.OnPropertyChanged("SelectedItems");
                if (this.selectedItems == null)
                {
                    return;
                }

                this.OnSelectedItemsChanged();
            }
        }

        public IEnumerable DefaultColumns
        {
            get
            {
                return this.defaultColumns;
            }

            set
            {
                if (object.Equals(value, this.defaultColumns))
                {
                    return;
                }

                this.defaultColumns = value;
                this.OnPropertyChanged("DefaultColumns");
            }
        }

        /// <summary>
        /// Only setting true raises a notification; setting false just stores the value.
        /// </summary>
        public bool IsAutoFittingColumns
        {
            get
            {
                return this.isAutoFittingColumns;
            }

            set
            {
                this.isAutoFittingColumns = value;
                if (this.isAutoFittingColumns)
                {
                    this.OnPropertyChanged("IsAutoFittingColumns");
                }
            }
        }

        public ICommand RefreshFilterCommand { get; private set; }

        public ICommand OnSetDatabaseTypeCommand { get; private set; }

        public ICommand ResetGridStateCommand { get; private set; }

        public ICommand SaveCommand { get; private set; }

        public ICommand DiscardCommand { get; private set; }

        public ICommand ForceDiscardCommand { get; private set; }

        public ICommand DeleteRowsCommand { get; private set; }

        public ICommand AutoFitColumnsCommand { get; private set; }

        public ICommand ExportCommand { get; private set; }

        public ICommand ImportCommand { get; private set; }

        public ICommand EditReportCommand { get; private set; }

        public ICommand LaunchEquipmentEditorCommand { get; private set; }

        public ICommand LaunchEquipGenCommand { get; private set; }

        public ICommand LaunchProfileWizardCommand { get; private set; }

        public ICommand LaunchComputerSetupEditorCommand { get; private set; }

        public IAvailableProjectsViewModel AvailableProjects { get; private set; }

        public ICommand ExportTagsCommand { get; private set; }

        public ICommand ImportTagsCommand { get; private set; }

        public ICommand RefreshTagsCommand { get; private set; }

        public ICommand RefreshAllTagsCommand { get; private set; }

        public ICommand NewDeviceCommand { get; private set; }

        public ICommand DriverReferenceHelpCommand { get; private set; }

        public ICommand LaunchPowerScadaDeviceProfileEditorCommand { get; private set; }

        public ICommand LaunchPowerScadaDeviceManagerCommand { get; private set; }

        /// <summary>
        /// CanDeleteRows is derived from this name, so its change is raised too.
        /// </summary>
        public string EntityName
        {
            get
            {
                return this.entityName;
            }

            set
            {
                if (value == this.entityName)
                {
                    return;
                }

                this.entityName = value;
                this.OnPropertyChanged("EntityName");
                this.OnPropertyChanged(() => this.CanDeleteRows);
            }
        }

        /// <summary>
        /// Moves the change and property handlers from the old document to the new one and copies
        /// the new document's identity name into EntityName. Setting null leaves EntityName as it
        /// was, which OnInitializeAsync relies on to tell whether the entity type changed.
        /// </summary>
        public IEntityDocument Document
        {
            get
            {
                return this.document;
            }

            private set
            {
                if (this.document == value)
                {
                    return;
                }

                if (this.document != null)
                {
                    this.document.ModifiedEntities.Changed -= this.OnModifiedEntitiesChanged;
                    this.document.PropertyChanged -= this.OnDocumentPropertyChanged;
                }

                this.document = value;

                if (this.document != null)
                {
                    this.document.PropertyChanged += this.OnDocumentPropertyChanged;
                    this.document.ModifiedEntities.Changed += this.OnModifiedEntitiesChanged;
                    this.EntityName = this.document.Identity.Name;
                }
            }
        }

        protected virtual string ControlId
        {
            get { return id; }
        }

        /// <summary>
        /// Example: for EntityName "PAGES" this is false, so DeleteRowsCommand stays disabled; any
        /// other name, including null, gives true.
        /// </summary>
        public bool CanDeleteRows => EntityName != "PAGES";

        protected bool IsDisposed { get; set; }

        /// <summary>
        /// True only when something is selected and no selected IClientEntity is in the Deleted
        /// state; items of other types are ignored. Example: two selected rows with one marked
        /// Deleted gives false.
        /// </summary>
        public bool EditReportCanExecute()
        {
            if (this.SelectedItems != null && this.SelectedItems.Any())
            {
                return this.SelectedItems.OfType<IClientEntity>()
                    .All(x => x.EditState != EditState.Deleted);
            }

            return false;
        }

        public bool ComputerSetupEditorCanExecute()
        {
            return this.Document != null && this.SelectedItems != null && this.SelectedItems.Any();
        }

        /// <summary>
        /// Opens the report file of each selected row in turn, one RunTask finishing before the
        /// next starts. Project names are matched case-insensitively against the registered
        /// projects, and rows whose project is not registered or whose REPORT value makes an
        /// invalid path are skipped.
        /// </summary>
        public async void EditReports()
        {
            ISystem system = await this.asbClientManager.GetSystem();
            IEntityDefinition entityDef;
            IReadOnlyCollection<IEntity> projects;
            IError error = system.GetProjects(out entityDef, out projects);

            // Maps PROJECTNAME to Path without regard to case; ToDictionary throws
            // ArgumentException if two projects have names that differ only in case.
            Dictionary<string, string> projectLookup = projects.ToDictionary(
                project => project["PROJECTNAME"].Value.ToString(),
                project => project["Path"].Value.ToString(),
                StringComparer.OrdinalIgnoreCase);
            foreach (IClientEntity entity in this.SelectedItems.OfType<IClientEntity>())
            {
                string projectName = entity["PROJECTNAME"].Value.ToString();
                string projectPath;
                // Check the project is registered in the current system.
                if (!projectLookup.TryGetValue(projectName, out projectPath))
                {
                    // This project has been externally removed. There is nothing we can do about this here.
                    continue;
                }

                // Example: project path C:\Proj\Demo with REPORT "Daily" gives
                // C:\Proj\Demo\Daily.RPT; REPORT "D:\Rpt\Daily.RPT" is rooted, so Path.Combine
                // returns it unchanged.
                string reportFile = entity["REPORT"].Value.ToString();
                string reportPath;
                try
                {
                    // If the REPORT field has no extension, make it .RPT
                    string extension = Path.GetExtension(reportFile);
                    if (string.IsNullOrEmpty(extension))
                    {
                        reportFile = Path.ChangeExtension(reportFile, ".RPT");
                    }

                    // If the REPORT field is an absolute path, it is not actually combined with anything.
                    reportPath = Path.Combine(projectPath, reportFile);
                }
                catch (ArgumentException)
                {
                    // Path.GetExtension, Path.ChangeExtension and Path.Combine throw
                    // ArgumentException for invalid path characters, so such a row is passed over.
                    continue;
                }

                await OperationContextHelper.RunTask(this.serviceProvider, "Config.EditReport", new[] { reportPath });
            }
        }

        /// <summary>
        /// Setting Document to null detaches its handlers, but EntityName is kept, so
        /// reinitializing with the same entity skips the default-column reset. The new completion
        /// source makes later awaiters wait for the next initialization.
        /// </summary>
        public void Uninitialize()
        {
            this.Datasource = null;
            this.virtualData = null;
            this.Document = null;

            this.initializeCompletionTask = new TaskCompletionSource<bool>();

            if (this.IsNavigationHere())
            {
                this.PropertyGridViewModel.ResetSelection();
            }
        }

        /// <summary>
        /// Passed to VirtualQueryableEntities as its factory for new rows; it needs Document to be
        /// set.
        /// </summary>
        public IClientEntity CreateNewEntity()
        {
            return this.Document.CreateDefaultEntity();
        }

        /// <summary>
        /// Asks for a CSV file, offering the document's name as the default (an entity named UNITS
        /// suggests UNITS.csv), then asks for confirmation. Only the OK command runs DoImportAsync,
        /// with a busy message while it runs; cancelling either dialog or leaving the file name
        /// empty does nothing.
        /// </summary>
        public void ImportFromCsv()
        {
            var dialogParameters = new FileDialogParametersEx
            {
                Filters = { new Tuple<string, string>(LocalResources.Projects_CSVFileType, @"*.csv") },
                Title = LocalResources.Projects_Import_FileOpenDialogTitle,
                FileName = string.Format(CultureInfo.CurrentUICulture, "{0}.csv", this.document.Identity.Name)
            };

            bool isDone = this.dialogService.DisplayFileOpenDialog(dialogParameters);
            if (isDone && !string.IsNullOrEmpty(dialogParameters.FileName))
            {
                var dialog = new ConfirmationDialogParameters
                {
                    Title = LocalResources.Projects_Import_Title,
                    ConfirmText = string.Format(
                        LocalResources.Projects_Import_ConfirmMessage,
                        this.document.DisplayName),
                    Commands =
                    {
                        new ConfirmationDialogCommand(
                            "OkButton",
                            JaldeMex.ValraRio.Services.Resources.ImportButton_Label,
                            true,
                            LocalResources.Projects_Import_BusyMessage,
                            string.Empty,
                            () => this.DoImportAsync(dialogParameters).ConvertToInteractionTaskResult()),
                        new ConfirmationDialogCancelCommand(false)
                    }
                };

                this.dialogService.DisplayConfirmationDialog(dialog);
            }
        }

        /// <summary>
        /// Delegates to the virtual data, so it needs a completed initialization.
        /// </summary>
        public void SetDirty()
        {
            this.virtualData.OnEndMultiRowEdit(0);
        }

        /// <summary>
        /// The type argument is ignored; the same resource manager of this assembly is always
        /// returned.
        /// </summary>
        public ResourceManager GetResourceManager(Type type)
        {
            return Resources.ResourceManager;
        }

        /// <summary>
        /// Recounts the virtual items without awaiting the result; it does nothing before
        /// initialization or after Uninitialize.
        /// </summary>
        public virtual void Refresh()
        {
            if (this.virtualData == null)
            {
                return;
            }

            this.virtualData.RefreshVirtualItemCount().Ignore();
        }

        /// <summary>
        /// Builds the same filtered and sorted query the grid shows and asks the repository for the
        /// row offset of the given id. With no document or virtual data the error stays null, and
        /// that case shows the warning too. The result is decided by the index alone, so it is
        /// false whenever the index is left at -1.
        /// </summary>
        public bool EntityIdToVirtualIndex(string entityId, out int index)
        {
            index = -1;

            IError error = null;
            if (this.Document != null && this.virtualData != null)
            {
                var query = this.document.Contents.SplitWhere(this.virtualData.FilterDescriptors)
                    .Sort(this.virtualData.SortDescriptors);
                error = this.Document.Repository.GetOffsetFromEntityId(query.Expression, entityId, out index);
            }

            if (error == null || error.ErrorCode != ErrorCode.BrowseProviderOk)
            {
                // Display a warning as to why Goto can't find the record.
                ConfirmationDialogParameters confirmationDialog = new ConfirmationDialogParameters
                {
                    Title = Resources.GotoErrorDialog_Title,
                    ConfirmText = Resources.GotoErrorDialog_ErrorMessage,
                    IsCloseButtonVisible = false,
                    Commands =
                    {
                        new ConfirmationDialogSimpleCommand(
                            "OkButton",
                            JaldeMex.ValraRio.Services.Resources.OkButton_Label,
                            isDefault: true)
                    }
                };
                this.dialogService.DisplayConfirmationSimpleDialog(confirmationDialog);
            }

            return index != -1;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Services are resolved only once; if either is missing an InvalidOperationException is
        /// thrown, but the finally block still clears the busy flag and completes the
        /// initialization task. The view is rebuilt only when OpenDocument returns a different
        /// document than the current one.
        /// </summary>
        protected override async Task<bool> OnInitializeAsync()
        {
            try
            {
                if (this.documentManager == null)
                {
                    this.documentManager = this.serviceProvider.GetService(typeof(IDocumentManager)) as IDocumentManager;

                    if (this.documentManager != null)
                    {
                        // The scheduler is captured here, on the first call that finds the
                        // document manager, and OnClosed runs on it later.
                        this.taskScheduler = TaskScheduler.FromCurrentSynchronizationContext();

                        this.documentManager.DocumentClosed += this.OnDocumentClosed;
                        this.documentManager.DocumentSaving += this.DocumentManagerOnDocumentSaving;
                        this.documentManager.DocumentDiscarding += this.DocumentManagerOnDocumentDiscarding;
                    }
                }

                if (this.dialogService == null)
                {
                    this.dialogService = this.serviceProvider.GetService(typeof(IDialogService)) as IDialogService;
                }

                if (this.documentManager == null || this.dialogService == null)
                {
                    throw new InvalidOperationException("Could not find required services");
                }

                this.IsWorkInProgress = true;

                var document = await this.documentManager.OpenDocument(this.ContentUri, null, default);
                var entityDocument = document as IEntityDocument;

                // If the manager returns the document already shown, the data, monitor and
                // Datasource are left as they are.
                if (this.Document != entityDocument)
                {
                    var entityNameBeforeChange = this.EntityName;
                    this.Document = entityDocument;
                    if (this.Document != null)
                    {
                        // Document's setter has just updated EntityName, so this compares the old
                        // and new entity names; reopening the same entity keeps the current
                        // DefaultColumns.
                        if (entityNameBeforeChange != this.EntityName)
                        {
                            await this.InitializeDefaultColumns();
                        }

                        // ReturnZero is set to true only while the virtual data and the monitor
                        // are created, and set back to false afterwards.
                        var entities = this.Document.Contents as QueryableEntities<DynamicObject>;

                        if (entities != null)
                        {
                            entities.ReturnZero = true;
                        }

                        // LoadSize sets the paging size of the virtual collection to 100 rows.
                        this.virtualData = new VirtualQueryableEntities(this.Document, this.CreateNewEntity, this.EventAggregatorService)
                        {
                            LoadSize = 100,
                        };

                        this.workInProgressMonitor = new WorkInProgressMonitor(this.serviceProvider, Generic.Events.WorkScope.Local, this.virtualData);
                        // The monitor's changes are turned into an IsWorkInProgress notification,
                        // since that getter includes the monitor's state.
                        this.workInProgressMonitor.PropertyChanged += (sender, args) => this.OnPropertyChanged(() => this.IsWorkInProgress);

                        if (entities != null)
                        {
                            entities.ReturnZero = false;
                        }

                        // Datasource is assigned last, so the grid binds to a collection whose
                        // monitor and settings are already in place.
                        this.Datasource = this.virtualData;
                    }
                }

                // The enumeration provider is loaded for any entity document, whether or not the
                // view was rebuilt.
                if (entityDocument != null)
                {
                    await entityDocument.EnumerationProvider.LoadAsync();
                }
            }
            finally
            {
                this.IsWorkInProgress = false;
                this.OnInitializeComplete();
            }

            return true;
        }

        /// <summary>
        /// TrySetResult makes a repeated initialization without Uninitialize harmless, since the
        /// source is already complete.
        /// </summary>
        protected virtual void OnInitializeComplete()
        {
            this.initializeCompletionTask.TrySetResult(true);
        }

        /// <summary>
        /// Only the view being navigated to pushes its selection to the property grid.
        /// </summary>
        protected virtual void OnSelectedItemsChanged()
        {
            if (this.IsNavigationHere())
            {
                this.UpdatePropertyGrid();
            }
        }

        /// <summary>
        /// The second ToArray copies the array even when the selection already is one, so the
        /// property grid gets its own array.
        /// </summary>
        protected virtual void UpdatePropertyGrid()
        {
            IEnumerable<object> objects = this.SelectedItems;
            object[] array = objects as object[] ?? objects.ToArray();
            this.PropertyGridViewModel.PreSelectedObjects = array.ToArray();
        }

        /// <summary>
        /// Called by DeleteRowsCommand with every selected row before any is removed from the
        /// virtual data.
        /// </summary>
        protected virtual void OnDeleting(ICollection<IClientEntity> entities)
        {
        }

        /// <summary>
        /// Called from DocumentManagerOnDocumentSaving only for this view's document.
        /// </summary>
        protected virtual void OnSaving(EventArgs e)
        {
        }

        /// <summary>
        /// Called from DocumentManagerOnDocumentDiscarding only for this view's document.
        /// </summary>
        protected virtual void OnDiscarding(EventArgs e)
        {
        }

        /// <summary>
        /// With disposing false nothing is done. Clearing Document detaches the document's
        /// ModifiedEntities and property handlers.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.documentManager != null)
                {
                    this.documentManager.DocumentClosed -= this.OnDocumentClosed;
                    this.documentManager.DocumentSaving -= this.DocumentManagerOnDocumentSaving;
                    this.documentManager.DocumentDiscarding -= this.DocumentManagerOnDocumentDiscarding;
                }

                this.Document = null;
                this.IsDisposed = true;
            }
        }

        /// <summary>
        /// Fills PROJECTNAME with the document's main project name and GUID with a new GUID, each
        /// only when the entity has that field and its value is null or empty. The string casts
        /// throw InvalidCastException if a field holds a non-string value.
        /// </summary>
        protected virtual void OnEntityAdded(IClientEntity entity)
        {
            if (entity.EntityDefinition.FieldDefinitions.Any(
                    field => field.FieldDefinitionRef == "PROJECTNAME")
                && string.IsNullOrEmpty((string)entity["PROJECTNAME"].Value))
            {
                entity.UpdateField("PROJECTNAME", this.Document.MainProjectName);
            }

            if (entity.EntityDefinition.FieldDefinitions.Any(
                    field => field.FieldDefinitionRef == "GUID")
                && string.IsNullOrEmpty((string)entity["GUID"].Value))
            {
                entity.UpdateField("GUID", Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Save, Discard, Copy, Paste and DeleteRows are added for every entity. The rest depends
        /// on EntityName as it is when this runs and on which tools PowerScadaUtilities reports as
        /// installed.
        /// </summary>
        protected override void OnRegisterCommands()
        {
            var isPowerScadaInstalled = PowerScadaUtilities.IsPowerScadaInstalled();
            var isDeviceProfileEditorInstalled = PowerScadaUtilities.IsDeviceProfileEditorInstalled();
            var isIoDeviceManagerInstalled = PowerScadaUtilities.IsIoDeviceManagerInstalled();

            // Commands can come and go, depending on the IsReadOnly status of the contents,
            // and indeed the protocol.
            this.CommandManager.AddSimpleCommand(this.SaveCommand, ControlsModule.UIProvider.GetUI("Save"))
                               .AddSimpleCommand(this.DiscardCommand, ControlsModule.UIProvider.GetUI("Discard"))
                               .BeginCommandGroup()
                               .AddSimpleCommand(ApplicationCommands.Copy, ControlsModule.UIProvider.GetUI("Copy"))
                               .AddSimpleCommand(ApplicationCommands.Paste, ControlsModule.UIProvider.GetUI("Paste"))
                               .AddSimpleCommand(this.DeleteRowsCommand, ControlsModule.UIProvider.GetUI("DeleteRows"));
            // Example: PAGES gets Export but not Import; PROFILE, USERS, INCLUDE and SCRPRFL get
            // neither.
            if (this.EntityName != "PROFILE" && this.EntityName != "USERS" && this.EntityName != "INCLUDE" && this.EntityName != "SCRPRFL")
            {
                this.CommandManager.BeginCommandGroup().AddSimpleCommand(this.ExportCommand, ControlsModule.UIProvider.GetUI("Export"));

                if (this.EntityName != "PAGES")
                {
                    this.CommandManager.AddSimpleCommand(this.ImportCommand, ControlsModule.UIProvider.GetUI("Import"));
                }
            }

            // Entity names not listed here add no command group of their own.
            switch (this.EntityName)
            {
                case "VARIABLE":
                    this.CommandManager.BeginCommandGroup()
                        .AddSimpleCommand(this.RefreshAllTagsCommand, ControlsModule.UIProvider.GetUI("RefreshAllTags"));
                    break;
                case "REPORTS":
                    this.CommandManager.BeginCommandGroup()
                                       .AddSimpleCommand(this.EditReportCommand, ControlsModule.UIProvider.GetUI("EditReportFormat"));
                    break;
                case "UNITS":
                    // The group for the device editors is opened only if at least one of them is
                    // installed, so no empty group is added.
                    if (isPowerScadaInstalled && (isDeviceProfileEditorInstalled || isIoDeviceManagerInstalled))
                    {
                        this.CommandManager.BeginCommandGroup();

                        if (isDeviceProfileEditorInstalled)
                        {
                            this.CommandManager.AddSimpleCommand(this.LaunchPowerScadaDeviceProfileEditorCommand, ControlsModule.UIProvider.GetUI("PowerSCADA_DeviceProfileEditor"));
                        }

                        if (isIoDeviceManagerInstalled)
                        {
                            this.CommandManager.AddSimpleCommand(this.LaunchPowerScadaDeviceManagerCommand, ControlsModule.UIProvider.GetUI("PowerSCADA_IODeviceManager"));
                        }
                    }

                    // UNITS always gets the tag group and the device group; only the label of the
                    // new-device command changes with the installation check.
                    this.CommandManager.BeginCommandGroup()
                                       .AddSimpleCommand(this.ExportTagsCommand, ControlsModule.UIProvider.GetUI("ExportTags"))
                                       .AddSimpleCommand(this.ImportTagsCommand, ControlsModule.UIProvider.GetUI("ImportTags"))
                                       .AddSimpleCommand(this.RefreshTagsCommand, ControlsModule.UIProvider.GetUI("RefreshTags"))
                                       .BeginCommandGroup()
                                       .AddSimpleCommand(this.NewDeviceCommand, ControlsModule.UIProvider.GetUI(isPowerScadaInstalled ? "PowerSCADA_NewPLC_Device" : "NewDevice"))
                                       .AddSimpleCommand(this.DriverReferenceHelpCommand, ControlsModule.UIProvider.GetUI("DriverReferenceHelp"));
                    break;
                // All six equipment entities share the same pair of editor commands.
                case "EQUIP":
                case "EQSTATE":
                case "EQREF":
                case "EQPARAM":
                case "EQCONFIG":
                case "EQTYPE":
                    this.CommandManager.BeginCommandGroup()
                                       .AddSimpleCommand(this.LaunchEquipmentEditorCommand, ControlsModule.UIProvider.GetUI("EquipmentEditor"))
                                       .AddSimpleCommand(this.LaunchEquipGenCommand, ControlsModule.UIProvider.GetUI("EquipGen"));
                    break;
                // The wizard's label changes with the installation check; the setup editor command
                // also needs a selected row to be enabled.
                case "PROFILE":
                    this.CommandManager.BeginCommandGroup()
                                       .AddSimpleCommand(this.LaunchProfileWizardCommand, ControlsModule.UIProvider.GetUI(isPowerScadaInstalled ? "PowerSCADA_Torleren_ComputerProfileWizard" : "ProfileWizard"))
                                       .AddSimpleCommand(this.LaunchComputerSetupEditorCommand, ControlsModule.UIProvider.GetUI("ComputerSetupEditor"));
                    break;
            }
        }

        /// <summary>
        /// Notifications for other documents are ignored. The match is checked here, before
        /// OnClosed is queued on the captured scheduler.
        /// </summary>
        private void OnDocumentClosed(object sender, DocumentEventArgs args)
        {
            if (args.Document != this.Document)
            {
                return;
            }

            Task.Factory.StartNew(() => this.OnClosed(args), CancellationToken.None, TaskCreationOptions.None, this.taskScheduler);
        }

        /// <summary>
        /// The manager raises this for every document, so only events for this view's document
        /// reach OnSaving.
        /// </summary>
        private void DocumentManagerOnDocumentSaving(object sender, DocumentEventArgs args)
        {
            if (this.Document == args.Document)
            {
                this.OnSaving(args);
            }
        }

        /// <summary>
        /// Filtered the same way as saving, so OnDiscarding only sees this view's document.
        /// </summary>
        private void DocumentManagerOnDocumentDiscarding(object sender, DocumentEventArgs args)
        {
            if (this.Document == args.Document)
            {
                this.OnDiscarding(args);
            }
        }

        /// <summary>
        /// Does nothing unless a filter is active. The document and virtual data are copied to
        /// locals so the refresh keeps working on the same objects even if Uninitialize clears the
        /// fields meanwhile; RefreshView runs on the thread pool, then the item count is refreshed.
        /// </summary>
        private async Task RefreshFilter()
        {
            if (this.Document == null || this.virtualData == null || !this.virtualData.IsFiltered)
            {
                return;
            }

            var currentDocument = this.Document;
            var currentData = this.virtualData;
            var expression = currentDocument.Contents.SplitWhere(currentData.FilterDescriptors)
                .Sort(currentData.SortDescriptors).Expression;
            this.IsWorkInProgress = true;
            await Task.Run(() => { return currentDocument.Repository.RefreshView(expression); });
            await currentData.RefreshVirtualItemCount();
            this.IsWorkInProgress = false;
        }

        /// <summary>
        /// Processes the rows one at a time. Each row's current settings go into an
        /// IODeviceBrowseRec, the "Config.OnSetDatabaseType" task fills in the same record, and its
        /// values are written back to the row.
        /// </summary>
        private async Task OnSetDatabaseType(IEnumerable<IClientEntity> selectedEntities)
        {
            foreach (var clientEntity in selectedEntities)
            {
                var dataExchange = new IODeviceBrowseRec
                {
                    // Grab the current settings to pass into the provider,
                    PROJECT = (string)clientEntity["PROJECTNAME"].Value,
                    SERVER = (string)clientEntity["SERVER"].Value,
                    NAME = (string)clientEntity["NAME"].Value,
                    DRIVERID = (string)clientEntity["DRIVERID"].Value,
                    PROTOCOL = (string)clientEntity["PROTOCOL"].Value,
                    ADDRESS = (string)clientEntity["ADDR"].Value
                };

                var result = await OperationContextHelper.RunTask(this.serviceProvider, "Config.OnSetDatabaseType", dataExchange);

                // Always update the enabled check box as this will always come back changed by the provider
                // if the driverid is not a database driver. If it is a database driver,
                // the enablecheckbox will come back either checked or unchecked depending on
                // whether the external database table is null or not.
                if (result.Success)
                {
                    // The connection string and external database flag are written back only on a
                    // successful result.
                    clientEntity.UpdateField("CONNSTRING", dataExchange.CONNSTRING);
                    clientEntity.UpdateField("EXTERNDB", dataExchange.EXTERNDB);
                }

                // These flags are set by some offline gen provider depending on how the 
                clientEntity.UpdateField("LIVEUPDATE", dataExchange.LIVEUPDATE);
                // These three flags are written back whatever the result, taking whatever values
                // the record holds after the task.
                clientEntity.UpdateField("TAGGEN", dataExchange.TAGGEN);
                clientEntity.UpdateField("TAGGENTEMP", dataExchange.TAGGENTEMP);
            }
        }

        /// <summary>
        /// The definition cache is fetched before the name check; a null EntityName leaves
        /// DefaultColumns unchanged. An unknown entity gives null columns, otherwise all fields not
        /// marked hidden, in definition order.
        /// </summary>
        private async Task InitializeDefaultColumns()
        {
            IEntityDefinitionFactory entityDefinitionFactory = await this.asbClientManager.GetEntityDefinitionCache();

            if (this.EntityName == null)
            {
                return;
            }

            IEntityDefinition fromCache = entityDefinitionFactory.Create(this.EntityName);
            this.DefaultColumns = fromCache == null ? null : fromCache.FieldDefinitions.Where(f => !f.IsHidden).ToList();
        }

        /// <summary>
        /// OnEntityAdded runs only on the change into Added, so later notifications for a row
        /// already in Added do not fill its fields again. EntityChanged is raised after the
        /// defaults are applied.
        /// </summary>
        private void OnModifiedEntitiesChanged(object sender, ModifiedEntitiesChangedArgs args)
        {
            this.HasUpdates = args.HasUpdates;

            if (args.Entity != null
                && args.OldEntityState != EditState.Added
                && args.Entity.EditState == EditState.Added)
            {
                this.OnEntityAdded(args.Entity);
            }

            if (this.EntityChanged != null)
            {
                this.EntityChanged(sender, args);
            }
        }

        /// <summary>
        /// The checks run inside the UI callback, so a notification from a document that has since
        /// been replaced is ignored. Only IsDirty becoming false triggers the refresh.
        /// </summary>
        private void OnDocumentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This event may arise on a background thread.
            DispatcherHelper.UIDispatcher.BeginInvoke(
                (Action)(
                    () =>
                        {
                            // when IsDirty == false, it means the document has been reverted. see OnDiscarded().
                            // here we have to refresh the grid content manually, because there's no entity updating event.
                            var doc = sender as IDocument;
                            if (doc != null && doc == this.Document && e.PropertyName == "IsDirty" && doc.IsDirty == false && this.virtualData != null)
                            {
                                this.virtualData.RefreshVirtualItemCount().Ignore();
                            }
                        }));
        }

        /// <summary>
        /// Clearing Document detaches its handlers, and clearing HasUpdates disables Save and
        /// Discard; the virtual data and Datasource stay in place.
        /// </summary>
        private void OnClosed(DocumentEventArgs documentClosedEventArgs)
        {
            // Take whatever action is necessary after this document has been closed.
            this.Document = null;
            this.HasUpdates = false;
        }

        /// <summary>
        /// The selection is cleared with an empty sequence, not null, so the SelectedItems setter
        /// still runs OnSelectedItemsChanged.
        /// </summary>
        private void OnMainProjectChanged(object sender, AvailableProjectsArgs e)
        {
            if (this.Document == null)
            {
                return;
            }

            // We have to close the document. The entity file is project agnostic, but some data, such as the completion types, are context sensitive.
            this.documentManager.CloseDocument(this.Document);
            this.SelectedItems = Enumerable.Empty<object>();
            this.PropertyGridViewModel.ResetSelection();
        }

        /// <summary>
        /// The whole import runs on the thread pool and ConfigureAwait(false) keeps the
        /// continuation off the UI context. Opening the file with FileShare.ReadWrite lets the
        /// import read a file another process has open for writing.
        /// </summary>
        private async Task<IError> DoImportAsync(FileDialogParametersEx dialogParameters)
        {
            IError error = await Task.Run(
                async () =>
                    {
                        FileStream dataStream;
                        try
                        {
                            dataStream = new FileStream(dialogParameters.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        }
                        catch (Exception e)
                        {
                            // The exception types are compared exactly, not by inheritance.
                            // Example: a DriveNotFoundException derives from IOException but is
                            // not listed, so it is rethrown instead of being turned into an import
                            // error.
                            if (e.GetType() == typeof(UnauthorizedAccessException)
                                || e.GetType() == typeof(PathTooLongException)
                                || e.GetType() == typeof(DirectoryNotFoundException)
                                || e.GetType() == typeof(FileNotFoundException)
                                || e.GetType() == typeof(IOException))
                            {
                                return new TorlerenError(
                                    ErrorCode.BrowseProviderUpdateFailed,
                                    e.HResult,
                                    ErrorSeverity.ConfigurationError,
                                    string.Format(LocalResources.Projects_Import_ErrorMessage, dialogParameters.FileName),
                                    string.Empty,
                                    string.Empty);
                            }

                            throw;
                        }

                        // Add a flag when the import to differentiate with bulk import for MCS. to assign a default check value for IsEquipment field
                        var graphicsEditor = this.serviceProvider.GetService(typeof(IGraphicsEditor)) as IGraphicsEditor;
                        // The graphics editor, if one is registered, is told an import is running
                        // for the length of the Import call.
                        graphicsEditor?.NotifyDbfImport(true);
                        var result = await this.Document.Import(dataStream);
                        graphicsEditor?.NotifyDbfImport(false);

                        // On success the grid is rebound through a UI-thread recount; the result
                        // is returned unchanged.
                        if (result.ErrorCode == ErrorCode.BrowseProviderOk)
                        {
                            // Refreshing the virtual item count will cause the grid to rebind.
                            // Wrap it in a begininvoke so any watchers of the PropertyChanged event on the
                            // document have a chance to do whatever they must before this happens.
                            DispatcherHelper.CheckBeginInvokeOnUI(() => this.virtualData.RefreshVirtualItemCount().Ignore());
                        }
                        else
                        {
                            // A failed import is wrapped in a BrowseProviderAborted error that
                            // keeps the original as its only inner error.
                            result = new TorlerenError(
                                ErrorCode.BrowseProviderAborted,
                                0,
                                ErrorSeverity.ConfigurationError,
                                string.Format(result.Message),
                                string.Empty,
                                string.Empty)
                            {
                                InnerErrors = new List<IError>()
                                {
                                    result
                                }
                            };
                        }

                        return result;
                    })
                .ConfigureAwait(false);

            return error;
        }

        private async Task LaunchEquipmentEditor()
        {
            // The tool is started only if there are no unsaved changes or the user did not cancel
            // the save prompt.
            if (this.EnsureNoPendingChangesOnCommand(Resources.EquipmentEditor_Label))
            {
                await OperationContextHelper.RunTask(this.serviceProvider, "Config.EquipmentEditor", null);
            }
        }

        private async Task LaunchEquipGen()
        {
            if (this.EnsureNoPendingChangesOnCommand(Resources.EquipGen_Label))
            {
                await OperationContextHelper.RunTask(this.serviceProvider, "Config.EquipGen", null);
            }
        }

        private async Task LaunchProfileWizard()
        {
            if (!this.EnsureNoPendingChangesOnCommand(Resources.ProfileWizard_Label))
            {
                return;
            }

            await OperationContextHelper.RunTask(this.serviceProvider, "Config.ProfileWizard", null);
        }

        /// <summary>
        /// Opens the setup editor for the first selected profile. The row must have both
        /// PROJECTNAME and NAME filled in, otherwise a notification is shown; the save prompt uses
        /// the profile wizard label as its title.
        /// </summary>
        private async Task LaunchComputerSetupEditor()
        {
            if (!this.EnsureNoPendingChangesOnCommand(Resources.ProfileWizard_Label))
            {
                return;
            }

            var firstSelectedItem = this.SelectedItems == null
                ? null
                : this.SelectedItems.FirstOrDefault() as IClientEntity;
            var projectName = firstSelectedItem == null
                ? null
                : firstSelectedItem["PROJECTNAME"].Value as string;
            var profileName = firstSelectedItem == null
                ? null
                : firstSelectedItem["NAME"].Value as string;
            if (string.IsNullOrWhiteSpace(profileName) || string.IsNullOrWhiteSpace(projectName))
            {
                var notification = new NotificationDialogParameters
                {
                    Title = LocalResources.Profiles_Label,
                    Text = PowerScadaUtilities.IsPowerScadaInstalled() ? LocalResources.PowerSCADA_ComputerProfiles_Select_ErrorMessage : LocalResources.Profiles_Select_ErrorMessage
                };

                this.dialogService.DisplayNotificationDialog(notification);

                return;
            }

            ISystem system = await this.asbClientManager.GetSystem();
            // Single throws unless exactly one registered project matches the name, ignoring case.
            IEntity project = system.GetProjects().Single(
                p => string.Compare(projectName, (string)p["PROJECTNAME"].Value, StringComparison.OrdinalIgnoreCase) == 0);
            // Example: project PATH "C:\Proj" and NAME "Client1" give C:\Proj\Client1.ini.
            string profilePath = Path.Combine((string)project["PATH"].Value, profileName + ".ini");
            if (!File.Exists(profilePath))
            {
                var dialogParameters = new ConfirmationDialogParameters
                {
                    Title = LocalResources.Profiles_Label,
                    ConfirmText = string.Format(LocalResources.EntityViewModel_Would_you_like_to_create_profile, profileName),
                    IsCloseButtonVisible = false,
                    Commands =
                        {
                            new ConfirmationDialogSimpleCommand("YesButton", JaldeMex.ValraRio.Services.Resources.YesButton_Label, isDefault: true),
                            new ConfirmationDialogSimpleCommand("NoButton", JaldeMex.ValraRio.Services.Resources.NoButton_Label, isDefault: false)
                        }
                };

                // Any answer other than Yes, including closing the dialog, cancels the launch
                // without creating the file.
                var result = this.dialogService.DisplayConfirmationSimpleDialog(dialogParameters);
                if (result != "YesButton")
                {
                    return;
                }

                try
                {
                    // Calling Dispose is important for freeing handles.
                    File.Create(profilePath).Dispose();
                }
                catch (SystemException x)
                {
                    // A SystemException while creating the file is shown to the user and stops the
                    // launch.
                    string message = LocalResources.EntityViewModel_A_problem_occurred_while_creating_a_new_profile + Environment.NewLine + Environment.NewLine + x.GetDisplayMessage();
                    NotificationHelper.DisplayNotificationDialog(this.dialogService, message, LocalResources.Profiles_Label);
                    return;
                }
            }

            // Example: project "Demo" and profile "Client1" give the arguments -R"Demo" and
            // -AClient1.
            await OperationContextHelper.RunTask(
                this.serviceProvider,
                "Config.ComputerSetupEditor",
                new List<object> { "-R\"" + projectName + "\"", "-A" + profileName });
        }

        private async Task ImportTags()
        {
            // The tag tasks have no save prompt; their commands are disabled while HasUpdates is
            // true.
            await OperationContextHelper.RunTask(this.serviceProvider, "Config.ImportTags", null);
        }

        private async Task ExportTags()
        {
            await OperationContextHelper.RunTask(this.serviceProvider, "Config.ExportTags", null);
        }

        private async Task RefreshTags()
        {
            await OperationContextHelper.RunTask(this.serviceProvider, "Config.RefreshTags", null);
        }

        private async Task RefreshAllTags()
        {
            await OperationContextHelper.RunTask(this.serviceProvider, "Config.RefreshAllTags", null);
        }

        /// <summary>
        /// Starts the new-device task for the project of the first selected row, or with null when
        /// nothing is selected or that row has no project name.
        /// </summary>
        private async Task NewDeviceWizard()
        {
            if (!this.EnsureNoPendingChangesOnCommand(Resources.NewDevice_Label))
            {
                return;
            }

            var system = await this.asbClientManager.GetSystem();

            IEntityDefinition entityDefs;
            IReadOnlyCollection<IEntity> projects;
            system.GetProjects(out entityDefs, out projects);

            // Keys are case-insensitive; duplicate names that differ only in case make
            // ToDictionary throw.
            Dictionary<string, IEntity> projectLookup = projects.ToDictionary(
                project => project["PROJECTNAME"].Value.ToString(),
                project => project,
                StringComparer.OrdinalIgnoreCase);

            var firstSelectedItem = this.SelectedItems == null
                ? null
                : this.SelectedItems.FirstOrDefault() as IClientEntity;
            var projectName = firstSelectedItem == null
                ? null
                : firstSelectedItem["PROJECTNAME"].Value as string;

            IEntity curProject = null;
            if (!string.IsNullOrEmpty(projectName))
            {
                // Unlike EditReports, a selected project that is not registered is not skipped:
                // the indexer throws KeyNotFoundException.
                curProject = projectLookup[projectName];
            }

            await OperationContextHelper.RunTask(this.serviceProvider, "Config.NewDevice", curProject);
        }

        private async Task LaunchDriverReferenceHelp()
        {
            await OperationContextHelper.RunTask(this.serviceProvider, "Config.DriverReferenceHelp", null);
        }

        private async Task LaunchPowerScadaDeviceProfileEditor()
        {
            if (!this.EnsureNoPendingChangesOnCommand(Resources.PowerSCADA_DeviceProfileEditor_Label))
            {
                return;
            }

            await OperationContextHelper.RunTask(this.serviceProvider, "PowerSCADA.DeviceProfileEditor", null);
        }

        private async Task LaunchPowerScadaDeviceManager()
        {
            if (!this.EnsureNoPendingChangesOnCommand(Resources.PowerSCADA_IODeviceManager_Label))
            {
                return;
            }

            await OperationContextHelper.RunTask(this.serviceProvider, "PowerSCADA.DeviceManager", null);
        }

        /// <summary>
        /// Returns true straight away when there are no unsaved changes. Otherwise it shows the
        /// modal save dialog titled with the command name, and any result except "CancelButton"
        /// lets the command go on.
        /// </summary>
        private bool EnsureNoPendingChangesOnCommand(string commandName)
        {
            if (!this.HasUpdates)
            {
                return true;
            }

            var confirmationDialog = new ConfirmSaveFileDialog(
                this.documentManager,
                this.Document,
                isCancellable: true,
                title: commandName,
                text: Resources.ConfirmSaveOnCommand_Text,
                prompt: Resources.ConfirmSaveOnCommand_Prompt);

            string result = this.dialogService.DisplayModalDialog(confirmationDialog);
            return result != "CancelButton";
        }

        /// <summary>
        /// True when at least one row is selected; used by DeleteRowsCommand's CanExecute.
        /// </summary>
        private bool GridDataSelected()
        {
            return this.SelectedItems != null && this.SelectedItems.Any();
        }
    }
}
