namespace JaldeMex.ValraRio.Controls
{
    using System.Collections.Generic;
    using System.Windows;
    using JaldeMex.ValraRio.Asb.Web.CommonV1;
    /// <summary>
    /// Represents an instance of a Computer object in summary view
    /// </summary>
    public class ComputerSummaryViewModel : BaseSummaryViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ComputerSummaryViewModel"/> class.
        /// </summary>
        /// <param name="computerEntity">The computer model object</param>
        /// <param name="level">The level in the hierarchy</param>
        /// <param name="networkAddressNodes">The network address nodes</param>
        public ComputerSummaryViewModel(
            ComputerEntity computerEntity,
            TopologyViewConstants.SummaryView.ItemLevel level,
            IEnumerable<Node> networkAddressNodes)
            : base(computerEntity, level)
        {
            // One summary item is built per address node, at the same level as the computer.
            this.NetworkAddresses = new List<MachineSummaryViewModel>();

            foreach (Node node in networkAddressNodes)
            {
                NetworkAddressEntity networkAddress = new NetworkAddressEntity(node);
                // Each address view model registers with the messenger in its base constructor, so
                // it joins selection highlighting too.
                MachineSummaryViewModel networkAddressObj = new MachineSummaryViewModel(networkAddress, level);
                this.NetworkAddresses.Add(networkAddressObj);
            }

            // DnsName is read once here and never refreshed.
            this.DnsName = computerEntity.DnsName;
        }
        /// <summary>
        /// Gets or sets the network addresses associated with this control
        /// </summary>
        public List<MachineSummaryViewModel> NetworkAddresses { get; set; }

        /// <summary>
        /// Gets the DNS name of the computer
        /// </summary>
        public string DnsName { get; }
    }
}
