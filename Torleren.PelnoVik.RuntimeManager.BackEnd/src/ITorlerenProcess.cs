/*
 * Declares one managed process: lifecycle control, kernel and database actions, session callbacks,
 * and properties for identity, components and status. ProcessStatus subscribes to
 * InstanceMessageReceived to drive its state, and it reads ProcessID and SystemShutdownFlag.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
    using Torleren.PelnoVik.PlatformMessages;
    using Torleren.Platform.Transport;
    using System;

    public interface ITorlerenProcess
    {
        event ReceivedMessageHandler InstanceMessageReceived;
        event EventHandler InfoChanged;

        void DumpKernel();
        bool Contains(TorlerenComponent[] components);
        bool Contains(TorlerenComponentEnum componentType);
        void OnConnected(SessionProxy session, ProcessInfoChangedMessage propertiesMessage);
        void OnException(SessionProxy session, RuntimeManagerMessage exceptionMessage);
        void ReloadRDB();
        void NotifyNewDeploymentAvailable(DeployRestartMode restartMode, string deployPath);
        StartResult Restart();
        StartResult Start();
        void Stop();
        void ShowKernel();

        TorlerenComponent[] Components { get; }
        string ComponentString { get; }
        TorlerenProcessInfo CurrentInfo { get; }
        string CPUs { get; }
        bool AttachedProcess { get; }
        ProcessStatus ProcessStatus { get; }
        int ProcessID { get; }
        int SavedProcessID { get; }
        bool ProcessRunning { get; }
        bool RestartFlag { get; set; }
        bool ShouldAutoRestart { get; }
        TorlerenProcessType ProcessType { get; }
        /// <summary>
        /// While set, ProcessStatus does not mark a move to NotRunning from a state other than
        /// Aborted as an abnormal exit.
        /// </summary>
        bool SystemShutdownFlag { get; set; }
        DateTime StartTime { get; }
        string ProjectName { get; }
    }
}
