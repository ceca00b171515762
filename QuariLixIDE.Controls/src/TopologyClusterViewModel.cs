namespace JaldeMex.ValraRio.Controls
{
    using System.Collections.Generic;
    using GalaSoft.MvvmLight;
    /// <summary>
    /// Represents the view model for the topology Cluster view
    /// </summary>
    public class TopologyClusterViewModel : ViewModelBase, IHelpTopicId
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TopologyClusterViewModel"/> class.
        /// </summary>
        public TopologyClusterViewModel()
        {
            // Help topic for the cluster view; the machine view uses its own id.
            HelpTopicId = "23005";
        }

        /// <inheritdoc />
        public string HelpTopicId { get; private set; }

        /// <summary>
        /// Gets the list of cluster machine view models
        /// </summary>
        public List<ClusterMachineViewModel> Clusters { get; private set; }

        /// <summary>
        /// Initializes the view models to display on the tab
        /// </summary>
        /// <param name="model">The underlying project view mode</param>
        public void Initialize(TopologyGenericViewModel model)
        {
            // Shares the list instance with the generic model, so its later Clear and refill show
            // up here without another Initialize call.
            this.Clusters = model.Clusters;
        }
    }
}
