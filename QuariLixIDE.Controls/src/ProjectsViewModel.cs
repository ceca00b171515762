/*
 * Keeps the project list of the IDE in step with the system's project trees and publishes the
 * ribbon commands that act on the selected or active project. OnInitializeAsync runs once. It
 * subscribes to entity changes and to aggregator events, loads the active project, builds the list
 * through UpdateProjectTree and picks an initial selection. Later repository changes are handled
 * on the UI thread. UpdateProjectTree compares old and new trees by project path, adds and removes
 * view models, refilters the visible subset and may pick a new selected or active project.
 * OnRegisterCommands builds the command layout from which companion utilities are installed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using JaldeMex.Asb.Operate.ProviderV1;
using JaldeMex.Asb.Web.OperateV1;
using JaldeMex.ValraRio.Controls.CloudUpload.Events;
using JaldeMex.ValraRio.Controls.Generic.Events;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.EventAggregator;
using JaldeMex.ValraRio.Services.Events;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.IniFile;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.Common.Util;
using JaldeMex.ConfigBrowseProvider.Utilities;
using JaldeMex.SCADASystem;
using EntityExtensions = JaldeMex.SCADASystem.EntityExtensions;

namespace JaldeMex.ValraRio.Controls
{
	/// <summary>
	/// Holds two collections: projects holds every known project tree view model, and
	/// projectsFiltered is the visible subset exposed through Projects and rebuilt by
	/// UpdateFilteredProjects.
	/// </summary>
	internal class ProjectsViewModel : NavigatableViewModelBase
	{
		private readonly IServiceProvider serviceProvider;
		private readonly IEventAggregatorService eventAggregator;
		private readonly IDialogService dialogService;
		private readonly ITorlerenIniFileService torlerenIniFileService;
		private readonly IWindowMessageService windowMessageService;
		private readonly IAsbClientManager asbClientManager;
		/// <summary>
		/// Every project tree view model from the last UpdateProjectTree, hidden ones included. It
		/// is the source that UpdateFilteredProjects filters and the list that selection fallbacks
		/// search.
		/// </summary>
		private readonly ObservableCollection<ProjectTreeViewModel> projects;
		private readonly ObservableCollection<ProjectTreeViewModel> projectsFiltered;
		/// <summary>
		/// Set once the first OnInitializeAsync pass has chosen a selection. Until then
		/// OnEntityChangedEvent ignores changes, and UpdateProjectTree skips its automatic
		/// select-and-activate branches.
		/// </summary>
		private bool initialized;
		private bool areBuiltInProjectsVisible;
		private bool isQuickFilterEnabled;
		private bool isMasterProjectsFilterEnabled;
		/// <summary>
		/// Plain field with no change notification, read only by the can-execute of
		/// AnalyzeProjectCommand.
		/// </summary>
		private bool isAnalyzingProject;
		private IEntity activeProject;
		private string activeProjectName;
		private bool userSignedIn;
		private bool isUploadInProgress;
		private bool isActiveProjectCompiled;
		private ICommand setActiveCommand;
		private ICommand builtInProjectsCommand;
		private ICommand quickFilterCommand;
		private ICommand allProjectsCommand;
		private ICommand masterProjectCommand;
		private ICommand removeProjectCommand;
		private ICommand analyzeProjectCommand;
		private ICommand uploadToCloudCommand;
		private ProjectTreeViewModel selectedProject;
		private IProjectTree quickFilterProjectTree;
		private string searchString;
		/// <summary>
		/// While true, the SelectedProject setter discards every assignment. UpdateFilteredProjects
		/// raises it around its add and remove loop, so the selection made beforehand survives the
		/// collection rebuild.
		/// </summary>
		private bool retainSelectedProject;

		public ProjectsViewModel(IServiceProvider serviceProvider)
			: base(serviceProvider)
		{
			ThrowHelper.ThrowIfArgumentNull(serviceProvider, nameof(serviceProvider));

			this.eventAggregator = serviceProvider.GetService(typeof(IEventAggregatorService)) as IEventAggregatorService;
			ThrowHelper.ThrowIfArgumentNull(this.eventAggregator, nameof(this.eventAggregator));

			this.dialogService = serviceProvider.GetService(typeof(IDialogService)) as IDialogService;
			ThrowHelper.ThrowIfArgumentNull(this.dialogService, nameof(this.dialogService));

			this.torlerenIniFileService = serviceProvider.GetService(typeof(ITorlerenIniFileService)) as ITorlerenIniFileService;
			ThrowHelper.ThrowIfArgumentNull(this.torlerenIniFileService, nameof(this.torlerenIniFileService));

			this.windowMessageService = serviceProvider.GetService(typeof(IWindowMessageService)) as IWindowMessageService;
			ThrowHelper.ThrowIfArgumentNull(this.windowMessageService, nameof(this.windowMessageService));

			this.projects = new ObservableCollection<ProjectTreeViewModel>();
			this.projectsFiltered = new ObservableCollection<ProjectTreeViewModel>();
			this.serviceProvider = serviceProvider;
			this.asbClientManager = serviceProvider.GetService(typeof(IAsbClientManager)) as IAsbClientManager;
		}

		/// <summary>
		/// Raised at the end of every UpdateFilteredProjects call, after the visible subset has
		/// been brought up to date.
		/// </summary>
		public event EventHandler FilterChanged;

		/// <summary>
		/// Raised after Model is replaced, both by a full UpdateProjectTree and by the lighter
		/// UpdateProjectTreeIncludes.
		/// </summary>
		public event EventHandler ProjectsChanged;

		/// <summary>
		/// The raw project trees from the last GetProjectTrees call, kept separately from the view
		/// model collections.
		/// </summary>
		public IReadOnlyCollection<IProjectTree> Model { get; private set; }

		public ProjectTreeViewModel SelectedProject
		{
			get => this.selectedProject;

			set
			{
				// Assignments made while UpdateFilteredProjects is running are dropped whole,
				// including the project manager notification below.
				if (this.retainSelectedProject)
				{
					return;
				}

				if (value == null)
				{
					return;
				}

				// A hidden project is made visible before it is selected. Quick filtering is
				// switched off, and for a built-in project the built-in projects are shown. Both
				// setters refilter the list.
				if (!value.IsVisible)
				{
					this.IsQuickFilterEnabled = false;
					if (value.IsBuiltInProject)
					{
						this.AreBuiltInProjectsVisible = true;
					}
				}

				// The project manager is told of the selection without awaiting, so its result and
				// any failure are not seen here. The local field is updated at once.
				this.SetSelectedProject(value.ProjectEntity).Ignore();

				// SetProperty may already notify, but the explicit raise below fires even when the
				// same project is assigned again.
				this.SetProperty(ref this.selectedProject, value);
				this.OnPropertyChanged(nameof(this.SelectedProject));
			}
		}

		public string ActiveProjectName
		{
			get => this.activeProjectName;

			set => this.SetProperty(ref this.activeProjectName, value);
		}

		private IEntity ActiveProject
		{
			get => this.activeProject;

			// The name and compiled flag are derived from the entity: null gives an empty name and
			// false, otherwise the entity's "IsCompiled" attribute is unboxed as a Boolean.
			set
			{
				this.activeProject = value;
				this.ActiveProjectName = this.activeProject == null ? string.Empty : this.activeProject.GetProjectName();
				this.IsActiveProjectCompiled = this.activeProject != null && (Boolean)this.activeProject["IsCompiled"].Value;
			}
		}

		private bool IsActiveProjectCompiled
		{
			get => this.isActiveProjectCompiled;

			// Each of these three setters refreshes the upload command's can-execute, because that
			// command is enabled only by their combination.
			set
			{
				this.isActiveProjectCompiled = value;
				this.uploadToCloudCommand.RaiseCanExecuteChanged();
			}
		}

		private bool UserSignedIn
		{
			get => this.userSignedIn;

			set
			{
				this.userSignedIn = value;
				this.uploadToCloudCommand.RaiseCanExecuteChanged();
			}
		}

		private bool IsUploadInProgress
		{
			get => this.isUploadInProgress;

			set
			{
				this.isUploadInProgress = value;
				this.uploadToCloudCommand.RaiseCanExecuteChanged();
			}
		}

		public IProjectTree QuickFilterProjectTree
		{
			get => this.quickFilterProjectTree;

			set => this.SetProperty(ref this.quickFilterProjectTree, value);
		}

		public string SearchString
		{
			get => this.searchString;

			// Changing the text refilters the list, renotifies IsSearchEnabled and asks WPF to
			// re-query every CanExecute. The name is fully qualified to reach WPF's
			// CommandManager, not the registration CommandManager used in OnRegisterCommands.
			set
			{
				this.SetProperty(ref this.searchString, value);

				this.UpdateFilteredProjects();
				this.OnPropertyChanged(nameof(this.IsSearchEnabled));
				System.Windows.Input.CommandManager.InvalidateRequerySuggested();
			}
		}

		/// <summary>
		/// Binding sees only the filtered subset; code that needs hidden projects must use the
		/// projects field.
		/// </summary>
		public ICollection<ProjectTreeViewModel> Projects => this.projectsFiltered;

		public ICommand SetActiveCommand => RelayCommand.Create(
			ref this.setActiveCommand,
			() =>
			{
				// The selection is captured before the busy dialog starts, so a selection change
				// during the await cannot change which project is activated.
				var project = this.selectedProject;
				this.dialogService.ShowIfBusyDialog(async () =>
				{
					await this.SetActiveProject(project.ProjectEntity);
					return new DialogTaskResult(DialogTaskResultCode.Success);
				},
				string.Format(Resources.Project_SetActive_BusyMessage, project.ProjectName),
				string.Empty,
				Resources.Project_SetActive_Label);
			},
			() => this.selectedProject != null
				&& !this.selectedProject.IsActiveProject);

		/// <summary>
		/// Toggles visibility of built-in projects. The command is enabled only while at least one
		/// non-built-in project exists, so built-ins cannot be hidden when they are the only
		/// entries.
		/// </summary>
		public ICommand BuiltInProjectsCommand => RelayCommand.Create(
			ref this.builtInProjectsCommand,
			() =>
			{
				this.AreBuiltInProjectsVisible = !this.AreBuiltInProjectsVisible;
			},
			() => this.projects.Any(x => !x.IsBuiltInProject));

		public ICommand ByMasterProjectCommand => RelayCommand.Create(
			ref this.masterProjectCommand,
			() =>
			{
				this.IsMasterProjectsFilterEnabled = true;
			});

		public ICommand ByAllProjectsCommand => RelayCommand.Create(
			ref this.allProjectsCommand,
			() =>
			{
				this.IsMasterProjectsFilterEnabled = false;
			});

		/// <summary>
		/// Turning the filter off is always allowed. Turning it on needs a visible selected
		/// project, because the IsQuickFilterEnabled setter reads SelectedProject.Model.
		/// </summary>
		public ICommand QuickFilterCommand => RelayCommand.Create(
			ref this.quickFilterCommand,
			() =>
			{
				this.IsQuickFilterEnabled = !this.IsQuickFilterEnabled;
			},
			() => this.IsQuickFilterEnabled || (this.SelectedProject != null && this.SelectedProject.IsVisible));

		/// <summary>
		/// The removal runs only after confirmation. Editors of the project are closed and notified
		/// on a worker thread, its repository is dropped, and then the "Project.RemoveProject"
		/// operation runs. A failed operation's Result is cast to string and shown as the dialog
		/// error.
		/// </summary>
		public ICommand RemoveProjectCommand => RelayCommand.Create(
			ref this.removeProjectCommand,
			() =>
			{
				var dialogParameters = new ConfirmationDialogParameters()
				{
					Title = Resources.RemoveProject_Title,
					ConfirmText = string.Format(Resources.RemoveProject_Confirmation, this.SelectedProject.ProjectName),
					Commands =
					{
						new ConfirmationDialogCommand("YesButton", Services.Resources.OkButton_Label, isDefault: false, Resources.RemoveProject_BusyMessage, string.Empty, async () =>
						{
							var graphicsEditor = (IGraphicsEditor)this.serviceProvider.GetService(typeof(IGraphicsEditor));

							await Task.Run(() =>
							{
								graphicsEditor.CloseEditors(this.selectedProject.ProjectName);
								graphicsEditor.NotifyProjectRemoved(this.selectedProject.ProjectName);
							});

							this.asbClientManager.GalaxyRepositoryFactory.RemoveRepository(this.selectedProject.ProjectName);

							var result = await OperationContextHelper.RunTask(this.serviceProvider, "Project.RemoveProject", new List<object>() { this.selectedProject.ProjectEntity });
							if (!result.Success)
							{
								return new DialogTaskResult(DialogTaskResultCode.Error, (string)result.Result);
							}

							return new DialogTaskResult(DialogTaskResultCode.Success);
						}),
						new ConfirmationDialogCancelCommand(isDefault: true),
					},
				};

				this.dialogService.DisplayConfirmationDialog(dialogParameters);
			},
			() => this.SelectedProject != null
				&& !this.SelectedProject.IsBuiltInProject);

		public ICommand AnalyzeProjectCommand => RelayCommand.Create(
			ref this.analyzeProjectCommand,
			async () =>
			{
				// Trailing separators are trimmed because, in Windows argument parsing, a
				// backslash just before the closing quote escapes it. For example,
				// "C:\Projects\Demo\" is passed as "C:\Projects\Demo", so the second argument
				// stays separate.
				var projectPath = this.SelectedProject.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				var fileName = Path.Combine(this.torlerenIniFileService.UserDirectory, "MASTER.DBF");

				using (var process = this.torlerenIniFileService.BinDirectory.CreateProcess("MELTALIX.ProjectSummary.Runner.exe", $"\"{projectPath}\" \"{fileName}\""))
				{
					try
					{
						// The flag is raised only inside the try, and the finally block clears it
						// on every path. Failures to start or run the process
						// (InvalidOperationException, Win32Exception) are shown in a simple dialog
						// instead of propagating.
						this.isAnalyzingProject = true;
						await process.RunAsync();
					}
					catch (InvalidOperationException ex)
					{
						var dialogParameters = new ConfirmationDialogParameters()
						{
							Title = Resources.Project_Analyze_Label,
							ConfirmText = string.Format(Resources.Project_Analyze_ErrorMessage, ex.Message),
						};
						this.dialogService.DisplayConfirmationSimpleDialog(dialogParameters);
					}
					catch (Win32Exception ex)
					{
						var dialogParameters = new ConfirmationDialogParameters()
						{
							Title = Resources.Project_Analyze_Label,
							ConfirmText = string.Format(Resources.Project_Analyze_ErrorMessage, ex.Message),
						};
						this.dialogService.DisplayConfirmationSimpleDialog(dialogParameters);
					}
					finally
					{
						this.isAnalyzingProject = false;
					}
				}
			},
			() => this.SelectedProject != null && !this.isAnalyzingProject);

		public ICommand UploadToCloudCommand => RelayCommand.Create(
			ref this.uploadToCloudCommand,
			() =>
			{
				// The upload goes ahead only on "OkButton". IsUploadInProgress is not cleared
				// here; it stays true until OnCloudUploadStatusChanged receives any status event.
				this.EventAggregatorService.Send(new CloudUploadStatusTextVisibilityEvent(false));
				var uploadConfirmationDialog = new UploadConfirmationDialog(this.activeProjectName);
				var uploadConfirmationResult = this.dialogService.DisplayModalDialog(uploadConfirmationDialog);

				if (uploadConfirmationResult == "OkButton")
				{
					this.IsUploadInProgress = true;
					var progressDialog = new UploadProgressDialog(this.serviceProvider, this.activeProjectName);
					var uploadProgressResult = this.dialogService.DisplayModalDialog(progressDialog);
				}
			},
			() => this.IsActiveProjectCompiled
				&& this.UserSignedIn
				&& !this.IsUploadInProgress);

		public bool AreBuiltInProjectsVisible
		{
			get => this.areBuiltInProjectsVisible;

			set
			{
				this.SetProperty(ref this.areBuiltInProjectsVisible, value);
				this.UpdateFilteredProjects();
				this.OnPropertyChanged(nameof(this.IsSearchEnabled));
			}
		}

		public bool IsQuickFilterEnabled
		{
			get => this.isQuickFilterEnabled;

			set
			{
				// Enabling requires a non-null SelectedProject, since its Model becomes the
				// quick-filter tree.
				this.SetProperty(ref this.isQuickFilterEnabled, value);

				if (this.isQuickFilterEnabled)
				{
					// The backing field is written directly, so no change notification for
					// QuickFilterProjectTree is raised.
					this.quickFilterProjectTree = this.SelectedProject.Model;
				}
				else
				{
					this.quickFilterProjectTree = null;
				}

				this.UpdateFilteredProjects();
				this.OnPropertyChanged(nameof(this.IsQuickFilterEnabled));
				this.OnPropertyChanged(nameof(this.IsSearchEnabled));
			}
		}

		public bool IsMasterProjectsFilterEnabled
		{
			get => this.isMasterProjectsFilterEnabled;

			set
			{
				this.SetProperty(ref this.isMasterProjectsFilterEnabled, value);
				this.UpdateFilteredProjects();
			}
		}

		/// <summary>
		/// True when search text is present or more than one project is visible. For example, empty
		/// text with one visible project gives false, and empty text with two visible projects
		/// gives true.
		/// </summary>
		public bool IsSearchEnabled => !string.IsNullOrEmpty(this.SearchString) || this.Projects.Count() > 1;

		public string FilteredLevel { get; private set; }

		/// <summary>
		/// The body runs only on the first call. Later calls return true at once without refreshing
		/// anything.
		/// </summary>
		protected override async Task<bool> OnInitializeAsync()
		{
			if (!this.initialized)
			{
				var system = await this.asbClientManager.GetSystem();
				system.EntityChangedEvent += this.OnEntityChangedEvent;

				var projectManager = await this.asbClientManager.GetProjectManager();

				this.EventAggregatorService.Register<ActiveProjectChangedEvent>(this, this.OnActiveProjectChanged);
				this.EventAggregatorService.Register<MelnovoConnectSignInEvent>(this, this.OnMelnovoConnectSignInChanged);
				this.EventAggregatorService.Register<CloudUploadStatusChangedEvent>(this, this.OnCloudUploadStatusChanged);

				// The active project must be loaded before the tree is built, because the
				// selection search below matches on ActiveProjectName.
				this.ActiveProject = await projectManager.GetActiveProjectAsync();

				await this.UpdateProjectTree();

				// The first match is searched for in the filtered list, case-insensitively by
				// name. If none is found, the fallback below searches all projects.
				var project = this.Projects.FirstOrDefault(p => string.Equals(p.Model.ProjectName, this.ActiveProjectName, StringComparison.OrdinalIgnoreCase));
				if (project == null)
				{
					// OrderBy is stable and puts false before true, so LastOrDefault yields the
					// last visible project if any is visible, otherwise the last hidden one.
					project = this.projects.OrderBy(p => p.IsVisible).LastOrDefault();
				}

				if (project != null)
				{
					this.SelectedProject = project;
				}

				this.OnPropertyChanged(nameof(this.IsSearchEnabled));

				// The flag is set before the fallback activation, so entity change events raised
				// from here on are handled rather than ignored.
				this.initialized = true;

				// When the system has no active project, the project just selected becomes active.
				if (this.ActiveProject == null && this.SelectedProject != null)
				{
					await this.SetActiveProject(this.SelectedProject.ProjectEntity);
				}
			}

			return true;
		}

		/// <summary>
		/// The installation checks are made once, here. The layout of the Add and migration menus
		/// depends on them, and the upload entry also depends on an INI flag.
		/// </summary>
		protected override void OnRegisterCommands()
		{
			var isPowerScadaInstalled = PowerScadaUtilities.IsPowerScadaInstalled();
			var isRapidDeploymentPackInstalled = PowerScadaUtilities.IsRapidDeploymentWizardInstalled();
			var isPowerScadaMigrationUtilityInstalled = PowerScadaUtilities.IsPowerScadaMigrationUtilityInstalled();
			var isConfigurationUtilityInstalled = PowerScadaUtilities.IsConfigurationUtilityInstalled();
			var isLiveViewInstalled = PowerScadaUtilities.IsLiveViewInstalled();

			// Runs the named operation with the selected project's entity. For a built-in project,
			// only the three removal or unlink actions are disabled. For example,
			// "Project.CopyProject" stays enabled, while "Project.RemoveProject" does not.
			Func<string, ICommand> simpleProjectCommand = (actionId) => new RelayCommand(
				async () =>
				{
					await OperationContextHelper.RunTask(this.serviceProvider, actionId, new List<object>() { this.selectedProject.ProjectEntity });
				},
				() => this.SelectedProject != null
					&& (!this.SelectedProject.IsBuiltInProject
						|| (!string.Equals(actionId, "Project.RemoveProject", StringComparison.OrdinalIgnoreCase)
						&& !string.Equals(actionId, "Project.RemoveProjectLink", StringComparison.OrdinalIgnoreCase)
						&& !string.Equals(actionId, "Project.UnlinkProjectTree", StringComparison.OrdinalIgnoreCase))));

			// Runs the named operation with an empty argument list and has no can-execute
			// condition.
			Func<string, ICommand> simpleCommand = (actionId) => new RelayCommand(
				async () =>
				{
					await OperationContextHelper.RunTask(this.serviceProvider, actionId, new List<object>());
				});

			Func<string, ICommand> simpleProjectCommandWithPageCheck = (actionId) => new RelayCommand(
				async () =>
				{
					// Reading .Result blocks the UI thread until the Draw window answers. A
					// non-zero count of open pages stops packing.
					var openBitmapsCount = this.windowMessageService.SendMessageAsync(AppWindowType.Draw, this.windowMessageService.CanPackDrawMessage, 0, 0).Result;
					if (openBitmapsCount != 0)
					{
						// The notification names whichever engineering environment is installed,
						// and the operation is skipped.
						var appName = PowerScadaUtilities.IsPowerScadaInstalled() ? Resources.PowerSCADAEngineeringEnvironment_Label : Resources.TorlerenEngineeringEnvironment_Label;
						var message = string.Format(Resources.Pack_GraphicsBuildOpenPageMessage, appName);
						NotificationHelper.DisplayNotificationDialog(this.dialogService, message, appName);
						return;
					}

					await OperationContextHelper.RunTask(this.serviceProvider, actionId, new List<object>() { this.selectedProject.ProjectEntity });
				},
				() => this.SelectedProject != null
					&& (!this.SelectedProject.IsBuiltInProject
						|| (!string.Equals(actionId, "Project.RemoveProject", StringComparison.OrdinalIgnoreCase)
						&& !string.Equals(actionId, "Project.RemoveProjectLink", StringComparison.OrdinalIgnoreCase)
						&& !string.Equals(actionId, "Project.UnlinkProjectTree", StringComparison.OrdinalIgnoreCase))));

			Func<ICommand> openProjectFolderCommand = () => new RelayCommand(
				() =>
				{
					// Explorer is started from the Windows folder, with the project path quoted so
					// paths with spaces stay one argument.
					Windows.LaunchApp(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Explorer.exe", $"\"{this.selectedProject.Path}\"");
				},
				() => this.SelectedProject != null);

			Func<ICommand> migrationToolCommand = () => new RelayCommand(
				async () =>
				{
					// The migration operation receives a formatted /project:"name" argument
					// string, not the project entity.
					await OperationContextHelper.RunTask(this.serviceProvider, "Project.MigrationTool", new List<object>() { $"/project:\"{this.selectedProject.ProjectName}\"" });
				},
				() => this.SelectedProject != null);

			Func<ICommand> restoreProjectCommand = () => new RelayCommand(
				async () =>
				{
					// Falls back to the active project's entity when the selected project has
					// none.
					await OperationContextHelper.RunTask(
						this.serviceProvider,
						"Project.RestoreProject",
						new List<object>() { this.SelectedProject.ProjectEntity ?? this.activeProject });
				},
				() => this.SelectedProject != null || this.activeProject != null);

			Func<ICommand> analyzeProjectCommand = () => this.AnalyzeProjectCommand;
			Func<ICommand> uploadToCloudCommand = () => this.UploadToCloudCommand;

			// Create
			if (isPowerScadaInstalled)
			{
				// With PowerSCADA present, the Add menu optionally begins with the quick start
				// wizard and has no link-project-tree entry.
				var linkToProject = new List<Tuple<ICommand, ICommandUI>>();
				if (isRapidDeploymentPackInstalled)
				{
					linkToProject.Add(Tuple.Create(simpleCommand("PowerSCADA.QuickStartWizard"), ControlsModule.UIProvider.GetUI("PowerSCADA_QuickStartWizard")));
				}

				linkToProject.Add(Tuple.Create(simpleCommand("Project.AddNewProject"), ControlsModule.UIProvider.GetUI("Project_AddNewBlankProject")));
				linkToProject.Add(Tuple.Create(simpleCommand("Project.AddProjectLink"), ControlsModule.UIProvider.GetUI("Project_AddProjectLink")));
				CommandManager.AddPopupCommand(ControlsModule.UIProvider.GetUI("Add"), linkToProject);
			}
			else
			{
				CommandManager.AddPopupCommand(ControlsModule.UIProvider.GetUI("Add"), new List<Tuple<ICommand, ICommandUI>>()
				{
					Tuple.Create(simpleCommand("Project.AddNewProject"), ControlsModule.UIProvider.GetUI("Project_AddNewProject")),
					Tuple.Create(simpleCommand("Project.AddProjectLink"), ControlsModule.UIProvider.GetUI("Project_AddProjectLink")),
					Tuple.Create(this.LinkProjectTreeCommand(), ControlsModule.UIProvider.GetUI("Project_LinkProjectTree")),
				});
			}

			// Remove
			CommandManager.AddPopupCommand(ControlsModule.UIProvider.GetUI("Remove"), new List<Tuple<ICommand, ICommandUI>>()
			{
				Tuple.Create(this.RemoveProjectCommand, ControlsModule.UIProvider.GetUI("Project_RemoveProject")),
				Tuple.Create(this.RemoveProjectLinkCommand(), ControlsModule.UIProvider.GetUI("Project_RemoveProjectLink")),
				Tuple.Create(this.UnlinkProjectTreeCommand(), ControlsModule.UIProvider.GetUI("Project_UnlinkProjectTree")),
			});

			// Project commands
			CommandManager.AddSimpleCommand(simpleProjectCommand("Project.CopyProject"), ControlsModule.UIProvider.GetUI("Project_CopyProject"));
			CommandManager.AddSplitCommand(
				simpleProjectCommand("Project.BackupProject"),
				ControlsModule.UIProvider.GetUI("Project_BackupProject"),
				new List<Tuple<ICommand, ICommandUI>>()
				{
					Tuple.Create(restoreProjectCommand(), ControlsModule.UIProvider.GetUI("Project_RestoreProject")),
				});

			CommandManager.BeginCommandGroup();
			CommandManager.AddSplitCommand(
				simpleCommand("Project.ComputerSetupWizard"),
				ControlsModule.UIProvider.GetUI("Project_ComputerSetupWizard"),
				new List<Tuple<ICommand, ICommandUI>>()
				{
					Tuple.Create(simpleCommand("Project.ComputerSetupEditor"), ControlsModule.UIProvider.GetUI("Project_ComputerSetupEditor")),
					Tuple.Create(simpleCommand("Config.Configurator"), ControlsModule.UIProvider.GetUI("Configurator")),
				});

			// Both pack variants use the open-page check first.
			CommandManager.AddSplitCommand(
				simpleProjectCommandWithPageCheck("Project.Pack"),
				ControlsModule.UIProvider.GetUI("Project_Pack"),
				new List<Tuple<ICommand, ICommandUI>>()
				{
					Tuple.Create(simpleProjectCommandWithPageCheck("Project.PackWithIncludes"), ControlsModule.UIProvider.GetUI("Project_PackWithIncludes")),
				});

			CommandManager.AddSimpleCommand(simpleProjectCommand("Project.ShowProjectProperties"), ControlsModule.UIProvider.GetUI("Project_ShowProjectProperties"));

			CommandManager.BeginCommandGroup();
			if (isPowerScadaInstalled)
			{
				if (isPowerScadaMigrationUtilityInstalled)
				{
					CommandManager.AddPopupCommand(
						ControlsModule.UIProvider.GetUI("Project_MigrationTool"),
						new List<Tuple<ICommand, ICommandUI>>()
						{
							Tuple.Create(migrationToolCommand(), ControlsModule.UIProvider.GetUI("Project_TorlerenMigrationTool")),
							Tuple.Create(simpleCommand("PowerSCADA.MigrationTool"), ControlsModule.UIProvider.GetUI("Project_PowerSCADAMigrationTool")),
						});
				}
				else
				{
					CommandManager.AddSimpleCommand(migrationToolCommand(), ControlsModule.UIProvider.GetUI("Project_MigrationTool"));
				}

				if (isConfigurationUtilityInstalled || isLiveViewInstalled)
				{
					var menuItems = new List<Tuple<ICommand, ICommandUI>>();
					if (isConfigurationUtilityInstalled)
					{
						menuItems.Add(Tuple.Create(simpleCommand("PowerSCADA.ConfifgurationUtility"), ControlsModule.UIProvider.GetUI("PowerSCADA_ConfigurationUtility")));
					}

					if (isLiveViewInstalled)
					{
						menuItems.Add(Tuple.Create(simpleCommand("PowerSCADA.TemplateEditor"), ControlsModule.UIProvider.GetUI("PowerSCADA_LiveViewTemplateEditor")));
					}

					CommandManager.BeginCommandGroup();
					CommandManager.AddPopupCommand(ControlsModule.UIProvider.GetUI("PowerSCADA_Applications"), menuItems);
				}
			}
			else
			{
				CommandManager.AddSimpleCommand(migrationToolCommand(), ControlsModule.UIProvider.GetUI("Project_MigrationTool"));
			}

			CommandManager.BeginCommandGroup();
			CommandManager.AddSimpleCommand(openProjectFolderCommand(), ControlsModule.UIProvider.GetUI("Project_OpenCurrentProjectFolder"));

			CommandManager.BeginCommandGroup();
			CommandManager.AddSimpleCommand(analyzeProjectCommand(), ControlsModule.UIProvider.GetUI("Project_Analyze"));

			// The upload entry is registered only when the "FeatureDevStudio" key in the "General"
			// section is true. If the key is missing, it defaults to false.
			var shouldDevStudioCommandBeVisible = this.torlerenIniFileService.IniFile.GetBoolean("General", "FeatureDevStudio", defaultValue: false);
			if (shouldDevStudioCommandBeVisible)
			{
				CommandManager.BeginCommandGroup();
				CommandManager.AddSimpleCommand(uploadToCloudCommand(), ControlsModule.UIProvider.GetUI("UploadToCloud"));
			}
		}

		/// <summary>
		/// Lets the user pick a folder and runs the link operation on it. Cancelling the picker
		/// still reports success, so no error is shown.
		/// </summary>
		private ICommand LinkProjectTreeCommand()
		{
			return new RelayCommand(
				() =>
				{
					this.dialogService.ShowIfBusyDialog(async () =>
					{
						var dialogParameters = new FileDialogParametersEx();
						dialogParameters.MultipleSelection = false;
						dialogParameters.InitialDirectory = this.torlerenIniFileService.UserDirectory;
						dialogParameters.DefaultDirectory = dialogParameters.InitialDirectory;
						dialogParameters.IsFolderPicker = true;

						if (this.dialogService.DisplayFileOpenDialog(dialogParameters))
						{
							var system = await this.asbClientManager.GetSystem();
							// Entity change events raised while the link runs are not handled. A
							// single refresh after resubscribing replaces them, and that refresh
							// selects the first added project rather than the last.
							system.EntityChangedEvent -= this.OnEntityChangedEvent;

							var result = await OperationContextHelper.RunTask(this.serviceProvider, "Project.LinkProjectTree", new List<object>() { dialogParameters.FolderName });

							system.EntityChangedEvent += this.OnEntityChangedEvent;

							DispatcherHelper.CheckBeginInvokeOnUI(async () => await this.UpdateProjectTree(selectFirst: true));

							if (!result.Success)
							{
								// On failure, Result is treated as an IError, and its message is
								// wrapped in the link error text.
								return new DialogTaskResult(DialogTaskResultCode.Error, string.Format(Resources.LinkProjectTree_Error, ((IError)result.Result).Message));
							}

							return new DialogTaskResult(DialogTaskResultCode.Success);
						}

						return new DialogTaskResult(DialogTaskResultCode.Success);
					},
					string.Format(Resources.LinkProjectTree_BusyMessage, this.selectedProject.ProjectName),
					string.Empty,
					Resources.LinkProjectTree_Title);
				});
		}

		/// <summary>
		/// Before unlinking, editors are closed for every project included by the active project,
		/// linked ones included. If the user cancels saving, success is returned without unlinking,
		/// so the cancel is not reported as an error.
		/// </summary>
		private ICommand UnlinkProjectTreeCommand()
		{
			return new RelayCommand(
				() =>
				{
					var dialogParameters = new ConfirmationDialogParameters()
					{
						Title = Resources.UnlinkProjectTree_Title,
						ConfirmText = Resources.UnlinkProjectTree_Confirmation,
						Commands =
						{
							new ConfirmationDialogCommand(
								"YesButton",
								Services.Resources.OkButton_Label,
								isDefault: false,
								Resources.UnlinkProjectTree_BusyMessage,
								string.Empty,
								async () =>
							{
								var system = await this.asbClientManager.GetSystem();
								var includedProjects = system.GetIncludedProjects(this.activeProjectName, includeLinkedProjects: true);
								if (!this.CloseGraphicEditors(includedProjects.ToArray()))
								{
									return new DialogTaskResult(DialogTaskResultCode.Success);
								}

								var result = await OperationContextHelper.RunTask(this.serviceProvider, "Project.UnlinkProjectTree", new List<object>() { this.selectedProject.ProjectEntity });
								if (!result.Success)
								{
									return new DialogTaskResult(DialogTaskResultCode.Error, (string)result.Result);
								}

								return new DialogTaskResult(DialogTaskResultCode.Success);
							}),
							new ConfirmationDialogCancelCommand(isDefault: true),
						},
					};

					this.dialogService.DisplayConfirmationDialog(dialogParameters);
				},
				() => this.SelectedProject != null
					&& !this.SelectedProject.IsBuiltInProject);
		}

		/// <summary>
		/// Same flow as unlinking, but only the selected project's editors are checked before the
		/// link is removed.
		/// </summary>
		private ICommand RemoveProjectLinkCommand()
		{
			return new RelayCommand(
				() =>
				{
					var dialogParameters = new ConfirmationDialogParameters()
					{
						Title = Resources.RemoveProjectLink_Title,
						ConfirmText = Resources.RemoveProjectLink_Confirmation,
						Commands =
						{
							new ConfirmationDialogCommand("YesButton", Services.Resources.OkButton_Label, isDefault: false, Resources.RemoveProjectLink_BusyMessage, string.Empty, async () =>
							{
								if (!this.CloseGraphicEditors(new[] { this.selectedProject.ProjectName }))
								{
									return new DialogTaskResult(DialogTaskResultCode.Success);
								}

								var result = await OperationContextHelper.RunTask(this.serviceProvider, "Project.RemoveProjectLink", new List<object>() { this.selectedProject.ProjectEntity });

								if (!result.Success)
								{
									return new DialogTaskResult(DialogTaskResultCode.Error, (string)result.Result);
								}

								return new DialogTaskResult(DialogTaskResultCode.Success);
							}),
							new ConfirmationDialogCancelCommand(isDefault: true),
						},
					};

					this.dialogService.DisplayConfirmationDialog(dialogParameters);
				},
				() => this.SelectedProject != null
					&& !this.SelectedProject.IsBuiltInProject);
		}

		/// <summary>
		/// A null project returns false without calling the manager. ActiveProject is not set here;
		/// it changes only when OnActiveProjectChanged receives the aggregator event.
		/// </summary>
		private async Task<bool> SetActiveProject(IEntity project)
		{
			if (project == null)
			{
				return false;
			}

			var projectManager = await this.asbClientManager.GetProjectManager();
			var result = await projectManager.SetActiveProjectAsync(project.GetProjectName());

			return result.Item1.Success;
		}

		/// <summary>
		/// The entity is not checked for null; the only caller passes the ProjectEntity of a
		/// non-null selection.
		/// </summary>
		private async Task<bool> SetSelectedProject(IEntity project)
		{
			var projectManager = await this.asbClientManager.GetProjectManager();
			var result = await projectManager.SetSelectedProjectAsync(project.GetProjectName());

			return result.Item1.Success;
		}

		/// <summary>
		/// Project repository changes trigger a full diff, while "include" changes only refresh
		/// Model. Both are queued to the UI thread, so the bound observable collections are changed
		/// only there.
		/// </summary>
		private void OnEntityChangedEvent(object sender, EntityChangedEventArgs entityChangedEventArgs)
		{
			if (!this.initialized)
			{
				return;
			}

			if (entityChangedEventArgs.RepositoryRef == "ProjectRepository")
			{
				DispatcherHelper.CheckBeginInvokeOnUI(() => this.UpdateProjectTree().Ignore());
			}
			else if (entityChangedEventArgs.RepositoryRef == "include")
			{
				DispatcherHelper.CheckBeginInvokeOnUI(() => this.UpdateProjectTreeIncludes().Ignore());
			}
		}

		/// <summary>
		/// The ActiveProject setter is marshalled to the UI thread, because it raises property
		/// notifications and refreshes command state.
		/// </summary>
		private void OnActiveProjectChanged(ActiveProjectChangedEvent args)
		{
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				this.ActiveProject = args.Project;
			});
		}

		private void OnMelnovoConnectSignInChanged(MelnovoConnectSignInEvent args)
		{
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				this.UserSignedIn = args.UserSignedIn;
			});
		}

		/// <summary>
		/// Any status event clears the in-progress flag, whatever the event carries, which
		/// re-enables the upload command.
		/// </summary>
		private void OnCloudUploadStatusChanged(CloudUploadStatusChangedEvent args)
		{
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				this.IsUploadInProgress = false;
			});
		}

		/// <summary>
		/// Projects are matched by ProjId, the string of their Path attribute, compared with
		/// ordinal ==. Trees whose path is no longer present are removed after RemovedFromTree is
		/// called. New paths are appended in tree order. Afterward at most one selection branch
		/// runs.
		/// </summary>
		private async Task UpdateProjectTree(bool selectFirst = false)
		{
			var system = await this.asbClientManager.GetSystem();
			system.GetProjectTrees(out var projectTrees);

			this.Model = projectTrees;

			// Projects which no longer exist in the project trees
			IEnumerable<string> oldProjects = this.projects.Select(oldProjectTreeViewModel => this.ProjId(oldProjectTreeViewModel.Model.ProjectEntity)).Where(oldProject => !projectTrees.Any(projectTree => this.ProjId(projectTree.ProjectEntity) == oldProject)).ToList();

			// Projects which exist in newProjectTrees but not in projects
			var addedProjects = projectTrees.Select(newProjectTree => this.ProjId(newProjectTree.ProjectEntity)).Where(newProject => this.projects.FirstOrDefault(oldProjectTreeViewModel => this.ProjId(oldProjectTreeViewModel.Model.ProjectEntity) == newProject) == null).ToList();

			foreach (var project in this.projects.ToList())
			{
				if (oldProjects.Contains(this.ProjId(project.Model.ProjectEntity)))
				{
					project.RemovedFromTree();
					this.projects.Remove(project);
				}
			}

			// Computed after removals and before additions. It is true when something is added and
			// every remaining project is built-in, which includes an empty list. For example, with
			// only built-in projects left and one project added, the built-ins are hidden and the
			// new project is selected and activated.
			var doesAPreInitializedProjectExist = addedProjects.Any() && this.projects.All(x => x.IsBuiltInProject);
			addedProjects.ForEach(addedProject => this.projects.Add(new ProjectTreeViewModel(projectTrees.First(p => this.ProjId(p.ProjectEntity) == addedProject), null, this)));

			this.ProjectsChanged?.Invoke(this, EventArgs.Empty);

			this.UpdateFilteredProjects();
			this.OnPropertyChanged(nameof(this.IsSearchEnabled));

			// Project services came online, so switch to a new project.
			if (this.initialized && doesAPreInitializedProjectExist)
			{
				this.AreBuiltInProjectsVisible = false;

				// selectFirst chooses the first added path, otherwise the last. If several were
				// added, the others are not selected.
				this.SelectedProject = this.projects.FirstOrDefault(p => this.ProjId(p.Model.ProjectEntity) ==
					(selectFirst ? addedProjects.First() : addedProjects.Last()));

				if (this.SelectedProject != null)
				{
					await this.SetActiveProject(this.SelectedProject.ProjectEntity);
				}
			}
			else if (this.initialized && addedProjects.Any())
			{
				var newProject = this.projects.FirstOrDefault(p =>
					this.ProjId(p.Model.ProjectEntity) == (selectFirst ? addedProjects.First() : addedProjects.Last()));
				this.SelectedProject = newProject;
				// An existing active project is kept, and SetActiveProject is called again with
				// it. Only when no project is active does the new selection become active.
				await this.SetActiveProject(this.activeProject ?? this.SelectedProject.ProjectEntity);
			}
			else if (this.initialized
				&& (this.ActiveProject == null || oldProjects.Any()))
			{
				var project = this.projects.OrderBy(p => p.IsVisible).LastOrDefault();
				this.SelectedProject = project;
				if (this.SelectedProject != null
					&& (this.ActiveProject == null
					|| oldProjects.Contains(this.ProjId(this.ActiveProject), StringComparer.OrdinalIgnoreCase)))
				{
					await this.SetActiveProject(this.SelectedProject.ProjectEntity);
				}
			}
		}

		/// <summary>
		/// Refreshes only Model and raises ProjectsChanged. The view model collections, selection
		/// and active project are left as they are.
		/// </summary>
		private async Task UpdateProjectTreeIncludes()
		{
			var system = await this.asbClientManager.GetSystem();
			system.GetProjectTrees(out var projectTrees);

			this.Model = projectTrees;
			this.ProjectsChanged?.Invoke(this, EventArgs.Empty);
		}

		private void UpdateFilteredProjects()
		{
			// Filtered entries whose view model is gone from projects are dropped, and
			// RemovedFromTree is called on each.
			foreach (var p in this.projectsFiltered.ToList())
			{
				if (!this.projects.Contains(p))
				{
					this.projectsFiltered.Remove(p);
					p.RemovedFromTree();
				}
			}

			// Newly visible projects are appended at the end, so filtered order can differ from
			// the master order. For example, projects [A,B,C] with filtered [A,C] becomes [A,C,B]
			// once B turns visible.
			this.retainSelectedProject = true;
			foreach (var p in this.projects)
			{
				if (!this.projectsFiltered.Contains(p) && p.IsVisible)
				{
					this.projectsFiltered.Add(p);
				}

				if (this.projectsFiltered.Contains(p) && !p.IsVisible)
				{
					this.projectsFiltered.Remove(p);
				}
			}

			this.retainSelectedProject = false;
			this.FilterChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// A project's identity is its Path attribute as a string. Two entities with the same path
		/// are treated as the same project.
		/// </summary>
		private string ProjId(IEntity entity) => entity["Path"].Value.ToString();

		/// <summary>
		/// Walks the view model and all its nested include projects recursively. Every node whose
		/// path matches the new entity's path copies its attributes, and each attribute except
		/// IsCompiled is stored as its string form.
		/// </summary>
		private void UpdateProperties(ProjectTreeViewModel oldModel, IEntity newEntity)
		{
			if (this.ProjId(oldModel.ProjectEntity) == this.ProjId(newEntity))
			{
				oldModel.IsCompiled = (bool)newEntity["IsCompiled"].Value;
				oldModel.MajorRevision = newEntity["MajorRevision"].Value.ToString();
				oldModel.MinorRevision = newEntity["MinorRevision"].Value.ToString();
				oldModel.Date = newEntity["Date"].Value.ToString();
				oldModel.IsReadOnly = newEntity["IsReadOnly"].Value.ToString();
				oldModel.Description = newEntity["Description"].Value.ToString();
			}

			foreach (var includeProject in oldModel.IncludeProjects)
			{
				this.UpdateProperties(includeProject, newEntity);
			}
		}

		/// <summary>
		/// Closes all open graphic editors for specified projects.
		/// </summary>
		/// <param name="projects">Close graphic editors which belongs to these <see cref="IProjectTree"/>(s).</param>
		/// <returns>True if editors has been successfully closed; otherwise false.</returns>
		private bool CloseGraphicEditors(string[] projects)
		{
			// The dirty-editor query runs on a worker thread under a busy dialog. If the query
			// finds nothing, or dirtyEditors is still null, true is returned without prompting.
			// Cancel or Close in the save dialog returns false. AllowNewEditors is called on every
			// exit through finally.
			var graphicsEditor = (IGraphicsEditor)this.serviceProvider.GetService(typeof(IGraphicsEditor));

			string[] dirtyEditors = null;
			this.dialogService.ShowIfBusyDialog(async () =>
			{
				dirtyEditors = await Task.Run(() => graphicsEditor.GetDirtyEditors(projects));
				return new DialogTaskResult(DialogTaskResultCode.Success);
			}, Resources.DirtyEditor_BusyMessage, string.Empty, string.Empty);

			try
			{
				if (dirtyEditors?.Any() == true)
				{
					var saveGraphicsDialog = new SaveGraphicsChangesDialog(graphicsEditor, this.asbClientManager.GalaxyRepositoryFactory, dirtyEditors, projects);
					var saveGraphicsResult = this.dialogService.DisplayModalDialog(saveGraphicsDialog);
					if (saveGraphicsResult == "CancelButton"
						|| saveGraphicsResult == "CloseButton")
					{
						return false;
					}
				}

				return true;
			}
			finally
			{
				graphicsEditor.AllowNewEditors();
			}
		}
	}
}
