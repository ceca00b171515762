/*
 * Pairs a middle-level cluster summary with a list of server summaries that callers fill; the list
 * starts empty.
 */
using System.Collections.Generic;

namespace JaldeMex.ValraRio.Controls
{
    public class ClusterServerViewModel
    {
        /// <summary>
        /// Initializes a new instance of <see cref="ClusterServerViewModel"/> class.
        /// </summary>
        public ClusterServerViewModel(ClusterEntity cluster)
        {
            // Middle level here, while ClusterMachineViewModel uses top level.
            Cluster = new ClusterSummaryViewModel(cluster, TopologyViewConstants.SummaryView.ItemLevel.MiddleLevel);
            Servers = new List<ServerSummaryViewModel>();
        }

        public ClusterSummaryViewModel Cluster { get; private set; }
        public List<ServerSummaryViewModel> Servers { get; private set; }
    }
}
