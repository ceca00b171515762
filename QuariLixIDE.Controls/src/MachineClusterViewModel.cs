/*
 * Builds the cluster view for one machine. The constructor wraps the computer node in a top-level
 * summary, and InitializeAsync must then be awaited to fill Clusters. It reads the servers under
 * each network address and gathers them into one set. It then assigns them to the cluster nodes by
 * cluster name, and places servers that have no cluster according to how many cluster nodes there
 * are. Each cluster becomes a ClusterServerViewModel whose server summaries are ordered by server
 * type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JaldeMex.ValraRio.Asb.Web.BrowseV1;
using JaldeMex.ValraRio.Asb.Web.CommonV1;

namespace JaldeMex.ValraRio.Controls
{
  public class MachineClusterViewModel
  {
    #region Private fields

    private readonly IList<Node> networkAddressNodes;
    private readonly IList<Node> clusterNodes;

    #endregion

    #region Constructor

    public MachineClusterViewModel(Node computerNode, IList<Node> networkAddressNodes, IList<Node> clusterNodes)
    {
      var computer = new ComputerEntity(computerNode, networkAddressNodes);

      this.networkAddressNodes = networkAddressNodes;
      this.clusterNodes = clusterNodes;

      this.Machine = new ComputerSummaryViewModel(computer, TopologyViewConstants.SummaryView.ItemLevel.TopLevel, networkAddressNodes);
      this.Clusters = new List<ClusterServerViewModel>();
    }

    #endregion // Constructor

    #region Public Properties
    public ComputerSummaryViewModel Machine { get; private set; }

    public List<ClusterServerViewModel> Clusters { get; private set; }

    #endregion Public Properties

    public async Task InitializeAsync(IBrowseClient browseClient)
    {
      // Gathers the servers from all addresses; duplicates are dropped according to ServerEntity's
      // own equality.
      HashSet<ServerEntity> distinctServers = new HashSet<ServerEntity>();

      foreach (var networkAddressNode in this.networkAddressNodes)
      {
        Node node = await browseClient.ReadNodeAsync("ConfigProvider", networkAddressNode.Id);
        foreach (var serverNode in node.Children)
        {
          ServerEntity server = await serverNode.CreateServerEntity(browseClient);
          // A null NetworkAddress is set to an empty string before the server is added to the set.
          server.NetworkAddress = server.NetworkAddress ?? string.Empty;
          distinctServers.Add(server);
        }
      }
      // With exactly two cluster nodes, unclustered servers are split by type: IO, alarm, trend
      // and report servers join every cluster not named Cluster_Independent_Servers, and OPC
      // servers join the one that is. With any other count, all unclustered servers go only to a
      // cluster with that name.
      bool machineHasIndependentServer = this.clusterNodes.Count == 2;

      foreach (var cluster in this.clusterNodes)
      {
        string clusterNameCopy = string.Copy(cluster.Name ?? string.Empty);
        IEnumerable<ServerEntity> servers;
        if(machineHasIndependentServer)
        {
          if (clusterNameCopy != Resources.Cluster_Independent_Servers)
          {
            servers = distinctServers.Where(x => x.Cluster == clusterNameCopy || ((x is IOServerEntity || x is AlarmServerEntity || x is TrendServerEntity || x is ReportServerEntity) && string.IsNullOrWhiteSpace(x.Cluster))).OrderBy(ServerEntityExtensions.OrderOnType);
          }
          else
          {
            servers = distinctServers.Where(x => x.Cluster == clusterNameCopy || ((x is OpcServerEntity) && string.IsNullOrWhiteSpace(x.Cluster))).OrderBy(ServerEntityExtensions.OrderOnType);
          }
        }
        else
        {
          servers = distinctServers.Where(x => x.Cluster == clusterNameCopy || (clusterNameCopy == Resources.Cluster_Independent_Servers && string.IsNullOrWhiteSpace(x.Cluster))).OrderBy(ServerEntityExtensions.OrderOnType);
        }

        ClusterEntity clusterEntity = new ClusterEntity(cluster);
        ClusterServerViewModel clusterModel = new ClusterServerViewModel(clusterEntity);

        this.Clusters.Add(clusterModel);
        foreach (ServerEntity server in servers)
        {
          clusterModel.Servers.Add(new ServerSummaryViewModel(server));
        }
      }
    }
  }
}
