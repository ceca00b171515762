/*
 * Wraps an alarm server node for display and editing. The constructor hands the node to the
 * ServerEntity base and copies two settings from the node's alarm server configuration entity into
 * DbPort and ExtendedMemory, which carry Browsable and PropertyMetadata attributes; Icon supplies
 * a bell icon.
 */
using System.ComponentModel;
using System.Windows.Media;
using JaldeMex.ValraRio.Asb.Web.CommonV1;
using ScConfigEntity = JaldeMex.ConfigBrowseProvider.Entities.AlarmServerEntity;
using JaldeMex.ValraRio.Services;

namespace JaldeMex.ValraRio.Controls
{
    public class AlarmServerEntity : ServerEntity
    {
        private string dbPort;

        private string extendedMemory;

        public AlarmServerEntity(Node node)
            : base(node, true)
        {
            // The values are copied once at construction, so a later change to the node's entity
            // is not seen by this object.
            var entity = node.GetEntity<ScConfigEntity>();
            DbPort = entity.DbPort;
            ExtendedMemory = entity.ExtendedMemory;
        }

        [Browsable(true)]
        [PropertyMetadata("Communication", 700)]
        public string DbPort
        {
            get
            {
                return dbPort;
            }

            set
            {
                SetProperty(ref dbPort, value, "DbPort");
            }
        }

        [Browsable(true)]
        [PropertyMetadata("Other", 900)]
        public string ExtendedMemory
        {
            get
            {
                return extendedMemory;
            }

            set
            {
                SetProperty(ref extendedMemory, value, "ExtendedMemory");
            }
        }

        public override Visual Icon
        {
            get { return IconProvider.Instance.GetIconVector("aaIconBell"); }
        }
    }
}
