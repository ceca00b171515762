/*
 * Builds a cluster entity for the tree, either from a cluster node (its name plus the comment of
 * its configuration entity) or from a bare name.
 */
using System.Windows.Media;
using Node = JaldeMex.ValraRio.Asb.Web.CommonV1.Node;
using ScConfigEntity = JaldeMex.ConfigBrowseProvider.Entities.ClusterEntity;
using JaldeMex.ValraRio.Services;

namespace JaldeMex.ValraRio.Controls
{
    public class ClusterEntity : BaseEntity
    {
        public ClusterEntity(Node node)
        {
            Name = node.Name;
            var scConfigEntity = node.GetEntity<ScConfigEntity>();
            Comment = scConfigEntity.Comment;
        }

        /// <summary>
        /// Comment stays unset here and so reads as empty.
        /// </summary>
        public ClusterEntity(string clusterName)
        {
            Name = clusterName;
        }

        public override Visual Icon
        {
            get { return IconProvider.Instance.GetIconVector("aaIconTreeView"); }
        }
    }
}
