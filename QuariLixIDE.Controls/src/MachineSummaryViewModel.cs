namespace JaldeMex.ValraRio.Controls
{
    using System.ComponentModel;
    using JaldeMex.ValraRio.Asb.Web.CommonV1;
    /// <summary>
    /// Represents an instance of a network address in summary view
    /// </summary>
    public class MachineSummaryViewModel : BaseSummaryViewModel
    {
        private readonly NetworkAddressEntity networkAddressEntity;
        /// <summary>
        /// Initializes a new instance of the <see cref="MachineSummaryViewModel"/> class.
        /// </summary>
        /// <param name="entity">The entity of the network address</param>
        /// <param name="level">The level in the hierarchy</param>
        public MachineSummaryViewModel(NetworkAddressEntity entity, TopologyViewConstants.SummaryView.ItemLevel level)
            : base(entity, level)
        {
            this.networkAddressEntity = entity;
        }

        /// <summary>
        /// Gets the description to display for the tooltip
        /// </summary>
        public override string Description
        {
            get
            {
                // Unlike the base Description, this applies at every level, including bottom, and
                // never touches TooltipDisplayValue.
                string address = this.networkAddressEntity.Address;
                if (!string.IsNullOrEmpty(this.Entity.Comment))
                {
                    // With a comment, the address and comment are combined through the resource
                    // format string; otherwise only the address is shown.
                    return string.Format(Resources.AddressDescription_Format, address, this.Entity.Comment);
                }

                return address;
            }
        }
    }
}
