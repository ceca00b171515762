/*
 * Describes the configuration that the runtime manager reads: paths, access flags, deployment
 * settings, the running project, start and restart options, command-line arguments and the list of
 * processes to supervise. Five change events repeat events of IBackEndProxy with the same delegate
 * types. The deployment folder, project and version, the profile name and the runtime manager
 * arguments can be set; everything else is read-only.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The runtime configuration as the runtime manager UI and back end read it.
    /// </summary>
    public interface ITorlerenConfiguration
    {
        event ProjectNameChangedEventHandler RunningProjectNameChanged;
        event ProjectVersionChangedEventHandler RunningProjectVersionChanged;
        event ProfileNameChangedEventHandler ProfileNameChanged;
        event DeploymentEnabledChangedEventHandler DeploymentEnabledChanged;
        event DeploymentFolderChangedEventHandler DeploymentFolderChanged;

        string INIPath { get; }
        bool AccessShutdown { get; }
        bool AccessKernel { get; }
        bool AccessCancel { get; }
        bool AccessReload { get; }
        bool AccessDumpKernel { get; }
        string BinPath { get; }
        string Bin64Path { get; }
        string ProjectPath { get; }
        string DeployFolder { get; set; }
        string DeployProject { get; set; }
        string DeployVersion { get; set; }
        Version CompilerVersion { get; }
        bool DeploymentEnabled { get; }
        bool ExitAfterShutdown { get; }
        bool Compiled { get; }
        string RunningProjectName { get; }
        string RunningProjectVersion { get; }
        bool StartAllProcesses { get; }
        bool StartOpcDaProcess { get; }
        TimeSpan AutoRestartTrigger { get; }
        bool Hidden { get; }
        int NotRespondingRetries { get; }
        string[] TorlerenCommandLineArgs { get; }
        string[] RuntimeManagerCommandLineArgs { get; set; }
        List<TorlerenProcessDetails> ProcessDetails { get; }
        bool AllowWinShutdown { get; }
        bool IsRunProjectSetupExecuted { get; }
        bool Initialised { get; }
        bool RunAsService { get; }
        string ProfileName { get; set; }
        /// <summary>
        /// Error holds a StartResult, so a configuration problem is expressed with the same values
        /// a start request returns.
        /// </summary>
        StartResult Error { get; }
        bool CanStartRuntime { get; }

        bool HasConfigurationChanged();
        bool HasProjectChanged(string projectPath = "");
        void ResetConfiguration(bool updateRunPath);
        bool IsDuplicateServer();
    }
}
