/*
 * Declares the handler signatures for runtime manager events. Most of them pass the new value,
 * such as a name, a flag, a process or the manager state, straight to the handler.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
    using System.Collections.Generic;
    using Torleren.PelnoVik.PlatformMessages;

    public delegate void ProjectNameChangedEventHandler(string projectName);

    public delegate void ProjectVersionChangedEventHandler(string projectVersion);

    public delegate void ProfileNameChangedEventHandler(string profileName);

    public delegate void DeploymentEnabledChangedEventHandler(bool deploymentEnabled);

    public delegate void DeploymentFolderChangedEventHandler(string deploymentFolder);

    public delegate void ConfiguredSecurityModeChangedEventHandler(int securityMode);

    public delegate void CanStartRuntimeChangedEventHandler(bool canStartRuntime);

    public delegate void KernelMessageReceivedHandler(RuntimeManagerTimestampedMessage message);

    public delegate void ProcessListChangedEventHandler(List<TorlerenProcessInfo> torlerenProcesses);

    public delegate void ProcessInfoEventHandler(TorlerenProcessInfo torlerenProcess);

    public delegate void StateChangedEventHandler(InstanceStateEnum state);

    /// <summary>
    /// ReadyToExit and AllowExit handlers get no argument; the current values are on the
    /// IBackEndProxy properties of the same names.
    /// </summary>
    public delegate void ReadyToExitChangedEventHandler();

    public delegate void AllowExitChangedEventHandler();

    /// <summary>
    /// Hands over both the process and the response message, as
    /// RuntimeManagerAsyncRequestCompletedMessage carries them.
    /// </summary>
    public delegate void ProcessInfoAsyncRequestCompletedHandler(TorlerenProcessInfo processInfo, RuntimeManagerMessage responseMessage);

    public delegate void NewDeploymentAvailableEventHandler(DeployRestartMode restartMode, string projectPath);

    public delegate void NewDeploymentLoadedEventHandler();
}
