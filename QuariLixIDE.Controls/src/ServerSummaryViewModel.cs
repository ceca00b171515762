namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Represents an instance of a Server in summary view
    /// </summary>
    public class ServerSummaryViewModel : BaseSummaryViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServerSummaryViewModel"/> class.
        /// </summary>
        /// <param name="entity">The entity of the server</param>
        public ServerSummaryViewModel(ServerEntity entity)
            : base(entity, TopologyViewConstants.SummaryView.ItemLevel.BottomLevel)
        {
        }
    }
}
