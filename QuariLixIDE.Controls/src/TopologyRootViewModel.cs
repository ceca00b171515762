/*
 * Hosts three topology view models and switches the bound view between the machine and cluster
 * views. The constructor needs a client manager and starts on the machine view. InitializeAsync
 * must finish before the child views have data. It reads the active project name, gets a browse
 * client and reads hierarchies from "ConfigProvider". It then loads the generic view model with
 * the matching hierarchy and hands that model to the cluster and machine view models. The two
 * commands toggle the current view and broadcast a selection notification with no entity.
 */
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using JaldeMex.ValraRio.Asb.Web.CommonV1;
using JaldeMex.ValraRio.Asb.Web.BrowseV1;
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls
{
    public class TopologyRootViewModel : ViewModelBase
    {
        private readonly RelayCommand onSelectTopologyMachineView;
        private readonly RelayCommand onSelectTopologyClusterView;

        /// <summary>
        /// Never becomes CurrentViewModel; it is the shared data source that InitializeAsync passes
        /// to the cluster and machine view models.
        /// </summary>
        private readonly TopologyGenericViewModel topologyGenericViewModel =
            new TopologyGenericViewModel();

        private readonly TopologyClusterViewModel topologyClusterViewModel =
            new TopologyClusterViewModel();

        private readonly TopologyMachineViewModel topologyMachineViewModel =
            new TopologyMachineViewModel();
        private readonly IAsbClientManager asbClientManager;
        /// <summary>
        /// Set only by GetSelectedProjectAsync and null when no project is active; ProjectName
        /// raises no change notification, so bindings read it as it was when they last queried.
        /// </summary>
        private string activeProjectName;
        private Hierarchy topologyGenericHierarchy;
        private ViewModelBase currentViewModel;

        public TopologyRootViewModel(IAsbClientManager asbClientManager)
        {
            ThrowHelper.ThrowIfArgumentNull(asbClientManager, "asbClientManager");

            this.asbClientManager = asbClientManager;

            this.onSelectTopologyMachineView = new RelayCommand(this.SelectTopologyMachineView);
            this.onSelectTopologyClusterView = new RelayCommand(this.SelectTopologyClusterView);

            // Assigned through the property so the view is notified of the first value, because
            // the backing field starts as null.
            this.CurrentViewModel = this.topologyMachineViewModel;
        }

        #region Implmenetation of Microsoft MVVM interaction

        #region Data binding

        public string ProjectName
        {
            get
            {
                return this.activeProjectName;
            }
        }

        public RelayCommand OnSelectTopologyMachineView
        {
            get
            {
                return this.onSelectTopologyMachineView;
            }
        }

        public RelayCommand OnSelectTopologyClusterView
        {
            get
            {
                return onSelectTopologyClusterView;
            }
        }

        /// <summary>
        /// Raises change notification, so the bound view is told when this property is
        /// reassigned.
        /// </summary>
        public ViewModelBase CurrentViewModel
        {
            get
            {
                return this.currentViewModel;
            }

            private set
            {
                // Assigning the instance that is already current raises no notification.
                if (this.currentViewModel != value)
                {
                    this.currentViewModel = value;
                    this.RaisePropertyChanged("CurrentViewModel");
                }
            }
        }

        public TopologyGenericViewModel GenericViewModel
        {
            get
            {
                return this.topologyGenericViewModel;
            }
        }

        public TopologyClusterViewModel ClusterViewModel
        {
            get
            {
                return this.topologyClusterViewModel;
            }
        }

        public TopologyMachineViewModel MachineViewModel
        {
            get
            {
                return this.topologyMachineViewModel;
            }
        }

        #endregion

        public async Task InitializeAsync()
        {
            // Runs first because the project name it stores is passed to the generic view model
            // below.
            await this.GetSelectedProjectAsync();

            IBrowseClient browseClient = await asbClientManager.GetConfigBrowseClient();

            // Query for the topology hierarchies
            var result =
                await browseClient.ReadHierarchiesAsync("ConfigProvider");
            // Name match ignores case; if no hierarchy has that name, FirstOrDefault yields null
            // and null is what the generic view model receives.
            this.topologyGenericHierarchy =
                result.Results.FirstOrDefault(x =>
                    x.Name.Equals("TopologyOnePassProjectBased", System.StringComparison.OrdinalIgnoreCase));

            await this.topologyGenericViewModel.InitializeAsync(browseClient, this.topologyGenericHierarchy, this.activeProjectName);

            // Both run only after the generic view model has loaded, since each is built from it.
            this.topologyClusterViewModel.Initialize(this.topologyGenericViewModel);
            this.topologyMachineViewModel.Initialize(this.topologyGenericViewModel);
        }

        #endregion Implmenetation of Microsoft MVVM interaction

        #region Private methods

        internal void SelectTopologyMachineView()
        {
            // Needed because SelectTopologyView toggles instead of taking a target; without the
            // guard, choosing the machine view while it is already shown would switch to the
            // cluster view.
            if (this.CurrentViewModel != this.topologyMachineViewModel)
            {
                this.SelectTopologyView();
            }
        }

        internal void SelectTopologyClusterView()
        {
            if (this.CurrentViewModel != this.topologyClusterViewModel)
            {
                this.SelectTopologyView();
            }
        }

        private void SelectTopologyView()
        {
            // Toggle rule: from the cluster view go to the machine view, and from any other view
            // go to the cluster view.
            if (this.CurrentViewModel == this.topologyClusterViewModel)
            {
                this.CurrentViewModel = this.topologyMachineViewModel;
            }
            else
            {
                this.CurrentViewModel = this.topologyClusterViewModel;
            }

            // Tell the main UI that the selected entity has changed.
            Messenger.Default.Send(new NotificationMessage<BaseEntity>(null, "EntitySelectedNotification"));
        }

        private async Task<string> GetSelectedProjectAsync()
        {
            var projectManager = await this.asbClientManager.GetProjectManager();
            var projectSystem = await projectManager.GetActiveProjectAsync();
            // The null-conditional leaves the name null when GetActiveProjectAsync returns no
            // project.
            this.activeProjectName = projectSystem?.GetProjectName();

            return this.activeProjectName;
        }

        #endregion Private methods
    }
}
