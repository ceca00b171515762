/*
 * View model for the compile message panel. The constructor queues InitializeAsync on the current
 * dispatcher; that method fetches the project manager and system, reads the active project, and
 * subscribes to project, entity and compiler/pack/page events. The Initialize command runs
 * InitializeControlAsync once, which opens the ERRLOG document, builds the grid's columns and
 * virtual data source, and counts errors and warnings. The counts, an unreadable-file flag and a
 * cancellation source that is non-null while a count runs feed ErrorCountInformation and
 * ErrorCountState. Start messages suspend repository refresh and end messages resume it. A
 * successful compile expands a collapsed tab, and a 3-second timer collapses it again if the state
 * is still IsCompiled.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows.Input;
    using System.Windows.Threading;
    using ArchestrA.Visualization.Controls;
    using Newtonsoft.Json;
    using Telerik.Windows.Data;

    using JaldeMex.ValraRio.Services;
    using JaldeMex.ValraRio.Services.DocumentService;
    using JaldeMex.ValraRio.Services.Events;
    using JaldeMex.Common.RequestQueue;
    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.Common.Util;
    using JaldeMex.SCADASystem;

    /// <summary>
    /// The view model for the compile messages.
    /// </summary>
    internal class CompileErrorsViewModel :
        ViewModelBase,
        IExpandableTabControlItem,
        IDisposable
    {
        /// <summary>
        /// One name serves as the document URI segment, the repository name and the entity
        /// definition name. HandleEntityChangedEvent compares it against an upper-cased repository
        /// reference, so it has to stay upper case to match.
        /// </summary>
        private const string EntityName = "ERRLOG";

        /// <summary>
        /// The field that holds each row's error type. It is the control's sort column, the key for
        /// help topic lookup and the field read while counting.
        /// </summary>
        public const string DefaultSortColumn = "E_TYPE";

        /// <summary>
        /// Counting compares these three type strings ignoring case, but the switch in
        /// SetHelpTopicId matches them exactly.
        /// </summary>
        private const string ErrorTypeError = "ERROR";

        private const string ErrorTypeWarning = "WARNING";

        private const string ErrorTypeFatal = "FATAL";

        /// <summary>
        /// The help topic is kept as the enum's integer written as a decimal string, the same form
        /// SetHelpTopicId produces for the other topics.
        /// </summary>
        private static readonly string defaultHelpTopicId = $"{(int)Services.HelpTopicId.Compile_Error_Properties}";

        /// <summary>
        /// Interval is 3000 ms. System.Timers.Timer raises Elapsed on a thread-pool thread, so the
        /// handler below marshals the collapse to the UI thread.
        /// </summary>
        private readonly System.Timers.Timer autoCollapseExpandableTabTimer = new System.Timers.Timer(3000);

        private readonly INavigationService navigationService;

        private readonly IAsbClientManager asbClientManager;

        private readonly JaldeMex.ValraRio.Services.EventAggregator.IEventAggregatorService eventAggregator;

        private readonly IDocumentManager documentManager;

        private readonly ICommand initializeCommand;

        private readonly ExpandableTabControlViewModel expandableTabControlViewModel;

        /// <summary>
        /// Queues count requests so a new count goes through the same queue that may still hold an
        /// earlier, cancelled one.
        /// </summary>
        private readonly IRequestQueue countErrorsRequestQueue;

        private IProjectManager projectManager;

        private ISystem system;

        private IEnumerable defaultColumns;

        private IEnumerable datasource;

        private bool isInitializing;

        private bool isInitialized;

        private bool isSelected;

        private IEntity activeProject;

        private string activeProjectName;

        private bool isCompiled;

        private int countErrors;

        private int countWarnings;

        private bool fileCouldNotBeRead;

        /// <summary>
        /// Non-null while a count is in flight. Both state properties check it first, so any
        /// in-flight count shows as Calculating.
        /// </summary>
        private CancellationTokenSource countErrorsCancellationTokenSource;

        private string helpTopicId;

        /// <summary>
        /// Enum which defines the possible values that the utility may receive from the Vis code as wParam.
        /// </summary>
        private enum AppThatSentCompileMsg
        {
            Other = 0,
            Compiler = 1
        }

        /// <summary>
        /// Enum which defines the possible values that the utility may receive from the Vis code as lParam.
        /// </summary>
        private enum CompilerChangeType
        {
            /// <summary>
            /// HandleCompileMessage compares the message's WParam against NothingToCompile (3) to
            /// skip the tab pop-up.
            /// </summary>
            IncrementalChanges = 1,
            GlobalChanges = 2,
            NothingToCompile = 3
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CompileErrorsViewModel"/> class.
        /// </summary>
        /// <param name="clientManager">The ASB client manager service.</param>
        /// <param name="navigationService">The navigation service.</param>
        /// <param name="eventAggregator">The event aggregator service.</param>
        /// <param name="documentManager">The document manager.</param>
        /// <param name="expandableTabeControlViewModel">The expandable tab control view model.</param>
        /// <param name="helpService">The help service.</param>
        public CompileErrorsViewModel(
            IAsbClientManager clientManager,
            INavigationService navigationService,
            JaldeMex.ValraRio.Services.EventAggregator.IEventAggregatorService eventAggregator,
            IDocumentManager documentManager,
            ExpandableTabControlViewModel expandableTabeControlViewModel,
            ICanHelpService helpService)
        {
            // The expandable tab view model is not checked. A null one fails with
            // NullReferenceException at the PropertyChanged subscription below.
            ThrowHelper.ThrowIfArgumentNull(clientManager, nameof(clientManager));
            ThrowHelper.ThrowIfArgumentNull(navigationService, nameof(navigationService));
            ThrowHelper.ThrowIfArgumentNull(eventAggregator, nameof(eventAggregator));
            ThrowHelper.ThrowIfArgumentNull(documentManager, nameof(documentManager));
            ThrowHelper.ThrowIfArgumentNull(helpService, nameof(helpService));

            this.countErrorsRequestQueue = new RequestQueue(nameof(CompileErrorsViewModel));
            this.asbClientManager = clientManager;
            this.eventAggregator = eventAggregator;
            this.navigationService = navigationService;
            this.documentManager = documentManager;
            this.HelpProvider = helpService;

            this.helpTopicId = defaultHelpTopicId;
            // CanExecute is true only while neither initializing nor initialized.
            // InitializeControlAsync sets isInitialized in its finally block, so the command can
            // succeed at most once, even if initialization throws.
            this.initializeCommand = new AwaitableDelegateCommand(
                async () => await this.InitializeControlAsync(),
                () => !this.IsInitializing && !this.isInitialized);

            this.expandableTabControlViewModel = expandableTabeControlViewModel;
            // The timer is stopped and disabled first, so the IsCollapsed change it causes finds
            // Enabled false in ExpandableTabControlViewModelOnPropertyChanged. The tab collapses
            // only in the IsCompiled state; errors, an unread file or a not-compiled project keep
            // it open.
            this.autoCollapseExpandableTabTimer.Elapsed += (s, e) =>
               {
                   this.autoCollapseExpandableTabTimer.Stop();
                   this.autoCollapseExpandableTabTimer.Enabled = false;
                   DispatcherHelper.CheckBeginInvokeOnUI(() =>
                   {
                       if (this.ErrorCountState == ErrorCountState.IsCompiled)
                       {
                           this.expandableTabControlViewModel.IsCollapsed = true;
                       }
                   });
               };

            expandableTabeControlViewModel.PropertyChanged += this.ExpandableTabControlViewModelOnPropertyChanged;

            // InitializeAsync is deferred to the dispatcher of the constructing thread, so it runs
            // after the constructor returns and its exceptions never reach the caller of the
            // constructor.
            Dispatcher.CurrentDispatcher.InvokeAsync(async () => await this.InitializeAsync());
        }

        #region Properties

        public string ErrorCountInformation
        {
            get
            {
                // Branch order sets precedence: calculating, then unreadable file, then errors,
                // then not compiled, then warnings, else success. For example, 2 errors and 3
                // warnings give the error-and-warning format with 2 and 3. An uncompiled project
                // with 0 errors and 1 warning gives the not-compiled warning format with 1.
                string errorCount = Resources.CompilationSucceeded;
                if (this.countErrorsCancellationTokenSource != null)
                {
                    errorCount = Resources.CompilationErrors_Caclulating;
                }
                else if (this.fileCouldNotBeRead)
                {
                    errorCount = Resources.CouldNotReadErrlogFile;
                }
                else if (this.countErrors > 0)
                {
                    if (this.countWarnings > 0)
                    {
                        errorCount = string.Format(
                            CultureInfo.CurrentCulture,
                            Resources.CompilationFailed_E_W_Format,
                            this.countErrors,
                            this.countWarnings);
                    }
                    else
                    {
                        errorCount = string.Format(Resources.CompilationFailed_E_Format, this.countErrors);
                    }
                }
                else if (!this.IsCompiled)
                {
                    if (this.countWarnings > 0)
                    {
                        errorCount = string.Format(Resources.NotCompiled_W_Format, this.countWarnings);
                    }
                    else
                    {
                        errorCount = Resources.NotCompiled;
                    }
                }
                else if (this.countWarnings > 0)
                {
                    errorCount = string.Format(CultureInfo.CurrentCulture, Resources.CompilationSucceeded_W_Format, this.countWarnings);
                }

                return errorCount;
            }
        }

        public ErrorCountState ErrorCountState
        {
            get
            {
                // Same precedence as ErrorCountInformation, but warnings alone leave the state
                // IsCompiled, and an unreadable file counts as HasErrors.
                var state = ErrorCountState.IsCompiled;
                if (this.countErrorsCancellationTokenSource != null)
                {
                    state = ErrorCountState.Calculating;
                }
                else if (this.fileCouldNotBeRead)
                {
                    state = ErrorCountState.HasErrors;
                }
                else if (this.countErrors > 0)
                {
                    state = ErrorCountState.HasErrors;
                }
                else if (!this.IsCompiled)
                {
                    state = ErrorCountState.NotCompiled;
                }

                return state;
            }
        }

        public bool IsCompiled
        {
            get
            {
                return this.isCompiled;
            }

            // Only the two derived properties are announced on a change; no notification is raised
            // under IsCompiled's own name.
            private set
            {
                if (value == this.isCompiled)
                {
                    return;
                }

                this.isCompiled = value;
                this.OnPropertyChanged(nameof(this.ErrorCountInformation));
                this.OnPropertyChanged(nameof(this.ErrorCountState));
            }
        }

        public string Title
        {
            get
            {
                return Resources.ResourceManager.GetString("CompileMessages_Label");
            }
        }

        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }

            set
            {
                this.SetProperty(ref this.isSelected, value);
            }
        }

        public string IconKey
        {
            get
            {
                return "CompilePath";
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is initializing.
        /// </summary>
        public bool IsInitializing
        {
            get
            {
                return this.isInitializing;
            }

            private set
            {
                if (this.isInitializing != value)
                {
                    this.isInitializing = value;

                    this.OnPropertyChanged("IsInitializing");
                }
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
                if (!object.Equals(value, this.defaultColumns))
                {
                    this.defaultColumns = value;
                    this.OnPropertyChanged(nameof(this.DefaultColumns));
                }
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
                if (!object.Equals(value, this.datasource))
                {
                    this.datasource = value;
                    this.OnPropertyChanged(nameof(this.Datasource));
                }
            }
        }

        public string ActiveProjectName
        {
            get
            {
                return this.activeProjectName;
            }

            private set
            {
                if (string.Equals(this.activeProjectName, value))
                {
                    return;
                }

                this.SetProperty(ref this.activeProjectName, value);
            }
        }

        public ICommand Initialize
        {
            get
            {
                return this.initializeCommand;
            }
        }

        public string HelpTopicId
        {
            get
            {
                return this.helpTopicId;
            }

            // Unlike the other setters, this one raises PropertyChanged even when the value is
            // unchanged.
            set
            {
                this.helpTopicId = value;
                this.OnPropertyChanged(nameof(this.HelpTopicId));
            }
        }

        public ICanHelpService HelpProvider { get; private set; }

        protected IEntity ActiveProject
        {
            get
            {
                return this.activeProject;
            }

            // Sets the project name and compiled flag from the new project. Null gives an empty
            // name and false. The entity's IsCompiled field value must be a boolean for the cast
            // to succeed. No notification is raised for ActiveProject itself.
            set
            {
                this.activeProject = value;
                this.ActiveProjectName = this.activeProject == null ? string.Empty : this.activeProject.GetProjectName();
                this.IsCompiled = (this.activeProject == null) ? false : (bool)this.activeProject["IsCompiled"].Value;
            }
        }

        protected IEntityDocument Document { get; private set; }

        #endregion Properties

        /// <summary>
        /// Initializes the control.
        /// </summary>
        /// <returns>
        /// The <see cref="Task"/>
        /// </returns>
        public async Task InitializeControlAsync()
        {
            try
            {
                // isInitialized is set in the finally block before IsInitializing is cleared. A
                // failed open therefore still blocks the command from running again.
                this.IsInitializing = true;

                IDocument document = await this.documentManager.OpenDocument(
                    new Uri($"cit://entities/{EntityName}"),
                    null,
                    CancellationToken.None);
                // A document that is not an IEntityDocument leaves Document null. Columns and data
                // source are then never built, but the count below still runs.
                this.Document = document as IEntityDocument;

                // Perform the rest of the initialization in a non-blocking call on the Dispatcher thread.
                if (this.Document != null)
                {
                    // This dispatched work is not awaited. The finally block and the count can
                    // therefore finish before DefaultColumns and Datasource are assigned.
                    DispatcherHelper.CheckBeginInvokeOnUI(async () =>
                    {
                        await this.InitializeDefaultColumns();

                        // The virtual source creates new rows through CreateNewEntity, which
                        // depends on Document being non-null, as checked above.
                        this.Datasource = new VirtualQueryableEntities(
                            this.Document,
                            this.CreateNewEntity,
                            this.eventAggregator)
                        {
                            LoadSize = 100
                        };
                    });
                }

                await this.CountErrorsAndWarnings();
            }
            finally
            {
                this.isInitialized = true;
                this.IsInitializing = false;
            }
        }

        /// <summary>
        /// Initializes this view model for the active project.
        /// </summary>
        /// <returns>
        /// The <see cref="Task"/>
        /// </returns>
        public async Task InitializeAsync()
        {
            // Initialize project manager client, get the active project and subscribe for active project changes.
            this.projectManager = await this.asbClientManager.GetProjectManager();
            // Order matters: system must be set before any entity or compiler event arrives,
            // because the handlers use it without a null check. ActiveProject is read before the
            // project-change subscription. No count happens here; counting starts from
            // InitializeControlAsync or a project change.
            this.system = await this.asbClientManager.GetSystem();
            this.ActiveProject = await this.projectManager.GetActiveProjectAsync();
            this.eventAggregator.Register<ActiveProjectChangedEvent>(this, this.HandleActiveProjectChanged);

            this.system.EntityChangedEvent += this.HandleEntityChangedEvent;

            // Register for Compiler messages.
            this.eventAggregator.Register<CompilerStartMessageEvent>(this, this.HandleCompileStartMessage);
            // All three compile outcome events go to HandleCompileMessage, which acts only when
            // LParam is 1.
            this.eventAggregator.Register<CompiledMessageEvent>(this, this.HandleCompileMessage);
            this.eventAggregator.Register<CompiledWithWarningsMessageEvent>(this, this.HandleCompileMessage);
            this.eventAggregator.Register<UncompiledMessageEvent>(this, this.HandleCompileMessage);
            this.eventAggregator.Register<CompilerCancelMessageEvent>(this, this.HandleCompileCancelledMessage);
            this.eventAggregator.Register<PackStartMessageEvent>(this, this.HandlePackStartMessage);
            this.eventAggregator.Register<PackEndMessageEvent>(this, this.HandlePackEndMessage);
            this.eventAggregator.Register<GraphicsPackStartMessageEvent>(this, this.HandleGraphicsPackStartMessage);
            this.eventAggregator.Register<GraphicsPackEndMessageEvent>(this, this.HandleGraphicsPackEndMessage);
            this.eventAggregator.Register<UpdatePagesStartMessageEvent>(this, this.HandleUpdatePagesStartMessage);
            this.eventAggregator.Register<UpdatePagesEndMessageEvent>(this, this.HandleUpdatePagesEndMessage);
        }

        public IClientEntity CreateNewEntity()
        {
            return this.Document.CreateDefaultEntity();
        }

        /// <summary>
        /// Show the context of the search source.
        /// </summary>
        /// <param name="entity">The error log entity.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        public async Task GoToErrorContext(IClientEntity entity)
        {
            // Only InvalidOperationException is swallowed; any other exception from navigation
            // reaches the awaiting caller.
            try
            {
                await CompileErrorContextHelper.GoToErrorContext(
                    this.asbClientManager,
                    this.navigationService,
                    entity);
            }
            catch (InvalidOperationException)
            {
                // Ignore the error - probably means the entity could not be found.
            }
        }

        public void SetHelpTopicId(IClientEntity entity)
        {
            // A null entity gives an empty type and the default topic. The field value must be
            // non-null for ToString. For example, WARNING maps to the warning topic, but warning
            // in lower case falls to the default, because the switch compares exactly.
            string errorType = entity != null ? entity[DefaultSortColumn].Value.ToString() : string.Empty;

            switch (errorType)
            {
                case ErrorTypeError:
                    this.HelpTopicId = $"{(int)Services.HelpTopicId.Compile_Messages_Error}";
                    break;
                case ErrorTypeWarning:
                    this.HelpTopicId = $"{(int)Services.HelpTopicId.Compile_Messages_Warning}";
                    break;
                case ErrorTypeFatal:
                    this.HelpTopicId = $"{(int)Services.HelpTopicId.Compile_Messages_Fatal}";
                    break;
                default:
                    this.HelpTopicId = defaultHelpTopicId;
                    break;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposal only stops the auto-collapse timer and detaches from the tab's PropertyChanged.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.autoCollapseExpandableTabTimer.Stop();
                this.expandableTabControlViewModel.PropertyChanged -= this.ExpandableTabControlViewModelOnPropertyChanged;
            }
        }

        #endregion

        private async Task InitializeDefaultColumns()
        {
            var entityDefinitionFactory = await this.asbClientManager.GetEntityDefinitionCache();
            var entityDefinition = entityDefinitionFactory.Create(EntityName);
            // Hidden fields are dropped from the grid's default columns. If no definition exists
            // for ERRLOG, DefaultColumns becomes null.
            this.DefaultColumns = entityDefinition?.FieldDefinitions.Where(f => !f.IsHidden).ToList();
        }

        private void HandleActiveProjectChanged(ActiveProjectChangedEvent args)
        {
            // The project is always replaced first, which also refreshes ActiveProjectName and
            // IsCompiled. An Edit event stops there; any other change type also stops the
            // auto-collapse timer and recounts for the new project.
            DispatcherHelper.CheckBeginInvokeOnUI(async () =>
            {
                // update the active project
                this.ActiveProject = args.Project;

                if (args.EventType == ProjectChangedEventType.Edit)
                {
                   return;
                }

                // if the project changes then stop the auto hide timer
                this.autoCollapseExpandableTabTimer.Stop();

                // Get the number of errors for the current project.
                await this.CountErrorsAndWarnings();
            });
        }

        /// <summary>
        /// Makes WPF re-query the CanExecute of its commands. It is marshalled to the UI thread
        /// because compiler events may arrive on other threads.
        /// </summary>
        private void InvalidateRequerySuggested()
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    CommandManager.InvalidateRequerySuggested();
                });
        }
        #region Handle Compiler events

        private void HandleCompileStartMessage(CompilerStartMessageEvent obj)
        {
            // Start events suspend repository refresh and the matching end events resume it:
            // compile start with a compile or cancel message, and the pack, graphics pack and
            // update-pages pairs.
            this.system.SuspendProjectRepositoryRefresh();

            this.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Handle the wParam and lParam of the Windows-message.
        /// When the lParam equal to 1 means the message is from compiler and finished without any problem,
        /// which means compile succeeded.
        /// </summary>
        /// <param name="args">The event arguments.</param>
        private void HandleCompileMessage(WindowMessageEvent args)
        {
            // A message whose LParam is not 1 returns here, before the refresh suspended at
            // compile start is resumed.
            if ((int)args.LParam != 1)
            {
                return;
            }

            this.system.ResumeProjectRepositoryRefresh();

            this.InvalidateRequerySuggested();

            // When there was nothing to compile, refresh is resumed but the tab is not popped
            // open.
            if ((int)args.WParam == (int)CompilerChangeType.NothingToCompile)
            {
                return;
            }

            // The tab is expanded only if it is collapsed; an already open tab gets no timer, so
            // it stays open.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                if (this.expandableTabControlViewModel.IsCollapsed)
                {
                    this.NotifyCompilerResult();
                }
            });
        }

        private void HandleCompileCancelledMessage(WindowMessageEvent args)
        {
            this.system.ResumeProjectRepositoryRefresh();

            this.InvalidateRequerySuggested();
        }

        private void HandlePackStartMessage(PackStartMessageEvent obj)
        {
            this.system.SuspendProjectRepositoryRefresh();

            this.InvalidateRequerySuggested();
        }

        private void HandlePackEndMessage(PackEndMessageEvent obj)
        {
            this.system.ResumeProjectRepositoryRefresh();

            this.InvalidateRequerySuggested();
        }

        private void HandleUpdatePagesEndMessage(UpdatePagesEndMessageEvent obj)
        {
            this.system.ResumeProjectRepositoryRefresh();

            this.InvalidateRequerySuggested();
        }

        private void HandleUpdatePagesStartMessage(UpdatePagesStartMessageEvent obj)
        {
            this.system.SuspendProjectRepositoryRefresh();

            this.InvalidateRequerySuggested();
        }

        private void HandleGraphicsPackEndMessage(GraphicsPackEndMessageEvent obj)
        {
            this.system.ResumeProjectRepositoryRefresh();

            this.InvalidateRequerySuggested();
        }

        private void HandleGraphicsPackStartMessage(GraphicsPackStartMessageEvent obj)
        {
            this.system.SuspendProjectRepositoryRefresh();

            this.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Stop, re-enable and Start restart the full 3-second countdown, even if a previous
        /// countdown was still running.
        /// </summary>
        private void NotifyCompilerResult()
        {
            this.expandableTabControlViewModel.IsCollapsed = false;
            this.autoCollapseExpandableTabTimer.Stop();
            this.autoCollapseExpandableTabTimer.Enabled = true;
            this.autoCollapseExpandableTabTimer.Start();
        }

        private void ExpandableTabControlViewModelOnPropertyChanged(
            object sender,
            PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Any IsCollapsed change during a countdown, such as the user collapsing or expanding
            // the tab, cancels the auto-collapse. The timer's own collapse returns early because
            // the Elapsed handler has already disabled the timer.
            if (propertyChangedEventArgs.PropertyName != nameof(this.expandableTabControlViewModel.IsCollapsed)
                || !this.autoCollapseExpandableTabTimer.Enabled)
            {
                return;
            }

            this.autoCollapseExpandableTabTimer.Stop();
            this.autoCollapseExpandableTabTimer.Enabled = false;
        }
        #endregion

        private void HandleEntityChangedEvent(object sender, EntityChangedEventArgs args)
        {
            // Ignore unless it's in the error log table.
            var entityInUIManagerTable = args.RepositoryRef.ToUpperInvariant() == EntityName;
            if (!entityInUIManagerTable)
            {
                return;
            }

            // Update views.
            if (this.Datasource is VirtualQueryableEntities queryableEntities)
            {
                // The virtual item count refresh is queued on the UI dispatcher, and its task
                // result is ignored.
                DispatcherHelper.UIDispatcher.BeginInvoke(new Action(() => queryableEntities.RefreshVirtualItemCount().Ignore()));
            }

            // When there are changes, just recount errors / warnings again,
            // since we don't receive the changes until the document has been saved anyway.
            if (DispatcherHelper.UIDispatcher != null)
            {
                DispatcherHelper.CheckBeginInvokeOnUI(async () =>
                {
                    await this.CountErrorsAndWarnings();
                });
            }
        }

        /// <summary>
        /// Each call cancels the previous count, marks the state Calculating and queues a scan of
        /// the active project's error log. Only the latest run writes its totals back. Example:
        /// rows typed ERROR, fatal, Warning and INFO for the active project give 2 errors and 1
        /// warning; INFO is not counted.
        /// </summary>
        private async Task CountErrorsAndWarnings()
        {
            // The fields are zeroed at once, and the locals collect the totals inside the queued
            // lambda. Fields are written back only after the scan, and only if this run is still
            // current.
            int countErrors = this.countErrors = 0;
            int countWarnings = this.countWarnings = 0;
            var fileCouldNotBeRead = this.fileCouldNotBeRead = false;
            // Cancelling the earlier source makes that run throw at its next row check, or lets
            // the queue cancel it before it starts. Its own catch block then clears the field only
            // if the field still holds that source.
            if (this.countErrorsCancellationTokenSource != null)
            {
                this.countErrorsCancellationTokenSource.Cancel();
            }

            // With no active project, nothing is scanned. The zeroed counts are then announced,
            // and a null project also leaves IsCompiled false, so the state reads NotCompiled
            // unless an earlier run is still marked in flight.
            if (this.ActiveProject != null)
            {
                // The name is captured so a project change during the scan cannot change which
                // rows this run counts.
                string activeProjectName = this.ActiveProjectName;

                // The new source is stored before the notifications, so both state properties
                // report Calculating while the scan runs.
                var cancellationTokenSource = this.countErrorsCancellationTokenSource = new CancellationTokenSource();
                this.OnPropertyChanged(nameof(this.ErrorCountInformation));
                this.OnPropertyChanged(nameof(this.ErrorCountState));
                try
                {
                    await this.countErrorsRequestQueue.QueueRequest(
                        () =>
                        {
                            try
                            {
                                // Get the IDs of all the errors and warnings in the current project.
                                string[] expectedProjectNames = new string[] { activeProjectName };
                                var errorLogStore = this.system.GetRepository(EntityName);
                                // Rows are fetched for the captured project name, and the name is
                                // checked again below, ignoring case. Cancellation is checked once
                                // per row.
                                foreach (var entity in errorLogStore.GetEntitiesInBatches(expectedProjectNames, 100))
                                {
                                    cancellationTokenSource.Token.ThrowIfCancellationRequested();

                                    string entityProjectName = (string)entity["PROJECTNAME"].Value;
                                    if (string.Equals(entityProjectName, activeProjectName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        string errorTypeString = (string)entity[DefaultSortColumn].Value;
                                        if (string.Equals(errorTypeString, ErrorTypeWarning, StringComparison.OrdinalIgnoreCase))
                                        {
                                            ++countWarnings;
                                        }
                                        else if (string.Equals(errorTypeString, ErrorTypeError, StringComparison.OrdinalIgnoreCase)
                                            || string.Equals(errorTypeString, ErrorTypeFatal, StringComparison.OrdinalIgnoreCase))
                                        {
                                            ++countErrors;
                                        }
                                    }
                                }
                            }
                            catch (SCADASystemException)
                            {
                                // The ERRLOG.DB file is corrupted and cannot be read.
                                fileCouldNotBeRead = true;
                            }
                        },
                        cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    // Don't need to display the error count since we were cancelled.
                    if (this.countErrorsCancellationTokenSource == cancellationTokenSource)
                    {
                        this.countErrorsCancellationTokenSource = null;
                    }

                    return;
                }

                // A run that finished after being superseded, without seeing the cancellation,
                // discards its totals here but still raises the notifications below.
                if (this.countErrorsCancellationTokenSource == cancellationTokenSource)
                {
                    this.countErrorsCancellationTokenSource = null;
                    this.countErrors = countErrors;
                    this.countWarnings = countWarnings;
                    this.fileCouldNotBeRead = fileCouldNotBeRead;
                }
            }

            this.OnPropertyChanged(nameof(this.ErrorCountInformation));
            this.OnPropertyChanged(nameof(this.ErrorCountState));
        }
     }

    /// <summary>
    /// Plain holder of three settable strings (project, entity id and field) with no validation.
    /// </summary>
    public class EntityGotoParameter
    {
        public string Project { get; set; }

        public string EntityId { get; set; }

        public string Field { get; set; }
    }
}
