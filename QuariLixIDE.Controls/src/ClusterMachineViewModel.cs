/*
 * Builds the per-machine view of one cluster. The constructor wraps the cluster node in a
 * top-level summary and starts with empty lists. InitializeAsync reads the cluster's children
 * through the browse client and turns each into a server entity. For every computer it then
 * gathers the network addresses that name it as their computer. Servers whose comma-separated
 * NetworkAddress lists one of those addresses are attached to that computer's machine view model,
 * ordered by server type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JaldeMex.ValraRio.Asb.Web.BrowseV1;
using Node = JaldeMex.ValraRio.Asb.Web.CommonV1.Node;
using JaldeMex.ConfigBrowseProvider.Utilities;
using ScCfgStrExt = JaldeMex.ConfigBrowseProvider.Utilities.StringExtensions;

namespace JaldeMex.ValraRio.Controls
{
    public class ClusterMachineViewModel
    {
        private readonly Node clusterNode;

        private readonly IList<Node> computerNodes;

        private readonly IEnumerable<Node> networkAddressNodes;
        
        public ClusterMachineViewModel(Node clusterNode, IList<Node> computerNodes, IEnumerable<Node> networkAddressNodes)
        {
            this.clusterNode = clusterNode;
            this.computerNodes = computerNodes;
            this.networkAddressNodes = networkAddressNodes;
            var clusterEntity = new ClusterEntity(this.clusterNode);
            Cluster = new ClusterSummaryViewModel(clusterEntity, TopologyViewConstants.SummaryView.ItemLevel.TopLevel);
            Machines = new List<MachineServerViewModel>();
            Servers = new List<ServerEntity>();
            NetworkAddresses = new List<NetworkAddressEntity>();
        }

        /// <summary>
        /// Gets the details of the Cluster node.
        /// </summary>
        public ClusterSummaryViewModel Cluster { get; private set; }

        /// <summary>
        /// Gets the collection of servers under this cluster.
        /// </summary>
        public IList<ServerEntity> Servers { get; private set; }

        /// <summary>
        /// Gets the collection of Network addresses.
        /// </summary>
        public IList<NetworkAddressEntity> NetworkAddresses { get; private set; }

        /// <summary>
        /// Gets the collection of Computers.
        /// </summary>
        public List<MachineServerViewModel> Machines { get; private set; }

        public async Task InitializeAsync(IBrowseClient browseClient)
        {
            // The cluster node is read again by id from "ConfigProvider" and its children become
            // the servers. With no children the method returns before any machine or network
            // address is added, leaving all three lists empty.
            var expandedClusterNode = await
                browseClient.ReadNodeAsync("ConfigProvider", clusterNode.Id);
            if (!expandedClusterNode.Children.Any())
            {
                return;
            }

            foreach (var child in expandedClusterNode.Children)
            {
                var server = await child.CreateServerEntity(browseClient);
                // Null becomes empty so the later split always gets a string.
                server.NetworkAddress = server.NetworkAddress ?? string.Empty;
                this.Servers.Add(server);
            }

            // Servers must be complete before this loop, since each address is matched against the
            // whole Servers list. Calling the method again appends to the lists rather than
            // replacing them.
            foreach (var computerNode in this.computerNodes)
            {
                var networkAddressNodesForComputer = new List<Node>();
                foreach (Node networkAddressNode in this.networkAddressNodes)
                {
                    NetworkAddressEntity networkAddress = new NetworkAddressEntity(networkAddressNode);
                    if (string.Compare(networkAddress.Computer, computerNode.Name, System.StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        networkAddressNodesForComputer.Add(networkAddressNode);
                    }
                }

                // A computer with no address naming it gets no machine view model and adds nothing
                // to NetworkAddresses.
                if (!networkAddressNodesForComputer.Any())
                {
                    continue;
                }

                // A set, so a server reached through two addresses of the same computer is listed
                // on it once.
                var serversOnMachine = new HashSet<ServerEntity>();
                foreach (var networkAddressNode in networkAddressNodesForComputer)
                {
                    NetworkAddressEntity networkAddress = new NetworkAddressEntity(networkAddressNode);
                    this.NetworkAddresses.Add(networkAddress);

                    foreach (var server in this.Servers)
                    {
                        var hashNetworkNames = ScCfgStrExt.GetTrimmedStringHashSetByToken(server.NetworkAddress, ",");
                        // Example: a server with NetworkAddress "NA1,NA2" joins the machine owning
                        // NA1 or NA2, while a server whose token set is empty joins only where an
                        // address has no name.
                        if (hashNetworkNames.Contains(networkAddress.Name) ||
                            (!hashNetworkNames.Any() && string.IsNullOrEmpty(networkAddress.Name)))
                        {
                            serversOnMachine.Add(server);
                        }
                    }
                }

                var machine = new MachineServerViewModel(computerNode, networkAddressNodesForComputer);
                this.Machines.Add(machine);

                var serversOrdered = serversOnMachine.OrderBy(ServerEntityExtensions.OrderOnType);
                foreach (var server in serversOrdered)
                {
                    machine.Servers.Add(new ServerSummaryViewModel(server));
                }
            }
        }
    }
}
