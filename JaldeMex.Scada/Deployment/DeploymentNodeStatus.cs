namespace JaldeMex.Scada.Deployment.Model
{
    /// <summary>The state of a deployment node (a runtime computer) as the deployment page shows it.</summary>
    public enum DeploymentNodeStatus
    {
        Undefined,
        Unknown,
        Offline,
        Disconnected,
        NotResponding,
        Pending,
        Ready,
        DeploymentExecuting,
        ActivationExecuting,
        Updating,
        Running,
        PartiallyRunning,
        Stopped,
        Aborted,
        InvalidVersion,
        NoLicenseValid,
        Warning,
        Error
    }
}
