/*
 * Represents an IO server node as a server entity. Once InitializeAsync has been awaited, it lists
 * the IO devices read from that node's ConfigProvider children.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using JaldeMex.ValraRio.Asb.Web.BrowseV1;
using JaldeMex.ValraRio.Asb.Web.CommonV1;
using Node = JaldeMex.ValraRio.Asb.Web.CommonV1.Node;
namespace JaldeMex.ValraRio.Controls
{
  public class IOServerEntity : ServerEntity
  {
    private readonly Node node;

    private ObservableCollection<IODeviceEntity> ioDevices;

    public IOServerEntity(Node node)
      : base(node, false)
    {
      this.node = node;
      this.IODevices = new ObservableCollection<IODeviceEntity>();
    }
		public ObservableCollection<IODeviceEntity> IODevices { get => this.ioDevices; set => this.SetProperty(ref this.ioDevices, value); }

    public override System.Windows.Media.Visual Icon => IconProvider.Instance.GetIconVector("aaIconDiscrete");

    public override bool IsModeNumberVisible => false;

    /// <summary>
    /// Adds one IODeviceEntity for each child of the node read from the ConfigProvider. Existing
    /// entries are kept, so a second call adds the devices again.
    /// </summary>
    public async Task InitializeAsync(IBrowseClient browseClient)
    {      
      Node configProvider = await browseClient.ReadNodeAsync("ConfigProvider", node.Id);
			foreach (var ioDeviceNode in configProvider.Children)
			{
        this.IODevices.Add(new IODeviceEntity(ioDeviceNode));
      }
    }
  }
}
