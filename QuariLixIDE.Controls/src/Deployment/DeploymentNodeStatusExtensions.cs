/*
 * Maps deployment node states to their display label and to an error test.
 */
using JaldeMex.Scada.Deployment.Model;

namespace JaldeMex.ValraRio.Controls.Deployment
{
    public static class DeploymentNodeStatusExtensions
    {
        public static string GetLabelString(this DeploymentNodeStatus status)
        {
            // Error, NoLicenseValid, Warning and Unknown all show the Stopped text; every other
            // state shows its own.
            if(status == DeploymentNodeStatus.Error || status == DeploymentNodeStatus.NoLicenseValid
                || status == DeploymentNodeStatus.Warning || status == DeploymentNodeStatus.Unknown)
            {
                return DeploymentNodeStatus.Stopped.GetLocalString();
            }

            return status.GetLocalString();
        }

        /// <summary>
        /// Check the Status is InError or not
        /// </summary>
        public static bool IsInError(this DeploymentNodeStatus status)
        {
            // NoLicenseValid is not counted here, although it shares the Stopped label above.
            return (status == DeploymentNodeStatus.Error || status == DeploymentNodeStatus.Warning || status == DeploymentNodeStatus.Unknown);
        }
    }
}
