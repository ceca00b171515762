using System.Collections.Generic;
using JaldeMex.Scada.Deployment.Model;

namespace JaldeMex.ValraRio.Controls.Deployment
{
    /// <summary>
    /// Combined runtime view of one device, built by GetTorlerenRuntimeStatus; ActiveProjectVersion
    /// holds the display text "name(version)".
    /// </summary>
    public class DeploymentTorlerenRuntimeStatus
    {
        public DeploymentNodeStatus Status { get; set; }
        public string ActiveProjectVersion { get; set; }
        public IEnumerable<string> SupportedPackageTypes { get; set; }
        public string ActiveProjectToolTipText { get; set; }
    }
}
