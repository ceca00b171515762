namespace JaldeMex.ValraRio.Controls
{
    using System.Collections.Generic;
    using GalaSoft.MvvmLight;
    /// <summary>
    /// Represents the view model for topology machine view
    /// </summary>
    public class TopologyMachineViewModel : ViewModelBase, IHelpTopicId
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TopologyMachineViewModel"/> class.
        /// </summary>
        public TopologyMachineViewModel()
        {
            // Help topic for the machine view; the cluster view uses its own id.
            HelpTopicId = "23000";
        }

        /// <inheritdoc />
        public string HelpTopicId { get; private set; }

        /// <summary>
        /// Gets the machines in Machine view
        /// </summary>
        public List<MachineClusterViewModel> Machines { get; private set; }

        /// <summary>
        /// Initializes the view models to display on the tab 
        /// </summary>
        /// <param name="model">The underlying project view mode</param>
        public void Initialize(TopologyGenericViewModel model)
        {
            // Shares the list instance with the generic model, so Machines stays null until this
            // is called.
            this.Machines = model.Machines;
        }
    }
}
