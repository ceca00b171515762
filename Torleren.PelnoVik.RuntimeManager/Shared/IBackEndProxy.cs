/*
 * Defines what the UI can observe and ask of the runtime manager back end. Events push changes of
 * the process list, of single processes, the manager state, exit readiness, deployments and
 * configuration values, and the read-only properties give the current values. Methods send
 * commands. Per-process commands take a process component string that names the target. Start-type
 * operations come as Begin/End pairs that take an AsyncCallback and an IAsyncResult, and both
 * halves return a StartResult, so an outcome can come back both when a request is issued and when
 * it completes.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
    using System;

    /// <summary>
    /// The UI's connection to the runtime manager back end.
    /// </summary>
    public interface IBackEndProxy
    {
        /// <summary>
        /// ProcessStateChanged and ProcessInfoChanged share one delegate type and each hands over a
        /// single TorlerenProcessInfo, while ProcessListChanged hands over the whole list.
        /// </summary>
        event ProcessListChangedEventHandler ProcessListChanged;
        event ProcessInfoEventHandler ProcessStateChanged;
        event ProcessInfoEventHandler ProcessInfoChanged;
        event StateChangedEventHandler ManagerStateChanged;
        event ReadyToExitChangedEventHandler ReadyToExitChanged;
        event ProcessInfoAsyncRequestCompletedHandler AsyncRequestCompleted;
        event NewDeploymentAvailableEventHandler NewDeploymentAvailable;
        event NewDeploymentLoadedEventHandler NewDeploymentLoaded;
        event AllowExitChangedEventHandler AllowExitChanged;
        event ProjectNameChangedEventHandler RunningProjectNameChanged;
        event ProjectVersionChangedEventHandler RunningProjectVersionChanged;
        event ProfileNameChangedEventHandler ProfileNameChanged;
        event DeploymentEnabledChangedEventHandler DeploymentEnabledChanged;
        event DeploymentFolderChangedEventHandler DeploymentFolderChanged;
        event ConfiguredSecurityModeChangedEventHandler ConfiguredSecurityModeChanged;
        event CanStartRuntimeChangedEventHandler CanStartRuntimeChanged;

        ITorlerenConfiguration TorlerenConfiguration { get; }
        bool AllowExit { get; }
        bool ReadyToExit { get; }
        bool SystemShutdownFlag { get; }
        /// <summary>
        /// CancellingAll is the only property here with a setter.
        /// </summary>
        bool CancellingAll { get; set; }
        InstanceStateEnum ManagerState { get; }
        string RunningProjectName { get; }
        string RunningProjectVersion { get; }
        string ProfileName { get; }
        bool DeploymentEnabled { get; }
        string DeploymentFolder { get; }
        int ConfiguredSecurityMode { get; }
        bool CanStartRuntime { get; }

        /// <summary>
        /// Initialise reports its outcome as a StartResult, the same enum the start requests
        /// return.
        /// </summary>
        StartResult Initialise();
        void Cleanup();
        void Stop(string processComponentString);
        StartResult BeginStart(string processComponentString, AsyncCallback callback);
        StartResult EndStart(IAsyncResult asyncResult);
        void ShowKernel(string processComponentString);
        StartResult BeginRestart(string processComponentString, AsyncCallback callback);
        StartResult EndRestart(IAsyncResult asyncResult);
        void ReloadRDB(string processComponentString);
        void DumpKernel(string processComponentString);
        StartResult StartShutdown(ShutdownModes nShutdownMode);
        StartResult BeginStartCRM(bool forceRunOnStartup, bool buttonAllClicked, bool startupNextInstance, AsyncCallback callback);
        StartResult EndStartCRM(IAsyncResult asyncResult);
        StartResult BeginStartDisplayClient(bool applicationIsStartingUp, AsyncCallback callback);
        StartResult RestartDisplayClient(bool applicationIsStartingUp, AsyncCallback callback);
        StartResult EndStartDisplayClient(IAsyncResult asyncResult);
    }
}
