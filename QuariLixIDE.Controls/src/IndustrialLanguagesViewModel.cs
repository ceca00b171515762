/*
 * Backs the languages view with one command, which opens language configuration for the main
 * project. The constructor resolves the ASB client manager, event aggregator and document service,
 * checks each with ThrowHelper.ThrowInvalidOperation, and builds an available-projects view model
 * for ContentUri. When run, the command awaits the project list, gets the main project's galaxy
 * repository and calls ConfigureLanguages on it. It does nothing when no repository comes back. No
 * commands are registered, and initialization completes at once with true.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.DocumentService;
using JaldeMex.ValraRio.Services.EventAggregator;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.Common.Util;
using JaldeMex.Graphics.Common;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls
{
    internal class IndustrialLanguagesViewModel : NavigatableViewModelBase
    {
        private readonly IAsbClientManager asbClientManager;
        private readonly IAvailableProjectsViewModel availableProjects;
        
        public IndustrialLanguagesViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            asbClientManager = serviceProvider.GetService(typeof(IAsbClientManager)) as IAsbClientManager;
            ThrowHelper.ThrowInvalidOperation(asbClientManager == null, "ServiceProvider has no IAsbClientManager");

            var eventAggregatorService = (IEventAggregatorService) serviceProvider.GetService(typeof(IEventAggregatorService));
            ThrowHelper.ThrowInvalidOperation(eventAggregatorService == null, "ServiceProvider has no IEventAggregatorService");

            var documentService = (IDocumentService)serviceProvider.GetService(typeof(IDocumentService));
            ThrowHelper.ThrowInvalidOperation(documentService == null, "ServiceProvider has no IDocumentService");

            var projContentProvider = new AvailableProjectsViewModelFactory(asbClientManager, eventAggregatorService, documentService);
            // The projects view model is created once here and shared by every run of the command.
            availableProjects = projContentProvider.Create(ContentUri);
        }

        public ICommand OpenLanguagesConfigurationDialogCommand
        {
            get
            {
                // Each read of the property returns a new RelayCommand. The project list is
                // fetched when the command runs, not when it is created.
                return new RelayCommand(async () =>
                {
                    var activeProject = (await availableProjects.GetProjectsAsync()).MainProject;
                    IGalaxyRepository repository = asbClientManager.GalaxyRepositoryFactory.GetRepository(activeProject);
                    if (repository == null)
                    {
                        return;
                    }

                    repository.ConfigureLanguages();
                });
            }
        }

        protected override void OnRegisterCommands()
        {
        }

        protected override Task<bool> OnInitializeAsync()
        {
            return Task.FromResult(true);
        }
    }
}
