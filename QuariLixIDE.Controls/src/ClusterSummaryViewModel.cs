namespace JaldeMex.ValraRio.Controls
{
    using JaldeMex.ValraRio.Asb.Web.CommonV1;
    /// <summary>
    /// Represents an instance of the underlying model object in summary view
    /// </summary>
    public class ClusterSummaryViewModel : BaseSummaryViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterSummaryViewModel"/> class.
        /// </summary>
        /// <param name="entity">The underlying model object</param>
        /// <param name="level">The level in the hierarchy</param>
        public ClusterSummaryViewModel(ClusterEntity entity, TopologyViewConstants.SummaryView.ItemLevel level)
            : base(entity, level)
        {
        }
    }
}
