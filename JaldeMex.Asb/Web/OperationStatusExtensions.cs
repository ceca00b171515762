using JaldeMex.Asb.Deployment.Core.Model;
using Newtonsoft.Json.Linq;

namespace JaldeMex.Asb.Web.OperateV1
{
    /// <summary>Reads a deployment operation's status: its Result is the remote deployment status (device and state).</summary>
    public static class OperationStatusExtensions
    {
        public static bool IsDeploymentCompleted(this OperationStatus status) => status.Completed;

        public static bool IsDeploymentSuccessful(this OperationStatus status) => status.Completed && status.Success;

        public static string GetDeploymentErrorMessage(this OperationStatus status) => status.Success ? null : status.Message;

        public static string GetDeviceId(this OperationStatus status) => GetRemoteDeploymentStatus(status)?.DeviceId;

        /// <summary>The Result as a remote deployment status (it arrives as JSON); null when it holds none.</summary>
        public static RemoteDeploymentStatus GetRemoteDeploymentStatus(this OperationStatus status)
        {
            switch (status.Result)
            {
                case RemoteDeploymentStatus remote:
                    return remote;
                case JObject json:
                    return json.ToObject<RemoteDeploymentStatus>();
                case string text when text.TrimStart().StartsWith("{"):
                    return JObject.Parse(text).ToObject<RemoteDeploymentStatus>();
                default:
                    return null;
            }
        }
    }
}
