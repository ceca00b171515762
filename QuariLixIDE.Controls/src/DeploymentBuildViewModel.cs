/*
 * Backs the versions page of the deployment control. It fetches package and package-file entities
 * through DeploymentServiceManager and lays them out as rows per package, newest version first,
 * padded with placeholder rows up to four. PackageList is rebuilt only when the sorted id lists
 * differ from the snapshot the current view was built from. Loads run after initialization or a
 * successful login, after each add, remove or import dialog, and from a timer that each load
 * pauses and then restarts; navigating away also pauses it. Adding a version may switch the active
 * project, wait for a compile signalled through event callbacks, and then switch back.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using ArchestrA.Visualization.Client.Application.View;
    using ArchestrA.Visualization.Client.Common;
    using ConfigBrowseProvider.Entities;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using RelayCommand = GalaSoft.MvvmLight.Command.RelayCommand;
    using JaldeMex.Common.DialogService;
    using ConfigBrowseProvider.Utilities;
    using JaldeMex.Asb.Deployment.Core.Model;
    using JaldeMex.Asb.Operate.ProviderV1;
    using JaldeMex.Asb.Web.BrowseV1;
    using JaldeMex.Asb.Web.OperateV1;
    using Deployment;
    using Services;
    using JaldeMex.Common.Util;
    using SCADASystem;
    using ConfigBrowseProvider.Actions;

    /// <summary>
    /// Encapsulates the data for versions page displayed on deployment control
    /// </summary>
    internal class DeploymentBuildViewModel : DeploymentViewModelBase
    {
        /// <summary>
        /// Every CanExecute predicate below includes canPackagesBeModified, which each handler
        /// clears while it runs, so the commands report disabled during an add, remove or import.
        /// </summary>
        private readonly ICommand onAddVersionCommand;
        private readonly ICommand onRemoveVersionCommand;
        private readonly ICommand onRemoveAllVersionsCommand;
        private readonly ICommand onImportVersionCommand;
        private readonly ICommand onExportVersionCommand;
        /// <summary>
        /// Built with only a callback, so it has no due time and stays idle until the first load
        /// sets the period to UpdateIntervalMs; each load pauses it first and restarts it in a
        /// finally block.
        /// </summary>
        private readonly Timer refreshTimer;
        /// <summary>
        /// Bound row collection: DisplayVersionsView replaces it as a whole, and AdjustPaddingRows
        /// inserts and removes padding rows in place.
        /// </summary>
        private ObservableCollection<BuildPackageViewModel> packageList;
        /// <summary>
        /// Every package file from the last load, including those whose Exists is false.
        /// GetNewPackageVersion reads it, and it stays null until a load callback assigns it.
        /// </summary>
        private List<PackageFileEntity> allPackageFileEntities;
        /// <summary>
        /// previous* lists are the sorted ids the displayed view was built from; new* lists are the
        /// sorted ids from the latest fetch. BuildProjectVersionsView compares the two pairs to
        /// decide whether to rebuild.
        /// </summary>
        private List<string> previousPackageIds;
        private List<string> previousPackageFileIds;
        private List<string> newPackageIds;
        private List<string> newPackageFileIds;
        private BuildPackageViewModel selectedPackage;
        /// <summary>
        /// Starts true at the end of the constructor; each command handler sets it false on entry
        /// and back to true on every exit path it takes.
        /// </summary>
        private bool canPackagesBeModified;
        private string selectedDeployment;
        private bool noDeployments;
        private IEntity activeProject;
        private IProjectManager projectManager;
        private string activeProjectName;
        /// <summary>
        /// Replaced with a fresh instance for each compile request in AddVersionCommand, and
        /// completed by whichever compile event callback fires.
        /// </summary>
        private TaskCompletionSource<ProjectCompileState> compileTaskCompletionSource;

        /// <summary>
        /// Enum to represent compile state on a project
        /// </summary>
        public enum ProjectCompileState
        {
            /// <summary>
            /// Not Compiled
            /// </summary>
            NotCompiled,

            /// <summary>
            /// Compiled
            /// </summary>
            Compiled,

            /// <summary>
            /// Compiled with warnings
            /// </summary>
            CompiledWithWarnings,

            /// <summary>
            /// Compilation Failed
            /// </summary>
            CompilationFailed,

            /// <summary>
            /// Compilation Cancelled
            /// </summary>
            CompilationCancelled
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentBuildViewModel"/> class.
        /// </summary>
        /// <param name="serviceProvider">Supplies services such as logging, has any RWW relevant services registered</param>
        public DeploymentBuildViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            // The base constructor has already received serviceProvider by the time this check
            // runs, because C# runs the base call first.
            ThrowHelper.ThrowIfArgumentNull(serviceProvider, "serviceProvider");

            // PackageList must be non-null from the start, because RestorePreviousPackages copies
            // it with ToList on the first rebuild.
            PackageList = new ObservableCollection<BuildPackageViewModel>();
            previousPackageIds = new List<string>();
            previousPackageFileIds = new List<string>();
            newPackageIds = new List<string>();
            newPackageFileIds = new List<string>();
            // Empty until OnInitializeAsync replaces it; while it is empty the add command stays
            // disabled and SelectActiveProjectInVersionsView leaves NoDeployments false.
            LocalProjects = new List<string>();
            
            // Adding needs at least one local project and a known active project, because
            // AddVersionCommand falls back to ActiveProjectName when nothing is selected.
            onAddVersionCommand = new AwaitableDelegateCommand(async () => await AddVersionCommand(),
                () => this.CanUseButtons && this.canPackagesBeModified && LocalProjects.Any() && this.ActiveProject != null);
            onAddVersionCommand.ListenOn<DeploymentBuildViewModel, bool>(this, () => this.IsBusy);
            // Both removal commands, and export below, require at least one real row; padding rows
            // alone do not count as versions.
            onRemoveVersionCommand = new RelayCommand(RemoveVersionCommand,
                () => this.CanUseButtons && this.canPackagesBeModified && this.PackageList.Any(p => !p.IsPadding));
            onRemoveAllVersionsCommand = new RelayCommand(RemoveAllVersionsCommand,
                () => this.CanUseButtons && this.canPackagesBeModified && this.PackageList.Any(p => !p.IsPadding));
            // Import only needs the common conditions, because it works from a file chosen on disk
            // rather than from an existing row.
            onImportVersionCommand = new RelayCommand(ImportVersionCommand, () => this.CanUseButtons && this.canPackagesBeModified);
            onExportVersionCommand = new AwaitableDelegateCommand(async () => await ExportVersionCommand(),
                () => this.CanUseButtons && this.canPackagesBeModified && this.PackageList.Any(p => !p.IsPadding));
            this.canPackagesBeModified = true;
            // Timer callbacks arrive on a thread-pool thread, so the refresh is posted to the UI
            // dispatcher, where the bound collections and properties may be changed.
            refreshTimer = new Timer(callback =>
            {
                DispatcherHelper.CheckBeginInvokeOnUIAsync(async () =>
                {
                    // Periodic refresh is skipped while buttons are unusable. Because
                    // BackgroundLoadVersionsView is then not called, the timer keeps its current
                    // period.
                    if (this.CanUseButtons)
                    {
                        await BackgroundLoadVersionsView();
                    }
                });
            });

            // The handler pauses the refresh timer when navigation starts; Dispose removes this
            // subscription.
            NavigationService.LocationChanging += NavigationServiceOnLocationChanging;
        }

        /// <summary>
        /// Gets or sets list of packages.
        /// </summary>
        public ObservableCollection<BuildPackageViewModel> PackageList
        {
            get
            {
                return this.packageList;
            }

            set
            {
                SetProperty(ref this.packageList, value);
            }
        }

        /// <summary>
        /// Gets or sets selected package.
        /// </summary>
        public BuildPackageViewModel SelectedPackage
        {
            get
            {
                return this.selectedPackage;
            }

            set
            {
                SetProperty(ref this.selectedPackage, value);
            }
        }

        /// <summary>
        /// Gets or sets the selected deployment
        /// </summary>
        public string SelectedDeployment
        {
            get
            {
                return this.selectedDeployment;
            }

            set
            {
                SetProperty(ref this.selectedDeployment, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether deployments exist or not.
        /// </summary>
        public bool NoDeployments
        {
            get
            {
                return this.noDeployments;
            }

            // Only SelectActiveProjectInVersionsView assigns this, after each view selection pass.
            private set
            {
                SetProperty(ref this.noDeployments, value);
            }
        }

        /// <summary>
        /// Gets or sets Active project name
        /// </summary>
        public string ActiveProjectName
        {
            get
            {
                return this.activeProjectName;
            }

            set
            {
                this.SetProperty(ref this.activeProjectName, value);
            }
        }

        /// <summary>
        /// Gets OnAddVersionCommand command
        /// </summary>
        public ICommand OnAddVersionCommand
        {
            get { return this.onAddVersionCommand; }
        }

        /// <summary>
        /// Gets OnRemoveVersionCommand command
        /// </summary>
        public ICommand OnRemoveVersionCommand
        {
            get { return this.onRemoveVersionCommand; }
        }
        
        /// <summary>
        /// Gets OnRemoveAllVersionsCommand command
        /// </summary>
        public ICommand OnRemoveAllVersionsCommand
        {
            get { return this.onRemoveAllVersionsCommand; }
        }

        /// <summary>
        /// Gets OnImportVersionCommand command
        /// </summary>
        public ICommand OnImportVersionCommand
        {
            get { return this.onImportVersionCommand; }
        }

        /// <summary>
        /// Gets OnExportVersionCommand command
        /// </summary>
        public ICommand OnExportVersionCommand
        {
            get { return this.onExportVersionCommand; }
        }

        /// <summary>
        /// Gets list of local deployments
        /// </summary>
        public IEnumerable<string> LocalProjects { get; private set; }

        /// <summary>
        /// Gets or sets the active project
        /// </summary>
        private IEntity ActiveProject
        {
            get { return this.activeProject; }
            
            set
            {
                this.activeProject = value;
                // Each assignment also refreshes ActiveProjectName, so the bound name always
                // follows the entity held here.
                ActiveProjectName = activeProject.GetProjectName();
            }
        }

        /// <summary>
        /// Calls AddPackageViewModel to load them into Add Package form
        /// </summary>
        public void AddPackageVersionWithDialog()
        {
            // The add dialog receives this view model and is shown modally, so execution continues
            // only after it closes.
            var addPackageViewModel = new AddPackageViewModel(this);
            DialogService.DisplayModalDialog(addPackageViewModel);

            var dialogTaskResult = addPackageViewModel.Result;

            // A null Result skips the reload. Otherwise the list reloads, and connection errors
            // are ignored when the dialog's task did not succeed, so a failure already reported by
            // the dialog does not raise a second error.
            if (dialogTaskResult != null)
            {
                LoadVersionsView(dialogTaskResult.ResultCode != DialogTaskResultCode.Success);
            }
        }

        /// <summary>
        /// Prepares package, uploads package to cloud and returns IDialogTaskResult
        /// </summary>
        /// <param name="project">Project</param>
        /// <param name="description">Description</param>
        /// <param name="version">Version</param>
        /// <returns>IDialogTaskResult object having operation result code of uploaded package</returns>
        public async Task<IDialogTaskResult> PrepareAndUploadPackageAsync(string project, string description, string version)
        {
            // The cloned clients stay alive for the whole preparation, upload and file clean-up,
            // and are disposed when this block exits.
            using (var clonedRestClients = DeploymentServiceManager.ClonedRestClients())
            {
                // Fails before any preparation work when there is no token value or its access
                // token prints as an empty string.
                if (clonedRestClients.TokenResponse.Value == null || string.IsNullOrEmpty(clonedRestClients.TokenResponse.Value.AccessToken.ToString()))
                {
                    return new DialogTaskResult(DialogTaskResultCode.Failed, Resources.DeploymentServiceManager_NoPermissionAndLoggedOut);
                }

                // The preparation operation takes project, description and version in that order;
                // its Result is used as the path of the package file it produced.
                var inputArgs = new List<object> { project, description, version };
                var operationStatus = await OperationContextHelper.RunTask(ServiceProvider, "Project.AsbDeploymentPreparation", inputArgs.AsReadOnly());
                if (!operationStatus.Success)
                {
                    return new DialogTaskResult(DialogTaskResultCode.Failed, Resources.Project_AsbDeploymentPreparation_Error);
                }

                var aaspkgPath = operationStatus.Result.ToString();
                // The finally block deletes the temporary package file whether the upload returned
                // a failure or threw.
                try
                {
                    return await UploadPackage(aaspkgPath, clonedRestClients.SecureBrowseClient.UncheckedAccess);
                }
                finally
                {
                    // Errors from deleting the file are swallowed, so a clean-up failure never
                    // replaces the upload result being returned.
                    try
                    {
                        if (!string.IsNullOrEmpty(aaspkgPath))
                        {
                            System.IO.File.Delete(aaspkgPath);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Gets the highest major version of the project's packages on the cloud plus one, or 1 if there are none
        /// </summary>
        /// <returns>Next major version for the project's package</returns>
        public int GetNewPackageVersion(string projectName)
        {
           // Takes files of the named package, ignoring case and including files whose Exists is
           // false, and adds one to the highest major version. For versions "2.0", "5.1" and "3",
           // the majors are 2, 5 and 3, the maximum is 5 and the result is 6. With no matching
           // file, Max of the nullable projection is null, GetValueOrDefault gives 0, and the
           // result is 1.
           var nextPackageVersionIndex = allPackageFileEntities.Where(pfe => string.Compare(pfe.Package.Name, projectName, StringComparison.OrdinalIgnoreCase) == 0).Max(pfe => (int?)pfe.Version.ParseVersion().Major).GetValueOrDefault() + 1;

            return nextPackageVersionIndex;
        }

        /// <summary>
        /// Call back functions when cloud login
        /// </summary>
        /// <param name="dialogTaskResult">Connect OK or Permission errors</param>
        public override void LoginFuncCallback(IDialogTaskResult dialogTaskResult)
        {
            // Only a successful login triggers a load; failed logins leave the current view
            // untouched.
            if (dialogTaskResult.ResultCode == DialogTaskResultCode.Success)
            {
                LoadVersionsView();
            }
        }

        /// <summary>
        /// Called whilst loading the page, to initialise empty package versions view and login to the cloud
        /// </summary>
        /// <returns>True if initialized successfully</returns>
        protected override async Task<bool> OnInitializeAsync()
        {
            await base.OnInitializeAsync();

            // Check data provider
            var configBrowseClient = await AsbClientManager.GetConfigBrowseClient();

            // The provider must expose a hierarchy named "Projects" (case-insensitive). If it does
            // not, initialization returns false before the project manager or local projects are
            // read.
            var hierarchies = await configBrowseClient.ReadHierarchiesAsync("ConfigProvider");

            var projectsHierarchy = hierarchies.Results.FirstOrDefault(x => x.Name.Equals("Projects", StringComparison.OrdinalIgnoreCase));

            if (projectsHierarchy == null)
            {
                return false;
            }

            // The root node of the projects hierarchy is read and awaited; its result is not used.
            await configBrowseClient.ReadNodeAsync("ConfigProvider", projectsHierarchy.RootNode.Id);

            projectManager = await AsbClientManager.GetProjectManager();
            // The active project is fetched before the first load, so ActiveProjectName is known
            // when SelectActiveProjectInVersionsView matches rows against it.
            this.ActiveProject = await this.projectManager.GetActiveProjectAsync();

            try
            {
                var system = await AsbClientManager.GetSystem();
                // Select is deferred, so the project names are projected again each time
                // LocalProjects is enumerated, for example by Any in the add command's CanExecute
                // or by Contains in DisplayVersionsView.
                this.LocalProjects = system.GetProjects().Select(x => x.GetProjectName());
            }
            catch (SCADASystemException)
            {
                return false;
            }

            // When a login is still required, loading waits for LoginFuncCallback; otherwise the
            // versions load right away.
            if (!IsLoginRequired)
            {
                LoadVersionsView();
                await DeploymentServiceManager.UserAccessNoOpAsync();
            }

            return true;
        }

        /// <summary>
        /// Dispose event handler
        /// </summary>
        /// <param name="disposing">Indicates to dispose all managed or unmanaged objects/internals when true or just unmanaged ones when false</param>
        protected override void Dispose(bool disposing)
        {
            // The timer is stopped before it is disposed, and the navigation handler is removed,
            // so no further refresh is queued from this instance.
            if (disposing)
            {
                NavigationService.LocationChanging -= NavigationServiceOnLocationChanging;
                refreshTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                refreshTimer?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Registers the commands on this view-model
        /// </summary>
        protected override void OnRegisterCommands()
        {
            // Only the add and remove commands are placed on the command manager, each paired with
            // the UI element looked up by its command id.
            var simpleCommands = new List<Tuple<string, ICommand>>
            {
                new Tuple<string, ICommand>(DeploymentViewConstants.AddVersionCommandId, this.onAddVersionCommand),
                new Tuple<string, ICommand>(DeploymentViewConstants.RemoveVersionCommandId, this.onRemoveVersionCommand)
            };

            // A null entry in the list would start a new command group instead of adding a
            // command.
            foreach (var command in simpleCommands)
            {
                if (command == null)
                {
                    CommandManager.BeginCommandGroup();
                }
                else
                {
                    CommandManager.AddSimpleCommand(command.Item2, ControlsModule.UIProvider.GetUI(command.Item1));
                }
            }
        }

        /// <summary>
        /// Add 4 - packageCount padding rows to package list
        /// </summary>
        /// <param name="packageName">Name of the package</param>
        /// <param name="rowsToAdd">Number of rows to add</param>
        /// <param name="packageList">List of packages</param>
        private static void AddPaddingRows(string packageName, int rowsToAdd, ICollection<BuildPackageViewModel> packageList)
        {
            // Counts of zero or below add nothing. For example, a package with one version gets 4
            // - 1 = 3 padding rows, and one with six versions gets none.
            if (rowsToAdd > 0)
            {
                // Enumerable.Repeat yields the same padding instance rowsToAdd times. Padding rows
                // have no Version, which is how RestorePreviousPackages recognises and drops them
                // before a rebuild.
                var paddingRows = Enumerable.Repeat(new BuildPackageViewModel { PackageName = packageName, PackageType = string.Empty, IsPadding = true }, rowsToAdd);
                foreach (var row in paddingRows)
                {
                    packageList.Add(row);
                }
            }
        }

        private static async Task ExportVersionCommand()
        {
            await Task.Run(() =>
            { });
        }

        /// <summary>
        /// Shared by PrepareAndUploadPackageAsync and ImportVersionCommand. A successful request
        /// maps to Success, Conflict and BadRequest get their own messages, and any other status is
        /// passed to AnalyzeErrorAndAdjustConnection for its message.
        /// </summary>
        private static async Task<IDialogTaskResult> UploadPackage(string aaspkgPath, Web.Http.IAsbWebClient browseClient)
        {
            var httpRequestResult = await DeploymentServiceManager.UploadPackageAsync(aaspkgPath, browseClient);
            if (httpRequestResult.Success)
            {
                return new DialogTaskResult(DialogTaskResultCode.Success);
            }

            IDialogTaskResult dialogResult;
            switch (httpRequestResult.ResponseCode)
            {
                case System.Net.HttpStatusCode.Conflict:
                    dialogResult = new DialogTaskResult(DialogTaskResultCode.Failed, Resources.Deployment_ImportVersion_Failed_Conflict);
                    break;
                case System.Net.HttpStatusCode.BadRequest:
                    dialogResult = new DialogTaskResult(DialogTaskResultCode.Failed, Resources.Deployment_ImportVersion_Failed_Bad_Request);
                    break;
                default:
                    string error = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(httpRequestResult, Resources.Deployment_Add_Version);
                    dialogResult = new DialogTaskResult(DialogTaskResultCode.Failed, error);
                    break;
            }

            return dialogResult;
        }
        
        /// <summary>
        /// Flushes the rows of one package into packageList: its rows sorted newest version first,
        /// then padding up to four rows. An empty id, as on the first flush before any package has
        /// been seen, adds nothing. A non-empty id must be a key of packagesMap.
        /// </summary>
        private static void AddRows(IDictionary<string, string> packagesMap, IEnumerable<BuildPackageViewModel> orderedPackageList, string id, ICollection<BuildPackageViewModel> packageList)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            var entityRows = orderedPackageList.Where(pkg => pkg.PackageId == id).OrderByDescending(p => p.Version.ParseVersion()).ToList();
            foreach (var entityRow in entityRows)
            {
                packageList.Add(entityRow);
            }

            AddPaddingRows(packagesMap[id], 4 - entityRows.Count, packageList);
        }

        /// <summary>
        /// Real rows of the same project as package, compared ignoring case; padding rows are
        /// excluded.
        /// </summary>
        private IEnumerable<BuildPackageViewModel> MatchingPackages(BuildPackageViewModel package)
        {
            return
            PackageList.Where(p => !p.IsPadding && p.Project.Equals(package.Project, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Rows that take a single line: those listing one project, or those whose includes are
        /// hidden.
        /// </summary>
        private int CollapsedRows(BuildPackageViewModel package)
        {
            return MatchingPackages(package).Count(p => !p.ProjectList.HasMultipleProjects || !p.ProjectList.ShowIncludes);
        }

        /// <summary>
        /// For rows showing their includes, adds up the number of filtered project details each one
        /// displays.
        /// </summary>
        private int ExpandedRows(BuildPackageViewModel package)
        {
            return MatchingPackages(package).Where(p => p.ProjectList.HasMultipleProjects && p.ProjectList.ShowIncludes).Sum(p => p.ProjectList.ProjectDetailsFiltered.Cast <ProjectSummaryDetailsModel > ().Count());
        }

        /// <summary>
        /// Called from a row's ShowIncludesEventHandler to keep the project's visible height near
        /// four rows. For example, one collapsed row plus an expanded row listing two projects
        /// gives (int)(1 + 2 * 0.75) = (int)2.5 = 2, so 4 - 2 = 2 padding rows are wanted. If three
        /// exist, one is removed.
        /// </summary>
        private void AdjustPaddingRows(BuildPackageViewModel package)
        {
            // Rows no longer in the collection are ignored. For a row that is present and real,
            // MatchingPackages includes at least that row, so Last has an element.
            if (PackageList.Contains(package))
            {
                // Index to insert any new padding rows
                int padPackIndex = this.PackageList.IndexOf(MatchingPackages(package).Last()) + 1;
                // Find how many padding rows there currently are for the project
                int currentPaddingRows = this.PackageList.Count(p => p.IsPadding && p.Project.Equals(package.Project, StringComparison.OrdinalIgnoreCase));
                // Find how many rows within the project are collapsed and how many are expanded
                int collapsedRows = CollapsedRows(package); 
                int expandedRows = ExpandedRows(package);
                // The specifications were not clear on how to add and remove the padding rows with
                // a combination of collapsed and expanded package rows, so a best guess was made
                // that expanded rows occupy 75% the space of a collapsed project
                int projectRows = (int)(collapsedRows + expandedRows * 0.75);
                // If the number of project rows is below four, then adjust the assumed collapsed and
                // expanded row counts to show at least four rows; if it is not then no further padding
                // is required
                int desiredPaddingRows = projectRows < 4 ? 4 - projectRows : 0;
                // If there are too many padding rows, then remove the excess rows
                // Otherwise if there are not enough, add the desired rows
                if (currentPaddingRows > desiredPaddingRows)
                {
                    // Repeated removal at one index works because each RemoveAt moves the next row
                    // into that slot; this relies on the padding rows sitting directly after the
                    // last real row of the project, as AddRows places them.
                    for (int i = 0; i < currentPaddingRows - desiredPaddingRows; i++)
                    {
                        this.PackageList.RemoveAt(padPackIndex);
                    }
                }
                else if (currentPaddingRows < desiredPaddingRows)
                {
                    for (int i = 0; i < desiredPaddingRows - currentPaddingRows; i++)
                    {
                        // Each insert goes directly after the project's last real row, so new
                        // padding rows stay grouped with that project.
                        this.PackageList.Insert(padPackIndex, (new BuildPackageViewModel { PackageName = package.PackageName, PackageType = string.Empty, IsPadding = true }));
                    }
                }
            }
        }

        /// <summary>
        /// Resolves which project to package, switches the active project to it if needed, offers
        /// to compile it if it is uncompiled, opens the add dialog, and finally restores the
        /// original active project. Each early return resets canPackagesBeModified before leaving.
        /// </summary>
        private async Task AddVersionCommand()
        {
            this.canPackagesBeModified = false;
            bool createPackage = false;
            string projectName = null;
            bool projectChanged = false;
            // Saved before any switch, so the active project can be restored after the package has
            // been created.
            IEntity originalActiveProject = this.ActiveProject;

            // If no deployment versions can add the active project
            if (NoDeployments || this.SelectedPackage == null)
            {
                projectName = this.ActiveProjectName;
            }

            // If the active project is not included in the packages, ask for permission to compile it
            else if (this.PackageList.FirstOrDefault(vm => string.Equals(vm.Project, this.ActiveProjectName, StringComparison.OrdinalIgnoreCase)) == null)
            {
                var dialogParameters = new ConfirmationDialogParameters
                    {
                        Title = Resources.PackageDialogTitle,
                        ConfirmText = string.Format(Resources.PackageDialogMessage, this.ActiveProjectName),
                        IsCloseButtonVisible = false,
                        Commands =
                {
                    new ConfirmationDialogSimpleCommand("YesButton", Services.Resources.YesButton_Label, true),
                    new ConfirmationDialogSimpleCommand("NoButton", Services.Resources.NoButton_Label, false)
                }
                    };
                
                var result = DialogService.DisplayConfirmationSimpleDialog(dialogParameters);

                if (result == "YesButton")
                {
                    projectName = ActiveProjectName;
                }
            }

            // Resolve package's project
            if (projectName == null && this.SelectedPackage != null)
            {
                // Only packages of projects that exist locally can receive a new version;
                // otherwise a notification is shown and the command ends.
                if (!this.SelectedPackage.IsLocal)
                {
                    NotificationHelper.DisplayNotificationDialog(DialogService, string.Format(Resources.Deployment_Cannot_Add_Version_Not_Local, this.SelectedPackage.Project), Resources.Deployment_Add_Version);
                    this.canPackagesBeModified = true;
                    return;
                }

                projectName = this.SelectedPackage.Project;

                // Item1 reports whether the switch succeeded and Item2 is the new active project
                // entity. If the switch fails, the command stops before any compile or upload.
                var setActiveResult = await this.projectManager.SetActiveProjectAsync(projectName);
                projectChanged = setActiveResult.Item1.Success;
                if (!projectChanged)
                {
                    this.canPackagesBeModified = true;
                    return;
                }

                this.ActiveProject = setActiveResult.Item2;
            }

            // Verify if the project is compiled
            IEntity project = await this.projectManager.GetProjectAsync(projectName);
            if (project != null && !(bool)project["IsCompiled"].Value)
            {
                var dialogParameters = new ConfirmationDialogParameters
                {
                    Title = Resources.CompileDialogTitle,
                    ConfirmText = string.Format(Resources.CompileDialogMessage, projectName),
                    Commands =
                    {
                        new ConfirmationDialogSimpleCommand("YesButton", Services.Resources.CompileButton_Label_UpperCase, true),
                        new ConfirmationDialogSimpleCommand("NoButton", Services.Resources.CancelButton_Label, false)
                    }
                };

                var result = DialogService.DisplayConfirmationSimpleDialog(dialogParameters);

                if (result == "YesButton")
                {
                    // A new completion source per request, so a result from an earlier compile
                    // cannot satisfy this wait.
                    this.compileTaskCompletionSource = new TaskCompletionSource<ProjectCompileState>();

                    // Create callback functions to notify a project has been compiled
                    Action<CompiledMessageEvent> compiledCallback =
                        args => { this.compileTaskCompletionSource.SetResult(ProjectCompileState.Compiled); };

                    Action<CompiledWithWarningsMessageEvent> compiledWithWarningsCallback =
                        args => { this.compileTaskCompletionSource.SetResult(ProjectCompileState.CompiledWithWarnings); };

                    Action<UncompiledMessageEvent> uncompliedCallback =
                        args => { this.compileTaskCompletionSource.SetResult(ProjectCompileState.CompilationFailed); };

                    Action<CompilerCancelMessageEvent> cancelCompileCallback =
                        args => { this.compileTaskCompletionSource.SetResult(ProjectCompileState.CompilationCancelled); };

                    // Register compile result events

                    EventAggregatorService.Register(this, compiledCallback);
                    EventAggregatorService.Register(this, compiledWithWarningsCallback);
                    EventAggregatorService.Register(this, uncompliedCallback);
                    EventAggregatorService.Register(this, cancelCompileCallback);

                    // If the compile operation itself reports failure, there is no wait and
                    // createPackage stays false, so no package is created.
                    var compileStatus = await OperationContextHelper.RunTask(this.ServiceProvider, "Config.Compile", null);
                    if (compileStatus.Success)
                    {
                        await this.compileTaskCompletionSource.Task;

                        // Failure and cancellation each show a notification; Compiled and
                        // CompiledWithWarnings both allow packaging.
                        if (this.compileTaskCompletionSource.Task.Result == ProjectCompileState.CompilationFailed)
                        {
                            NotificationHelper.DisplayNotificationDialog(DialogService, Resources.Deployment_Version_Compile_Error, Resources.CompileDialogTitle);
                        }
                        else if (this.compileTaskCompletionSource.Task.Result == ProjectCompileState.CompilationCancelled)
                        {
                            NotificationHelper.DisplayNotificationDialog(DialogService, Resources.Deployment_Version_Compile_Cancel, Resources.CompileDialogTitle);
                        }
                        else
                        {
                            createPackage = true;
                        }
                    }

                    // The main window is activated again after the compile attempt, whatever its
                    // outcome.
                    App.ThreadMainWindow.Activate();

                    // Unregister compile result events

                    EventAggregatorService.Unregister(this, compiledCallback);
                    EventAggregatorService.Unregister(this, compiledWithWarningsCallback);
                    EventAggregatorService.Unregister(this, uncompliedCallback);
                    EventAggregatorService.Unregister(this, cancelCompileCallback);
                }
            }

            // Compile for active project was not required, so just continue with the add package version logic
            else
            {
                createPackage = true;
            }

            // Create, prepare and upload the new package
            if (createPackage)
            {
                AddPackageVersionWithDialog();
            }

            // Revert to orginal active project if it was set to a new one
            if (projectChanged)
            {
                var result = await this.projectManager.SetActiveProjectAsync(originalActiveProject.GetProjectName());
                if (result.Item1.Success)
                {
                    this.ActiveProject = result.Item2;
                }
            }

            this.canPackagesBeModified = true;
        }
        
        /// <summary>
        /// Background loads version and refreshes version view if required
        /// </summary>
        private async Task<DialogTaskResult> BackgroundLoadVersionsView()
        {
            // Paused first, so a slow fetch cannot overlap the next tick.
            refreshTimer.Change(Timeout.Infinite, Timeout.Infinite);

            try
            {
                var packageEntities = new List<PackageEntity>();
                var packageFileEntities = new List<PackageFileEntity>();

                // Load versions availability and detect changes
                var httpRequestResult = await DeploymentServiceManager.LoadVersionEntitiesAsync(packageEntities, packageFileEntities);
                if (!httpRequestResult.Success)
                {
                    string error = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(httpRequestResult, Resources.Deployment_Load_Versions);
                    return new DialogTaskResult(DialogTaskResultCode.Failed, error);
                }

                    // The full list, including files whose Exists is false, is kept for
                    // GetNewPackageVersion, while the view only shows existing files.
                    allPackageFileEntities = packageFileEntities;

                    packageFileEntities = allPackageFileEntities.Where(pfe => pfe.Exists).ToList();

                    // Package entities are rebuilt from the remaining files: one per PackageId,
                    // taken from its first file, so a package with no existing file disappears
                    // from the view.
                    packageEntities = packageFileEntities.GroupBy(pfe => pfe.PackageId).Select(x => x.First().Package).ToList();

                BuildProjectVersionsView(packageEntities, packageFileEntities);
            }
            finally
            {
                refreshTimer.Change(DeploymentViewConstants.UpdateIntervalMs, DeploymentViewConstants.UpdateIntervalMs);
            }

            return new DialogTaskResult(DialogTaskResultCode.Success);
        }

        /// <summary>
        /// Loads version information from ASB and refreshes version view if required
        /// </summary>
        /// <param name="ignoreError">Indicates whether to ignore connection errors</param>
        private void LoadVersionsView(bool ignoreError = false)
        {
            refreshTimer.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                var packageEntities = new List<PackageEntity>();
                var packageFileEntities = new List<PackageFileEntity>();

                // Load the versions while the busy indicator is shown
                StartTaskWithBusyIndicator(
                    async () =>
                    {
                    // While a login is required, success is returned with the context flag set, so
                    // the callback skips the rebuild but still updates the login view.
                    if (IsLoginRequired)
                    {
                        return new DialogTaskResult<bool>(DialogTaskResultCode.Success, null, true);
                    }

                        // Load version entities
                        var httpRequestResult = await DeploymentServiceManager.LoadVersionEntitiesAsync(packageEntities, packageFileEntities);

                        // Swallow connection errors if required
                        if (httpRequestResult.Success || ignoreError)
                        {
                        // With ignoreError set, a failed fetch still reports Success but with the
                        // context flag true, so no error is shown and the current view is left as
                        // it is; a successful fetch sets the flag false.
                        return new DialogTaskResult<bool>(DialogTaskResultCode.Success, null, !httpRequestResult.Success);
                        }

                        // Errors that are not ignored are analysed and returned as Failed, with a
                        // message for the busy indicator's error handling.
                        string error = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(httpRequestResult, Resources.Deployment_Load_Versions);
                        return new DialogTaskResult(DialogTaskResultCode.Failed, error);
                    },
                    Resources.Deployment_Refreshing,
                    Resources.Deployment_Load_Versions,
                    (Action<IDialogTaskResult>) (result =>
                    {
                        // A Failed result is a plain DialogTaskResult rather than
                        // DialogTaskResult<bool>, so its failureCondition is false; the ResultCode
                        // check below is what blocks the rebuild.
                        var taskResult = result as DialogTaskResult<bool>;
                        bool failureCondition = taskResult != null && taskResult.Context;

                        // These assignments run for every outcome, so allPackageFileEntities takes
                        // whatever the fetch left in the lists, even when the view is not rebuilt.
                        allPackageFileEntities = packageFileEntities;

                        packageFileEntities = allPackageFileEntities.Where(pfe => pfe.Exists).ToList();

                        packageEntities = packageFileEntities.GroupBy(pfe => pfe.PackageId).Select(x => x.First().Package).ToList();

                        if (result.ResultCode == DialogTaskResultCode.Success && !failureCondition)
                        {
                            BuildProjectVersionsView(packageEntities, packageFileEntities);
                            // Selection is refreshed even when BuildProjectVersionsView found no
                            // change and did not rebuild.
                            SelectActiveProjectInVersionsView();
                        }

                        // Force the login screen to change as data has just been downloaded from the cloud
                        if (IsLoginRequired)
                        {
                            // The command is executed only if its CanExecute allows it.
                            if (this.SecurityViewDataContext.OnVisibilityChangedCommand.CanExecute(null))
                            {
                                this.SecurityViewDataContext.OnVisibilityChangedCommand.Execute(null);
                            }
                        }
                    }));
            }
            finally
            {
                refreshTimer.Change(DeploymentViewConstants.UpdateIntervalMs, DeploymentViewConstants.UpdateIntervalMs);
            }
        }

        /// <summary>
        /// Displays packages and versions on build page
        /// </summary>
        /// <param name="packagesMap"> Collection of packages from ASB</param>
        /// <param name="packageFileEntities">Originally 'relationship' between packages and packageFile ASB API calls to get context, now list of packageFileEntities</param>
        private void DisplayVersionsView(IDictionary<string, string> packagesMap, List<PackageFileEntity> packageFileEntities)
        {
            var observableCollection = new ObservableCollection<BuildPackageViewModel>();
            // Restored rows whose package id does not appear in this fetch are never flushed by
            // AddRows, so they drop out of the new collection.
            var packageList = RestorePreviousPackages();

            var currentPackageId = string.Empty;

            var orderedPackages = packageFileEntities.OrderBy(p => p.PackageId).ThenByDescending(p => p.Version.ParseVersion());
            foreach (var packageFile in orderedPackages)
            {
                // When the id changes, the rows of the package just finished are flushed. For
                // example, files a1, a2, b1 flush package a on reaching b1, and package b after
                // the loop.
                if (currentPackageId != packageFile.PackageId)
                {
                    AddRows(packagesMap, packageList, currentPackageId, observableCollection);
                    currentPackageId = packageFile.PackageId;
                }

                // Files already displayed keep their restored view model, which is already in
                // packageList.
                if (previousPackageFileIds.Contains(packageFile.Id))
                {
                    continue;
                }

                // The file description holds JSON for a ProjectCollection; if it does not parse to
                // one, an empty collection is used, so the description and project list come out
                // empty.
                var projectCollection = packageFile.Description.ParseJson<ProjectCollection>() ?? new ProjectCollection();
                var package = new BuildPackageViewModel
                {
                    PackageFileId = packageFile.Id,
                    PackageId = packageFile.PackageId,
                    PackageName = packagesMap[packageFile.PackageId],
                    PackageType = packageFile.PackageType,
                    Version = packageFile.Version.ParseVersion().ToSimpleString(),
                    Created = packageFile.Created,
                    CreatedIn = string.Empty,
                    Description = projectCollection.Description ?? string.Empty,
                    ProjectList = new DeploymentVersionsProjectListViewModel
                    {
                        ProjectDetails = projectCollection.Projects ?? new ObservableCollection<ProjectSummaryDetailsModel>(),
                    },
                    Tags = packageFile.Tags,
                    IsLocal = LocalProjects.Contains(packagesMap[packageFile.PackageId], StringComparer.OrdinalIgnoreCase)
                };

                package.ProjectList.ShowIncludesEventHandler += (sender, args) =>
                {
                    this.AdjustPaddingRows(package);
                };

                packageList.Add(package);
            }

            AddRows(packagesMap, packageList, currentPackageId, observableCollection);

            // The whole collection is replaced in one assignment.
            this.PackageList = observableCollection;
            SelectActiveProjectInVersionsView();
        }

        /// <summary>
        /// Restores and returns list of previous packages
        /// </summary>
        /// <returns> List of previous packages</returns>
        private List<BuildPackageViewModel> RestorePreviousPackages()
        {
            // Works on a copy, so the bound collection is not changed while the new view is being
            // built.
            var packageList = this.PackageList.ToList();

            // Only when the fetch has fewer file ids than the previous view are the vanished ones
            // removed. For example, previous {a, b, c} and new {a, c} removes the row for b.
            if (newPackageFileIds.Count < previousPackageFileIds.Count)
            {
                var excessIds = previousPackageFileIds.Except(newPackageFileIds).ToList();
                foreach (var fileId in excessIds)
                {
                    var pkg = packageList.First(pf => pf.PackageFileId == fileId);
                    if (pkg != null)
                    {
                        packageList.Remove(pkg);
                    }
                }
            }

            // Padding rows have no Version; they are dropped here because AddRows regenerates
            // padding for each package.
            var paddingRows = packageList.Where(pl => pl.Version == null).ToList();
            foreach (var pkg in paddingRows)
            {
                packageList.Remove(pkg);
            }

            return packageList;
        }

        /// <summary>
        /// Selects the active project's package, or the first package if it has none; if no packages exist, sets NoDeployments when local projects exist
        /// </summary>
        private void SelectActiveProjectInVersionsView()
        {
            if (this.PackageList.Any())
            {
                this.SelectedDeployment = this.ActiveProjectName;
                this.SelectedPackage = this.PackageList.FirstOrDefault(p => string.Compare(p.PackageName, ActiveProjectName, StringComparison.OrdinalIgnoreCase) == 0);

                if (this.SelectedPackage == null)
                {
                    this.SelectedPackage = this.PackageList.First();
                    this.SelectedDeployment = this.SelectedPackage.Project;
                }

                this.NoDeployments = false;
            }
            else
            {
                // With no rows, NoDeployments becomes true only when local projects exist, which
                // lets AddVersionCommand package the active project directly.
                this.NoDeployments = LocalProjects.Any();
            }
        }

        /// <summary>
        /// Build Versions View and check for any data changes
        /// </summary>
        /// <param name="packageEntities">List of package entities from ASB</param>
        /// <param name="packageFileEntities">List of package file entities from ASB</param>
        private void BuildProjectVersionsView(List<PackageEntity> packageEntities, List<PackageFileEntity> packageFileEntities)
        {
            // Check for locally deleted versions that are not yet available in ASB
            newPackageIds = packageEntities.Select(pe => pe.Id).OrderBy(id => id).ToList();
            
            newPackageFileIds = packageFileEntities.Select(pfe => pfe.Id).OrderBy(id => id).ToList();

            // Only change displayed packages if necessary
            if (!previousPackageIds.SequenceEqual(newPackageIds) ||
                !previousPackageFileIds.SequenceEqual(newPackageFileIds))
            {
                // One dictionary entry per package id; the callers build packageEntities with one
                // entity per PackageId, so ToDictionary meets no duplicate keys.
                var packagesMap = packageEntities.ToDictionary(pe => pe.Id, pe => pe.Name);
                DisplayVersionsView(packagesMap, packageFileEntities);
                // Snapshots advance only after the view has been rebuilt, so the next comparison
                // is made against what is actually displayed.
                previousPackageIds = newPackageIds;
                previousPackageFileIds = newPackageFileIds;
            }
        }

        /// <summary>
        /// Removes selected version command
        /// </summary>
        private void RemoveVersionCommand()
        {
            // The backing field is read once, so the id, version and message below all describe
            // the same row.
            var selectedPackage = this.selectedPackage;
            if (selectedPackage == null)
            {
                return;
            }

            canPackagesBeModified = false;
            // The file id and version are captured for the remove command, which deletes by id and
            // names the version in its error message.
            string removedPackageFileId = selectedPackage.PackageFileId;
            string removedPackageVersion = selectedPackage.Version;

            var dialogParameters = new ConfirmationDialogParameters
            {
                Title = Resources.RemoveVersionTitle,
                ConfirmText = string.Format(Resources.RemovePackageMessage, selectedPackage.Version, selectedPackage.PackageName),
                Commands =
                {
                    new ConfirmationDialogRemoveCommand(true, removedPackageFileId, removedPackageVersion),
                    new ConfirmationDialogCancelCommand(false, Services.Resources.CancelButton_Label)
                }
            };
            var dialogTaskResult = DialogService.DisplayConfirmationDialog(dialogParameters);

            // When the dialog gives a result, the list reloads; if removal did not succeed,
            // connection errors are ignored during the reload.
            if (dialogTaskResult != null)
            {
                LoadVersionsView(dialogTaskResult.ResultCode != DialogTaskResultCode.Success);
            }
            canPackagesBeModified = true;
        }

        /// <summary>
        /// Removes all versions command
        /// </summary>
        private void RemoveAllVersionsCommand()
        {
            // Removes every version of the selected deployment, whose name is matched against each
            // row's PackageName, ignoring case.
            string packageName = this.selectedDeployment;
            if (packageName == null)
            {
                return;
            }

            // Filter packages to remove
            var packagesToRemove = PackageList.Where(p => p.PackageFileId != null && string.Equals(p.PackageName, packageName, StringComparison.OrdinalIgnoreCase)).ToDictionary(pkg => pkg.PackageFileId, pkg => pkg.Version);
            canPackagesBeModified = false;
            // The first row with a matching name supplies the package name used in the
            // confirmation text.
            var selectedPackage = this.PackageList.First(p => string.Equals(p.PackageName, packageName, StringComparison.OrdinalIgnoreCase));
            var dialogParameters = new ConfirmationDialogParameters
            {
                Title = Resources.RemoveVersionsTitle,
                ConfirmText = string.Format(Resources.RemoveAllPackagesMessage, selectedPackage.PackageName),
                Commands =
                {
                    new ConfirmationDialogRemoveAllCommand(true, packagesToRemove),
                    new ConfirmationDialogCancelCommand(false, Services.Resources.CancelButton_Label)
                }
            };
            var dialogTaskResult = DialogService.DisplayConfirmationDialog(dialogParameters);

            if (dialogTaskResult != null)
            {
                LoadVersionsView(dialogTaskResult.ResultCode != DialogTaskResultCode.Success);
            }
            canPackagesBeModified = true;
        }

        /// <summary>
        /// Imports version from aaspgk file selected 
        /// </summary>
        private void ImportVersionCommand()
        {
            // Offers the package file filter and allows only one file; a cancelled dialog or an
            // empty file name skips the upload.
            this.canPackagesBeModified = false;
            var dialogParameters = new FileDialogParametersEx();
            dialogParameters.Filters.Add(new Tuple<string, string>(Resources.AaspkgName, Resources.AaspkgFilter));
            dialogParameters.MultipleSelection = false;

            bool hasFile = DialogService.DisplayFileOpenDialog(dialogParameters);
            if (hasFile && !string.IsNullOrEmpty(dialogParameters.FileName))
            {
                using (var restClients = DeploymentServiceManager.ClonedRestClients())
                {
                    // Uploads the chosen file, as-is, through the shared UploadPackage path, under
                    // a busy dialog.
                    var dialogTaskResult = DialogService.ShowIfBusyDialog(
                    () =>
                    {
                        return UploadPackage(dialogParameters.FileName, restClients.SecureBrowseClient.UncheckedAccess);
                    },
                    Resources.Deployment_ImportPackageFile_Busy,
                    string.Empty,
                    Resources.Deployment_Version_ImportVersion_Label,
                    false);
                    // Reloads after every upload attempt; if the upload failed, connection errors
                    // from the reload are ignored.
                    LoadVersionsView(dialogTaskResult.ResultCode != DialogTaskResultCode.Success);
                }
            }
            this.canPackagesBeModified = true;
        }

        /// <summary>
        /// Navigation services event handler that stops the refresh timer when navigating away
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="locationChangingEventArgs">Destination that is coming up</param>
        private void NavigationServiceOnLocationChanging(object sender, LocationChangingEventArgs locationChangingEventArgs)
        {
           // Only pauses the timer; the next load restarts it in its finally block.
           refreshTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Call back functions when Manage Versions (RemoveVersionCommand) is executed
        /// </summary>
        private sealed class ConfirmationDialogRemoveCommand : ConfirmationDialogCommand
        {
            private readonly string packageFileId;
            private readonly string packageVersion;

            /// <summary>
            /// Initializes a new instance of the <see cref="ConfirmationDialogRemoveCommand"/> class.
            /// </summary>
            /// <param name="isDefault">Whether the confirmation dialog command is default</param>
            /// <param name="fileId">File Id</param>
            /// <param name="version">Project version</param>
            public ConfirmationDialogRemoveCommand(bool isDefault, string fileId, string version)
                : base("YesButton",
                      Services.Resources.RemoveButton_Label_UpperCase,
                      isDefault,
                      Resources.Deployment_Removing_Version)
            {
                ActionMethod = RemoveFunc;
                this.packageFileId = fileId;
                this.packageVersion = version;
            }

            /// <summary>
            /// Confirm to remove executed
            /// </summary>
            /// <returns> A task containing dialog task result to determine whether remove is success</returns>
            private async Task<IDialogTaskResult> RemoveFunc()
            {
                // Deletes the package file entity by the file id captured when the dialog was
                // built.
                var httpRequestResult = await DeploymentServiceManager.DeleteEntityAsync<PackageFileEntity>(this.packageFileId);
                if (httpRequestResult.Success)
                {
                    return new DialogTaskResult(DialogTaskResultCode.Success);
                }

                string error = null;
                switch (httpRequestResult.ResponseCode)
                {
                    // Handle the constraint response; ASB used to return SqlException but now returns InternalServerException with constraint message
                    case System.Net.HttpStatusCode.Conflict:
                    // Conflict and InternalServerError are both reported as a version that is
                    // already deployed, naming the captured version; any other failure is analysed
                    // below.
                    case System.Net.HttpStatusCode.InternalServerError:
                        error = string.Format(Resources.Deployment_Cannot_remove_a_package_version_that_is_already_deployed, this.packageVersion);
                        break;
                }

                if (error == null)
                {
                    error = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(httpRequestResult, Resources.RemoveVersionTitle);
                }

                return new DialogTaskResult(DialogTaskResultCode.Failed, error);
            }
        }

        /// <summary>
        /// Call back functions when Manage Versions (RemoveAllVersionsCommand) is executed
        /// </summary>
        private sealed class ConfirmationDialogRemoveAllCommand : ConfirmationDialogCommand
        {
            /// <summary>
            /// Maps package file id to version string; each version must parse as an integer in
            /// RemoveAllFunc.
            /// </summary>
            private readonly Dictionary<string, string> packagesToRemove;

            /// <summary>
            /// Initializes a new instance of the <see cref="ConfirmationDialogRemoveAllCommand"/> class.
            /// </summary>
            /// <param name="isDefault">Whether the confirmation dialog command is default</param>
            /// <param name="packagesToRemove">Packages to remove</param>
            public ConfirmationDialogRemoveAllCommand(bool isDefault, Dictionary<string, string> packagesToRemove)
                : base("YesButton",
                      Services.Resources.RemoveButton_Label_UpperCase,
                      isDefault,
                      Resources.Deployment_Removing_Version)
            {
                this.packagesToRemove = packagesToRemove;
                ActionMethod = RemoveAllFunc;
            }

            /// <summary>
            /// Confirm to remove executed
            /// </summary>
            /// <returns> A task containing dialog task result to determine if remove is success, and versions (if any) that were not removed due to deployment conflicts</returns>
            private async Task<IDialogTaskResult> RemoveAllFunc()
            {
                var removedPackageFileIds = new HashSet<string>();
                // A SortedSet removes duplicate versions and keeps them ascending, so Reverse
                // below lists them newest first.
                var notRemovedVersions = new SortedSet<int>();

                foreach (var packageToRemove in this.packagesToRemove)
                {
                    string packageFileId = packageToRemove.Key;
                    var httpRequestResult = await DeploymentServiceManager.DeleteEntityAsync<PackageFileEntity>(packageFileId);
                    if (httpRequestResult.Success)
                    {
                        removedPackageFileIds.Add(packageFileId);
                    }
                    else if (httpRequestResult.ResponseCode == System.Net.HttpStatusCode.InternalServerError || httpRequestResult.ResponseCode == System.Net.HttpStatusCode.Conflict) // Handle the constraint response; ASB used to return SqlException but now returns InternalServerException with constraint message
                    {
                        // The version string is parsed as an integer here; for example "3" is
                        // added as 3.
                        notRemovedVersions.Add(int.Parse(packageToRemove.Value));
                    }
                    else
                    {
                        string error = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(httpRequestResult, Resources.RemoveVersionsTitle);
                        return new DialogTaskResult(DialogTaskResultCode.Failed, error);
                    }
                }

                // Notify user if deployment conflict errors occurred

                switch (notRemovedVersions.Count)
                {
                    // Every delete succeeded, so no message is needed.
                    case 0:
                        return new DialogTaskResult<string>(DialogTaskResultCode.Success);

                    // One blocked version gives the single-version message that names that
                    // version.
                    case 1:
                        string singleErrorText = string.Format(Resources.Deployment_Cannot_remove_a_package_version_that_is_already_deployed, notRemovedVersions.Single());
                        return new DialogTaskResult<string>(DialogTaskResultCode.Failed, singleErrorText);

                    // With several blocked versions, the list goes in the context, newest first.
                    // For example, blocked versions 1, 3 and 2 are listed as "3, 2, 1".
                    default:
                        string error = Resources.Deployment_Cannot_remove_the_following_package_versions_that_are_already_deployed;
                        string context = Resources.Deployment_Versions_currently_deployed + " " + string.Join(", ", notRemovedVersions.Reverse());
                        return new DialogTaskResult<string>(DialogTaskResultCode.Failed, error, context);
                }
            }
        }
    }
}
