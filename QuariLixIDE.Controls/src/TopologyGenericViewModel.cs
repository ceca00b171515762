/*
 * Builds the cluster and machine lists for the topology views from the browse service.
 * InitializeAsync reads the hierarchy root, finds the active project by name, and splits the
 * project's children into computer nodes and cluster nodes. It then reads each computer to collect
 * its network address nodes. It builds one cluster view model per cluster node, and one machine
 * view model per computer that owns at least one address. Every read and every child
 * initialization is awaited one after another, so the lists fill in order.
 */
namespace JaldeMex.ValraRio.Controls
{
    using JaldeMex.ValraRio.Asb.Web.BrowseV1;
    using JaldeMex.ValraRio.Asb.Web.CommonV1;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using ConfigBrowseProvider.Entities;

    /// <summary>
    /// View model for topology
    /// </summary>
    public class TopologyGenericViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TopologyGenericViewModel"/> class.
        /// </summary>
        public TopologyGenericViewModel()
        {
            this.Clusters = new List<ClusterMachineViewModel>();
            this.Machines = new List<MachineClusterViewModel>();
        }

        /// <summary>
        /// Gets the cluster objects for the view model
        /// </summary>
        public List<ClusterMachineViewModel> Clusters { get; private set; }

        /// <summary>
        /// Gets the Machines for the view
        /// </summary>
        public List<MachineClusterViewModel> Machines { get; private set; }

        /// <summary>
        /// Initializes the underlying Torleren Project data for this topology
        /// </summary>
        /// <param name="browseClient">the asb browse client</param>
        /// <param name="hierarchy">The project hierarchy</param>
        /// <param name="activeProjectName">The project name</param>
        public async Task InitializeAsync(IBrowseClient browseClient, Hierarchy hierarchy, string activeProjectName)
        {
            // Both lists are cleared first, so a second call replaces the earlier content. A null
            // hierarchy or project name, a missing project or a project without children returns
            // before anything is added, which leaves both lists empty.
            this.Clusters.Clear();
            this.Machines.Clear();

            if (hierarchy != null && activeProjectName != null)
            {
                var projectRootNode = await browseClient.ReadNodeAsync("ConfigProvider", hierarchy.RootNode.Id);

                if (projectRootNode.Children != null)
                {
                    // The project name is matched ignoring case, so "plant1" finds a child named
                    // "Plant1"; only the first match is used.
                    var activeProject = projectRootNode.Children.FirstOrDefault(x => x.Name.Equals(activeProjectName, StringComparison.OrdinalIgnoreCase));
                    if (activeProject == null)
                    {
                        return;
                    }

                    var activeProjectNode = await browseClient.ReadNodeAsync("ConfigProvider", activeProject.Id);
                    if (activeProjectNode.Children == null)
                    {
                        return;
                    }

                    var computerChildren = activeProjectNode.Children.Where(child => child.EntityType.Equals(ConfigBrowseProvider.Entities.ComputerEntity.EntityTypeName));
                    var clusterChildren = activeProjectNode.Children.Where(child => child.EntityType.Equals(ConfigBrowseProvider.Entities.ClusterEntity.EntityTypeName));    // independent server cluster and other clusters that is named

                    // The filtered sequences are turned into lists once, so the Where filters are
                    // not run again by each of the loops below.
                    var computerNodesList = computerChildren as IList<Node> ?? computerChildren.ToList();
                    var clusterNodesList = clusterChildren as IList<Node> ?? clusterChildren.ToList();

                    // Addresses are keyed by name ignoring case, and a later one replaces an
                    // earlier one. If computer A yields "NA1" and computer B then yields "na1",
                    // only B's node is kept.
                    Dictionary<string, Node> networkAddressNodesDictionary = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);

                    foreach (var computer in computerNodesList)
                    {
                        var computerNodeDetails = await browseClient.ReadNodeAsync("ConfigProvider", computer.Id);
                        // A computer whose read returns no children adds no addresses, but it is
                        // still offered to the machine loop below.
                        if (computerNodeDetails.Children == null)
                        {
                            continue;
                        }

                        foreach (Node address in computerNodeDetails.Children)
                        {
                            networkAddressNodesDictionary[address.Name] = address;
                        }
                    }

                    foreach (var cluster in clusterNodesList)
                    {
                        // An unnamed cluster node is renamed in place on the node object itself,
                        // so the same list passed later to each machine view model carries the new
                        // name.
                        if (string.IsNullOrEmpty(cluster.Name))
                        {
                            cluster.Name = Resources.Cluster_Independent_Servers;
                        }

                        // Every cluster view model gets the full computer list and every collected
                        // address. It is added only after its InitializeAsync completes.
                        ClusterMachineViewModel clusterVM = new ClusterMachineViewModel(cluster, computerNodesList, networkAddressNodesDictionary.Values.ToList());
                        await clusterVM.InitializeAsync(browseClient);
                        this.Clusters.Add(clusterVM);
                    }

                    foreach (var computer in computerNodesList)
                    {
                        List<Node> networkAddressNodes = new List<Node>();
                        // Addresses are matched to a computer by the address entity's Computer
                        // value, ignoring case, and not by the computer node they were read under.
                        // Each computer re-scans all addresses, so 3 computers and 10 addresses
                        // build 30 address entities.
                        foreach (var address in networkAddressNodesDictionary.Values)
                        {
                            NetworkAddressEntity networkAddress = new NetworkAddressEntity(address);
                            if (string.Compare(networkAddress.Computer, computer.Name, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                networkAddressNodes.Add(address);
                            }
                        }

                        // A computer with no matching addresses is left out of Machines.
                        if (networkAddressNodes.Any())
                        {
                            MachineClusterViewModel viewModel = new MachineClusterViewModel(computer, networkAddressNodes, clusterNodesList);
                            await viewModel.InitializeAsync(browseClient);
                            this.Machines.Add(viewModel);
                        }
                    }
                }
            }
        }
    }
}
