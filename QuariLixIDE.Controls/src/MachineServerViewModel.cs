/*
 * Pairs a middle-level computer summary, built from the computer node and its network address
 * nodes, with a Servers list that starts empty and is filled by callers through the list itself.
 */
using System.Collections.Generic;
using JaldeMex.ValraRio.Asb.Web.CommonV1;

namespace JaldeMex.ValraRio.Controls
{
  public class MachineServerViewModel
  {
    #region Constructor

    public MachineServerViewModel(Node computerNode, IEnumerable<Node> networkAddressNodes)
    {
      var computer = new ComputerEntity(computerNode, networkAddressNodes);
      
      this.Machine = new ComputerSummaryViewModel(computer, TopologyViewConstants.SummaryView.ItemLevel.MiddleLevel, networkAddressNodes);
      this.Servers = new List<ServerSummaryViewModel>();
    }

    #endregion // Constructor

    public ComputerSummaryViewModel Machine { get; private set; }

    public List<ServerSummaryViewModel> Servers { get; private set; }
  }
}
