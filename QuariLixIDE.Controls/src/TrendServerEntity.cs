namespace JaldeMex.ValraRio.Controls
{
    using System.Windows.Media;

    using JaldeMex.ValraRio.Asb.Web.CommonV1;

    /// <summary>
    /// A server entity representing a trend server.
    /// </summary>
    public class TrendServerEntity : ServerEntity
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TrendServerEntity"/> class.
        /// </summary>
        /// <param name="node">The node describing the server.</param>
        public TrendServerEntity(Node node)
            : base(node, true)
        {
        }

        /// <inheritdoc />
        public override Visual Icon => IconProvider.Instance.GetIconVector("aaIconTrend");
    }
}
