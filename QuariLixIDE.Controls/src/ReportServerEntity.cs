namespace JaldeMex.ValraRio.Controls
{
    using JaldeMex.ValraRio.Asb.Web.CommonV1;
    using JaldeMex.ConfigBrowseProvider.Entities;
    using System.Windows;
    using System.Windows.Markup;
    using System.Windows.Media;
    /// <summary>
    /// Represents an ReportServer within the topology hierarchy
    /// </summary>
    public class ReportServerEntity : ServerEntity
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ReportServerEntity"/> class.
        /// </summary>
        /// <param name="node">The source of the entity.</param>
        public ReportServerEntity(Node node)
            : base(node, true)
        {
        }
        /// <summary>
        /// Gets the Icon to display for the server.
        /// </summary>
        public override Visual Icon => IconProvider.Instance.GetIconVector("aaIconDisplayScript");
    }
}
