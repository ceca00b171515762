/*
 * Exposes the styles commands: opening the styles editor for the main project and showing a dialog
 * to copy styles between projects. The constructor pulls four services from the service provider
 * and throws an invalid operation when any is missing. It then builds the available-projects view
 * model for the content URI. Both commands ask that view model for the main project each time they
 * run. Only the copy command is registered with the command manager, and initialization does no
 * work and reports success.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Input;
    using ArchestrA.Visualization.Client.Application.View;
    using ArchestrA.Visualization.Client.Common;
    using ArchestrA.Visualization.Controls;
    using JaldeMex.Graphics.Common;
    using JaldeMex.ValraRio.Controls;
    using JaldeMex.ValraRio.Services;
    using JaldeMex.ValraRio.Services.DocumentService;
    using JaldeMex.ValraRio.Services.EventAggregator;
    using JaldeMex.Common.DialogService;
    using JaldeMex.Common.ThrowHelper;
    using ThrowHelper = JaldeMex.Common.ThrowHelper.ThrowHelper;
    using JaldeMex.Common.Util;
    using JaldeMex.SCADASystem;

    /// <summary>
    /// ViewModel for the styles commands.
    /// </summary>
    internal class StylesViewModel : NavigatableViewModelBase
    {
        private readonly IServiceProvider serviceProvider;
        private readonly IAsbClientManager asbClientManager;
        private readonly IDialogService dialogService;
        private readonly IAvailableProjectsViewModel availableProjects;

        public StylesViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            this.serviceProvider = serviceProvider;
            // This service is fetched with as, the others with casts; a service of the wrong type
            // makes a cast throw before the ThrowHelper check for those three.
            this.asbClientManager = this.serviceProvider.GetService(typeof(IAsbClientManager)) as IAsbClientManager;
            ThrowHelper.ThrowInvalidOperation(this.asbClientManager == null, "ServiceProvider has no IAsbClientManager");
            var documentService = (IDocumentService)this.serviceProvider.GetService(typeof(IDocumentService));
            ThrowHelper.ThrowInvalidOperation(documentService == null, "ServiceProvider has no IDocumentService");
            var eventAggregator = (IEventAggregatorService)this.serviceProvider.GetService(typeof(IEventAggregatorService));
            ThrowHelper.ThrowInvalidOperation(eventAggregator == null, "ServiceProvider has no IEventAggregatorService");
            this.dialogService = (IDialogService)this.serviceProvider.GetService(typeof(IDialogService));
            ThrowHelper.ThrowInvalidOperation(this.dialogService == null, "ServiceProvider has no IDialogService");

            var availableProjectsViewModelFactory = new AvailableProjectsViewModelFactory(this.asbClientManager, eventAggregator, documentService);
            // Created once per instance, so both commands draw the main project from the same
            // source.
            this.availableProjects = availableProjectsViewModelFactory.Create(this.ContentUri);
        }

        /// <summary>
        /// Every read of this property builds a new RelayCommand around an async lambda, so
        /// separate bindings get separate instances.
        /// </summary>
        public ICommand OpenStylesConfigurationDialogCommand
        {
            get
            {
                return new RelayCommand(
                    async () =>
                      {
                          // open the styles editor for the selected project.
                          var projectName = (await this.availableProjects.GetProjectsAsync()).MainProject;
                          // When the factory returns no repository for the project, the command
                          // does nothing.
                          IGalaxyRepository repository = this.asbClientManager.GalaxyRepositoryFactory.GetRepository(projectName);
                          if (repository != null)
                          {
                              // Passes the native handle of the application's main window and a
                              // title formatted from the resource with the project name in the
                              // current culture.
                              repository.DisplayStylesEditor(new System.Windows.Interop.WindowInteropHelper(App.ThreadMainWindow).Handle, string.Format(CultureInfo.CurrentCulture, Resources.StylesConfiguration_EditorTitle, projectName));
                          }
                      });
            }
        }

        public ICommand CopyStylesCommand
        {
            get
            {
                return new RelayCommand(
                    async () =>
                      {
                          // The system is awaited first because its project list feeds the dialog.
                          var system = await this.asbClientManager.GetSystem();
#pragma warning disable ACL1002 // We want to show the modal dialog to the user once the command has been completed, and not return early.
                          // The offered projects are all system project names minus the built-in
                          // ones, sorted by name; the main project is awaited inside the argument
                          // list before the dialog is built.
                          this.dialogService.DisplayModalDialog(new CopyStylesDialog(
                                                                        system.GetProjects().Select(e => e.GetProjectName()).Except(Constants.BuiltInProjects).OrderBy(x => x),
                                                                        (await this.availableProjects.GetProjectsAsync()).MainProject,
                                                                        this.asbClientManager.GalaxyRepositoryFactory,
                                                                        this.dialogService,
                                                                        this.HelpProvider));
#pragma warning restore ACL1002 // Do not use async/await when showing a dialog
                      });
            }
        }

        protected override void OnRegisterCommands()
        {
            // Only the copy command is registered, with its UI looked up under the "CopyStyles"
            // key; the open-editor command is reachable only through its property.
            CommandManager.AddSimpleCommand(this.CopyStylesCommand, ControlsModule.UIProvider.GetUI("CopyStyles"));
        }

        /// <summary>
        /// There is nothing to load, so an already completed task with true is returned.
        /// </summary>
        protected override System.Threading.Tasks.Task<bool> OnInitializeAsync()
        {
            return System.Threading.Tasks.Task.FromResult(true);
        }
    }
}
