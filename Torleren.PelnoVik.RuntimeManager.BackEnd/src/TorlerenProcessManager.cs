namespace Torleren.PelnoVik.RuntimeManager
{
    using System.Diagnostics;
    using Torleren.Platform.Transport;
    using PlatformMessages;
    using Torleren.Platform.Tasks;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using Torleren.Platform.Logging;
    using RuntimeConfiguration;

    /// <summary>
    /// Manages a list of Torleren Processes
    /// </summary>
    public class TorlerenProcessManager
    {
        #region Private Fields

        private ITaskQueue taskQueue;
        private TorlerenProcessCollection torlerenProcesses;
        private ITorlerenConfiguration configuration;
        private ShutdownModes shutdownMode;
        private bool systemShutdownFlag;
        private List<SessionProxy> unIdentifiedSessions;
        private ISessionListener sessionListener;
        private readonly List<BackEndProxySession> backEndProxySessions;
        private SessionProxy serviceDisplayClient;
        private InstanceStateEnum state;
        private readonly TaskEvent<TorlerenProcessManager> readyToExit;
        private readonly ITorlerenProcessFactory torlerenProcessFactory;
        private bool restartingServiceDisplayClient;
        private bool newDeploymentAvailable;
        private List<SessionProxy> externalDisplayClients;

        #endregion // Private Fields

        #region TorlerenProcessManagerEvents
        /// <summary>
        /// Event raised when the process list has changed
        /// via <see cref="ProcessListChanged"/>
        /// </summary>
        /// <remarks>
        /// e.g. user changed the list of processes to be started
        /// </remarks>
        protected event ProcessListChangedEventHandler ProcessListChanged;

        /// <summary>
        /// Occurs when the process state has changed via
        /// <see cref="ProcessStateChanged"/>.
        /// </summary>
        protected event ProcessInfoEventHandler ProcessStateChanged;

        /// <summary>
        /// Occurs when the PID changed via <see cref="ProcessInfoChanged"/>.
        /// </summary>
        protected event ProcessInfoEventHandler ProcessInfoChanged;

        /// <summary>
        /// Occurs when a Torleren Kernel message received via <see cref="KernelMessageReceived"/>.
        /// </summary>
        protected event KernelMessageReceivedHandler KernelMessageReceived;

        /// <summary>
        /// Occurs when the state of the Torleren Process Manager has changed via
        /// <see cref="StateChanged"/>.
        /// </summary>
        protected event StateChangedEventHandler StateChanged;

        /// <summary>
        /// Facility for BackendInProc to receive callbacks when it is ready to exit via
        /// <see cref="ReadyToExit"/>
        /// </summary>
        public IRegisterTaskCallback<TorlerenProcessManager> ReadyToExit
        {
            get { return readyToExit; }
        }

        /// <summary>
        /// Occurs when an asynchronous request method call on a <see cref="TorlerenProcessManager"/> completed.
        /// </summary>
        /// <remarks>
        /// This typically occurs when a processing that takes longer to complete is requested and the method returns
        /// with the task state. The called then subsequently called and register a callback to be notified when
        /// the task has completed. This event will be triggered and the callback
        /// with the latest process state is generated at the time of task completion.
        /// </remarks>
        protected event ProcessInfoAsyncRequestCompletedHandler AsyncRequestCompleted;

        /// <summary>
        /// Occurs when the system shutdown changed via <see cref="SystemShutdownChanged"/>.
        /// </summary>
        protected event SystemShutdownChangedEventHandler SystemShutdownChanged;
        #endregion // TorlerenProcessManagerEvents

        #region Constructors

        public TorlerenProcessManager(ISessionListener sessionListener, ITaskQueue taskQueue,
            ITorlerenConfiguration torlerenConfiguration, ITorlerenProcessFactory torlerenProcessFactory)
        {
            this.taskQueue = taskQueue;
            this.torlerenProcesses = new TorlerenProcessCollection();
            configuration = torlerenConfiguration;
            unIdentifiedSessions = new List<SessionProxy>();
            this.sessionListener = sessionListener;
            readyToExit = new TaskEvent<TorlerenProcessManager>();
            backEndProxySessions = new List<BackEndProxySession>();
            this.torlerenProcessFactory = torlerenProcessFactory;
            externalDisplayClients = new List<SessionProxy>();
        }

        #endregion // Constructors

        #region Public Properties

        /// <summary>
        /// Gets the configuration object <see cref="ITorlerenConfiguration"/>.
        /// </summary>
        protected ITorlerenConfiguration TorlerenConfiguration
        {
            get { return configuration; }
        }

        /// <summary>
        /// Get or set the system shutdown status.
        /// </summary>
        /// <value>
        /// The system shutdown flag.
        /// </value>
        /// <remarks>
        /// If the value changed the property <see cref="SystemShutdownFlag"/>
        /// raises the event <see cref="SystemShutdownChanged"/>.
        /// </remarks>
        protected bool SystemShutdownFlag
        {
            get { return systemShutdownFlag; }

            set
            {
                if (systemShutdownFlag != value)
                {
                    systemShutdownFlag = value;

                    // assign the system shutdown flags to each process
                    foreach (ITorlerenProcess torlerenProcess in torlerenProcesses)
                    {
                        torlerenProcess.SystemShutdownFlag = systemShutdownFlag;
                    }

                    if (SystemShutdownChanged != null)
                    {
                        SystemShutdownChanged(systemShutdownFlag);
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the state of the TorlerenProcessManager instance. 
        /// </summary>
        /// <value>
        /// The state of the TorlerenProcessManager instance.
        /// </value>
        /// <remarks>
        /// If the value changed the property <see cref="State"/>
        /// raises the event <see cref="StateChanged"/>.
        /// </remarks>
        protected InstanceStateEnum State
        {
            get { return state; }

            private set
            {
                if (state != value)
                {
                    state = value;

                    if (StateChanged != null)
                    {
                        StateChanged(state);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the process list.
        /// </summary>
        /// <value>
        /// The process list.
        /// </value>
        protected List<TorlerenProcessInfo> ProcessList
        {
            get
            {
                List<TorlerenProcessInfo> processList = new List<TorlerenProcessInfo>();

                foreach (ITorlerenProcess torlerenProcess in torlerenProcesses)
                {
                    processList.Add(torlerenProcess.CurrentInfo);
                }

                return processList;
            }
        }

        #endregion // Public Properties

        #region Public Thread Safe Methods
        /// <summary>
        /// Initialises the instance and starts accepting User sessions
        /// </summary>
        public ITask Initialise()
        {
            return new Task(taskQueue, delegate(Task t)
            {
                sessionListener.SessionAdded += sessionListener_SessionAdded;

                LoadConfiguration(true);
                StartCRM(false, false);

                t.CompleteManually = true;
                ITask startServiceTask = sessionListener.Start();
                startServiceTask.Completed.Register(taskQueue, delegate(ITask lst)
                {
                    t.Complete();
                });
                startServiceTask.Enqueue();
            });

        }

        /// <summary>
        /// Cleans up the instance
        /// </summary>
        public ITask Cleanup()
        {
            return new Task(taskQueue, delegate(Task t)
            {
                foreach (SessionProxy unIdentifiedSession in unIdentifiedSessions)
                {
                    unIdentifiedSession.Detach();
                    unIdentifiedSession.UnregisterReceivedMessageHandler(typeof(RuntimeManagerMessage));
                    unIdentifiedSession.UnregisterReceivedMessageHandler(typeof(ProcessInfoChangedMessage));
                    unIdentifiedSession.Connected -= unIdentifiedSession_Connected;
                    unIdentifiedSession.Disconnected -= unIdentifiedSession_Disconnected;
                }
                unIdentifiedSessions.Clear();

                foreach (BackEndProxySession backEndProxySession in backEndProxySessions)
                {
                    backEndProxySession.Disconnected -= backEndProxySession_Disconnected;
                    backEndProxySession.Cleanup();
                }
                backEndProxySessions.Clear();

                if (serviceDisplayClient != null)
                {
                    serviceDisplayClient.Detach();
                    serviceDisplayClient.UnregisterReceivedMessageHandler(typeof(RuntimeManagerMessage));
                    serviceDisplayClient.Disconnected -= serviceDisplayClient_Disconnected;
                    serviceDisplayClient = null;
                }

                // Disconnect from any external displayclients that connected to us
                foreach (var externalDisplayClient in externalDisplayClients)
                {
                    externalDisplayClient.Detach();
                    externalDisplayClient.UnregisterReceivedMessageHandler(typeof(RuntimeManagerMessage));
                    externalDisplayClient.Disconnected -= externalDisplayClient_Disconnected;
                }
                externalDisplayClients.Clear();

                t.CompleteManually = true;
                var stopServiceTask = sessionListener.Stop();
                stopServiceTask.Completed.Register(taskQueue, delegate(ITask lst)
                {
                    t.Complete();
                });
                stopServiceTask.Enqueue();
            });
        }

        /// <summary>
        /// Begins a new shutdown in the specified <see cref="ShutdownModes"/>.
        /// </summary>
        /// <param name="shutdownMode">new Shutdown mode.</param>
        /// <remarks>
        /// Starts a new shutdown in the new shutdown mode, occurs independently of previous shutdown mode (or in progress)
        /// please refer <see cref="StartShutdown(ShutdownModes)"/>.
        /// </remarks>
        public ITask BeginShutdown(ShutdownModes shutdownMode)
        {
            return new Task(taskQueue, delegate(Task t)
            {
                StartShutdown(shutdownMode);
            });
        }
        #endregion // Public Thread Safe Methods

        #region Protected Thread Safe Methods

        /// <summary>
        /// Stops <see cref="ITorlerenProcess"/> instance represented by the component string.
        /// </summary>
        protected void Stop(string processComponentString)
        {
            ITorlerenProcess torlerenProc = FindTorlerenProcess(processComponentString);
            if (torlerenProc != null)
            {
                torlerenProc.Stop();
            }
        }

        /// <summary>
        /// Starts <see cref="ITorlerenProcess"/> instance represented by the component string.
        /// </summary>
        protected StartResult Start(string processComponentString)
        {
            ITorlerenProcess torlerenProc = FindTorlerenProcess(processComponentString);
            if (torlerenProc == null)
            {
                Logger.Write("Failed to start a process due to process not found",
                    0,
                    TraceEventType.Error,
                    "RuntimeManager");

                return StartResult.InvalidStartRequest;
            }

            return torlerenProc.Start();
        }

        /// <summary>
        /// Shows <c>CtKernel</c> instance represented by the component string.
        /// </summary>
        protected void ShowKernel(string processComponentString)
        {
            ITorlerenProcess torlerenProc = FindTorlerenProcess(processComponentString);
            if (torlerenProc != null)
            {
                torlerenProc.ShowKernel();
            }
        }

        /// <summary>
        /// Restarts <see cref="ITorlerenProcess"/> instance represented by the component string.
        /// </summary>
        protected StartResult Restart(string processComponentString)
        {
            ITorlerenProcess torlerenProc = FindTorlerenProcess(processComponentString);
            if (torlerenProc == null)
            {
                Logger.Write("Failed to Restart a process due to process not found",
                    0,
                    TraceEventType.Error,
                    "RuntimeManager");

                return StartResult.InvalidStartRequest;
            }

            return torlerenProc.Restart();
        }

        /// <summary>
        /// Reloads Run Time Database represented by the component string.
        /// </summary>
        protected void ReloadRDB(string processComponentString)
        {
            ITorlerenProcess torlerenProc = FindTorlerenProcess(processComponentString);
            if (torlerenProc != null)
            {
                torlerenProc.ReloadRDB();
            }
        }

        /// <summary>
        /// Dumps the core of <c>CtKernel</c> represented by the component string.
        /// </summary>
        protected void DumpKernel(string processComponentString)
        {
            ITorlerenProcess torlerenProc = FindTorlerenProcess(processComponentString);
            if (torlerenProc != null)
            {
                torlerenProc.DumpKernel();
            }
        }

        /// <summary>
        /// Loads Torleren Configuration
        /// </summary>
        protected StartResult LoadConfiguration(bool updateRunPath)
        {
            if (TorlerenConfiguration.DeploymentEnabled == false && TorlerenConfiguration.Initialised && !TorlerenConfiguration.Compiled)
            {
                return StartResult.NoProject;
            }

            TorlerenConfiguration.ResetConfiguration(updateRunPath);

            StartResult initResult = TorlerenConfiguration.Error;
            if (initResult != StartResult.OK)
            {
                Logger.Write(
                    string.Format("Failed to load the configuration due to error={0}", initResult),
                    0,
                    TraceEventType.Error,
                    "RuntimeManager");

                return initResult;
            }

            // Store this at this stage so we can check if there is a new version pending,
            // if the path has not changed before and after we load the config
            // Set to false if we reload the same config at startup
            bool preLoadMonitorFlag = newDeploymentAvailable;
            newDeploymentAvailable = TorlerenConfiguration.DeploymentEnabled && !updateRunPath && TorlerenConfiguration.HasProjectChanged(string.Empty);
            if (TorlerenConfiguration.DeploymentEnabled && 
                !newDeploymentAvailable &&                  // Reload required only when no new deployment is available AND
                preLoadMonitorFlag)                         // New deployment was available before the Config was reloaded
            {
                foreach (SessionProxy s in externalDisplayClients)
                {
                    s.Send(new RuntimeManagerMessage(RuntimeManagerMessageType.DoBeginStopCRM));
                }
            }

            foreach (ITorlerenProcess torlerenProcess in torlerenProcesses)
            {
                torlerenProcess.ProcessStatus.StateChanged -= processStatus_StateChanged;
                torlerenProcess.ProcessStatus.InfoChanged -= processStatus_InfoChanged;
                torlerenProcess.InfoChanged -= torlerenProcess_InfoChanged;
                torlerenProcess.InstanceMessageReceived -= torlerenProcess_InstanceMessageReceived;
            }

            torlerenProcesses = new TorlerenProcessCollection();

            List<TorlerenProcessDetails> processDetailsList = configuration.ProcessDetails;

            int systemAffinityMask = Environment.ProcessorCount;
            bool isThereAtLeastOne64BitProcess = false;
            for (int index = 0; index < processDetailsList.Count; index++)
            {
                var processDetail = processDetailsList[index];
                isThereAtLeastOne64BitProcess |= (processDetail.Type == TorlerenProcessType.X64CtAPI);
                int systemAffinityMaskFromBits = CPUAffinityHelper.SetBits(systemAffinityMask);
                int torlerenProcessAffinityMask = CPUAffinityHelper.CPUsToProcessorAffinityMask(processDetail.CPUs);
                int applicationProcAffinityMask = torlerenProcessAffinityMask;
                if (applicationProcAffinityMask == 0)
                {
                    applicationProcAffinityMask = systemAffinityMaskFromBits;
                }

                if ((systemAffinityMaskFromBits & applicationProcAffinityMask) != applicationProcAffinityMask)
                {
                    var errorMessage = $"Invalid CPU number(s) {processDetail.CPUs} in configuration. Valid CPU range is 0-{systemAffinityMask - 1}";
                    Logger.Write(errorMessage, 0, TraceEventType.Warning, "RuntimeManager");
                    applicationProcAffinityMask &= systemAffinityMaskFromBits;
                    if (applicationProcAffinityMask == 0)
                    {
                        applicationProcAffinityMask = systemAffinityMaskFromBits;
                    }
                }
                if (applicationProcAffinityMask != torlerenProcessAffinityMask)
                {
                    processDetail.CPUs = CPUAffinityHelper.ProcessorAffinityMaskToCPUs(applicationProcAffinityMask);
                }

                ITorlerenProcess torlerenProcess = torlerenProcessFactory.CreateTorlerenProcess(configuration.TorlerenCommandLineArgs, processDetail.Components.ToArray(), processDetail.CPUs, processDetail.ProcessId, processDetail.Type, taskQueue, configuration);

                torlerenProcesses.Add(torlerenProcess);

                torlerenProcess.ProcessStatus.StateChanged += processStatus_StateChanged;
                torlerenProcess.ProcessStatus.InfoChanged += processStatus_InfoChanged;
                torlerenProcess.ProcessStatus.AsyncRequestCompleted += processStatus_AsyncRequestCompleted;
                torlerenProcess.InfoChanged += torlerenProcess_InfoChanged;
                torlerenProcess.InstanceMessageReceived += torlerenProcess_InstanceMessageReceived;

            }

            if (isThereAtLeastOne64BitProcess && (Environment.Is64BitOperatingSystem == false))
            {
                return StartResult.X64ProcessOn32BitOperatingSystem;
            }

            if (configuration.IsDuplicateServer())
            {
                return StartResult.DuplicateServer;
            }

            // Notify of changed process list
            if (ProcessListChanged != null)
            {
                ProcessListChanged(ProcessList);
            }

            return StartResult.OK;
        }

        /// <summary>
        /// Start a shutdown in the specified <see cref="ShutdownModes"/>.
        /// </summary>
        /// <param name="nShutdownMode">new Shutdown mode.</param>
        /// <remarks>
        /// If a new shutdown operation is requested while a shutdown operation is in progress (incomplete),
        /// it is ignored unless it is <see cref="ShutdownModes.SweepingEntireCSM"/>, which overrides
        /// the current shutdown mode.
        /// </remarks>
        protected void StartShutdown(ShutdownModes nShutdownMode)
        {
            // These modes are ignored
            if ((nShutdownMode == ShutdownModes.LogOff) || (nShutdownMode == ShutdownModes.ExitNoStop))
            {
                return;
            }

            // we are not shutdown yet
            if (shutdownMode == ShutdownModes.None)
            {
                // stop the UI
                if (serviceDisplayClient != null)
                {
                    if (nShutdownMode == ShutdownModes.StopCRM || nShutdownMode == ShutdownModes.BeginStopCRM)
                    {
                        restartingServiceDisplayClient = true;
                    }

                    // Tell RuntimeManagerUI to shut down.
                    serviceDisplayClient.Send(new RuntimeManagerMessage(RuntimeManagerMessageType.Stop));
                }

                shutdownMode = nShutdownMode;

                SystemShutdownFlag = true;

                // stop all the torleren processes
                torlerenProcesses.StopAll();

                DoShutdown();
            }
            // already in the middle of a shutdown - only allow override to shutdown on following conditions:
            else
            {
                if (nShutdownMode == ShutdownModes.SweepingEntireCSM)
                {
                    shutdownMode = nShutdownMode;
                }
            }
        }

        /// <summary>
        /// Starts the runtime manager.
        /// </summary>
        /// <param name="forceRunOnStartup">
        /// if set to <c>true</c> forces the runtime manager to run on startup. If <c>false</c>, 
        /// RunOnStartup configuration option will be considered to determine if RuntimeManager runs on startup.
        /// </param>
        /// <param name="buttonAllClicked">
        /// if set to <c>true</c> [button all clicked]. If set to <c>true</c>, runtime manager ONLY starts all available 
        /// SCADA components. If set to <c>false</c>, runtime manager starts components as specified by the 
        /// configuration.
        /// </param>
        /// <param name="startupNextInstance">Indicates a start of the next instance.</param>
        /// <param name="displayClientProjectPath">If specified, this path is used to check it against the currently running instance path.</param>
        protected StartResult StartCRM(bool forceRunOnStartup, bool buttonAllClicked, bool startupNextInstance = false, string displayClientProjectPath = "")
        {
            if (!string.IsNullOrEmpty(displayClientProjectPath) && TorlerenConfiguration.HasProjectChanged(displayClientProjectPath))
            {
                return StartResult.ProcessStartUpCancelled_IncorrectRestartProject;
            }

            StartResult result = StartResult.OK;

            // ignore this call if not all Torleren processes are stopped
            if (!AreAllTorlerenProcessesExited())
            {
                // check if all process have their state changed to something other than Exit yet
                // following starts call only the one(s) that exited.
                foreach (ITorlerenProcess torlerenProcess in torlerenProcesses)
                {
                    if (torlerenProcess.ProcessStatus.State == InstanceStateEnum.Stop)

                    {
                        StartResult startResult = torlerenProcess.Start();

                        if (result == StartResult.OK)
                        {
                            result = startResult;
                        }
                    }
                }

                return result;
            }

            SystemShutdownFlag = false;

            result = LoadConfiguration(true);

            if (result != StartResult.OK)
            {
                return result;
            }

            if (forceRunOnStartup || TorlerenConfiguration.StartAllProcesses || TorlerenConfiguration.StartOpcDaProcess)
            {
                if (buttonAllClicked)
                {
                    result = torlerenProcesses.StartAll();
                }
                else if (TorlerenConfiguration.StartOpcDaProcess)
                {
                    result = torlerenProcesses.StartOpcAndClient();
                }
                else
                {
                    result = torlerenProcesses.StartAll();
                }
            }

            if (restartingServiceDisplayClient)
            {
                restartingServiceDisplayClient = false;
                foreach (BackEndProxySession backEndProxySession in backEndProxySessions)
                {
                    if (string.Compare(backEndProxySession.Name, "RuntimeManagerUI", true) == 0)
                    {
                        backEndProxySession.StartDisplayClient();
                        break;
                    }
                }
            }

            if (!TorlerenConfiguration.DeploymentEnabled)
            {
                string projectPath = TorlerenConfiguration.ProjectPath;
                if (!string.IsNullOrEmpty(projectPath))
                {
                    NotifyConnectivityServer.NotifyProjectConfigurationAsync(projectPath);
                }
            }

            return result;
        }

        /// <summary>
        /// Notifies components of a new deployment
        /// </summary>
        protected void NotifyNewDeploymentAvailable(DeployRestartMode restartMode, string deployPath)
        {
            // Do not allow deployment when the deployment is disabled on this node.
            if (!TorlerenConfiguration.DeploymentEnabled)
            {
                Logger.Write("Cannot deploy new project as deployment has not been enabled in torleren.ini on this node.",
                    0, TraceEventType.Error, "RuntimeManager");
                return;
            }

            var split = deployPath.Split('\\');
            if (split.Length < 2 || split.Length > 3)
            {
                Logger.Write("Cannot deploy new project due to incorrect structure of project string.", 0, TraceEventType.Error, "RuntimeManager");
                return;
            }

            TorlerenConfiguration.DeployProject = split[0];
            TorlerenConfiguration.DeployVersion = split[1];
            if (split.Length == 3)
            {
                TorlerenConfiguration.ProfileName = split[2];
            }
            else
            {
                TorlerenConfiguration.ProfileName = string.Empty;
            }

            // if we are already running this version, and are not doing a normal restart we can ignore the message
            if (!TorlerenConfiguration.HasProjectChanged(string.Empty) && restartMode != DeployRestartMode.Normal)
            {
                Logger.Write("Deploy attempt ignored, as this version of the project had already been deployed.", 
                    0, 
                    TraceEventType.Warning, 
                    "RuntimeManager");
                return;
            }

            // Service is not running, just start CRM
            if (State == InstanceStateEnum.Stop)
            {
                StartCRM(true, false);
                return;
            }

            newDeploymentAvailable = true;

            // Always notify the external displayclient instances
            foreach (SessionProxy s in externalDisplayClients)
            {
                s.Send(new RuntimeManagerMessage(RuntimeManagerMessageType.NotifyNewDeploymentAvailable, (int)restartMode, deployPath));
            }

            if (restartMode == DeployRestartMode.Normal)
            {
                StartShutdown(ShutdownModes.StopCRM);
                // Always shut down the RuntimeManagerUI, it will get restarted on CRM startup
                if (serviceDisplayClient != null)
                {
                    serviceDisplayClient.Send(new RuntimeManagerMessage(RuntimeManagerMessageType.DoBeginStopCRM));
                }

                foreach (BackEndProxySession session in backEndProxySessions)
                {
                    session.NotifyNewDeploymentLoaded();
                }
            }
            else
            {
                // If we are going to restart the processes, set the our state to deployment ready so monitors such as the UI can pick up this change of the process status
                if (restartMode == DeployRestartMode.ServerOnly || restartMode == DeployRestartMode.Force)
                {
                    UpdateManagerState();
                }

                bool uiHandledMessage = false;
                if (serviceDisplayClient != null)
                {
                    uiHandledMessage = true;
                    serviceDisplayClient.Send(new RuntimeManagerMessage(RuntimeManagerMessageType.NotifyNewDeploymentAvailable, (int)restartMode, deployPath));
                }

                foreach (ITorlerenProcess torlerenProcess in torlerenProcesses)
                {
                    var notificationMode = (!uiHandledMessage && torlerenProcess.Contains(TorlerenComponentEnum.Ui)) ? restartMode : DeployRestartMode.Force;
                    torlerenProcess.NotifyNewDeploymentAvailable(notificationMode, deployPath);
                }

                foreach (BackEndProxySession session in backEndProxySessions)
                {
                    session.NotifyNewDeploymentAvailable(restartMode, deployPath);
                }
            }
        }

        #endregion // Protected Thread Safe Methods

        #region Private Methods

        /// <summary>
        /// Determines whether to send the shutdown message to Core9 and does accordingly.
        /// </summary>
        private void DoShutdown()
        {
            // if all Torleren.exe processes are exited
            if (AreAllTorlerenProcessesExited())
            {
                bool noWait = false;

                switch (shutdownMode)
                {
                    case ShutdownModes.Exit:
                    case ShutdownModes.ExitWindows:
                        shutdownMode = ShutdownModes.None;
                        if (TorlerenConfiguration.ExitAfterShutdown)
                        {
                            noWait = true;
                        }
                        break;

                    case ShutdownModes.StopCRM:
                    case ShutdownModes.BeginStopCRM:
                        shutdownMode = ShutdownModes.None;
                        StartCRM(true, false);
                        break;

                    case ShutdownModes.Reboot:
                    case ShutdownModes.Shutdown:
                    case ShutdownModes.RebootAndNoForce:
                        {
                            //The process will start asynchronously (that is the new process will start running 
                            //concurrently with the current process).
                            spawnRsCite32(shutdownMode);

                            // we already started a RsCite32 process to shutdown or reboot
                            shutdownMode = ShutdownModes.None;
                            // Runtime Manager QUIT
                            noWait = true;
                        }
                        break;

                    case ShutdownModes.SweepingEntireCSM:
                        noWait = true;
                        break;

                    case ShutdownModes.None:
                        break;

                    default:
                        Logger.Write(
                            string.Format("Unknown Shutdown Mode - {0}.", shutdownMode),
                            0,
                            TraceEventType.Error,
                            "RuntimeManager");
                        break;
                }

                if (noWait)
                {
                    if (readyToExit.HasRegisteredCallbacks)
                    {
                        readyToExit.EnqueueCallbackTasks(this);
                    }
                }
                else
                {
                    SystemShutdownFlag = false;
                }
            }
        }

        /// <summary>
        /// Finds the <see cref="ITorlerenProcess"/> instance that represented by the component string.
        /// </summary>
        /// <param name="componentString">The component string.</param>
        /// <returns></returns>
        private ITorlerenProcess FindTorlerenProcess(string componentString)
        {
            foreach (ITorlerenProcess torlerenProcess in torlerenProcesses)
            {
                if (string.Compare(componentString, torlerenProcess.ComponentString, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return torlerenProcess;
                }
            }

            return null;
        }

        /// <summary>
        /// Spawns <code>RsCite32</code> process to shutdown the Torleren SCADA
        /// </summary>
        /// <param name="shutdownMode">Shutdown mode.</param>
        /// <remarks>
        /// Shutdown: <code>RsCite32 -m3 -I{INI file path} -H{parent process Id}</code>
        /// Reboot: <code>RsCite32 -m4 -I{INI file path} -H{process Id}</code>
        /// Shutdown with restart: <code>RsCite32 -m7 -I{INI file path} -H{process Id}</code>
        /// </remarks>
        private void spawnRsCite32(ShutdownModes shutdownMode)
        {
            Process spawn = new Process();
            spawn.StartInfo.FileName = Path.Combine(TorlerenConfiguration.BinPath, "RsCite32.exe");
            spawn.StartInfo.Arguments = string.Format("-m{0} -I\"{1}\" -H{2}",
                (int)shutdownMode, TorlerenConfiguration.INIPath, Process.GetCurrentProcess().Id);
            spawn.Start();
        }

        /// <summary>
        /// Determines whether all torleren process(s) are exited.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if all torleren process(s) exited; otherwise, <c>false</c>.
        /// </returns>
        private bool AreAllTorlerenProcessesExited()
        {
            // UI still operational
            if (serviceDisplayClient != null)
            {
                return false;
            }

            bool areProcessExit = true;

            foreach (ITorlerenProcess torlerenProcess in torlerenProcesses)
            {
                areProcessExit = areProcessExit && (torlerenProcess.ProcessStatus.State == InstanceStateEnum.Stop);
            }

            return areProcessExit;
        }

        #endregion // Private Methods

        #region TorlerenProcessManager Monitors
        /// <summary>
        /// Handler for listening to the <see cref="ProcessStatus.StateChanged"/>.  
        /// </summary>
        void processStatus_StateChanged(object sender, EventArgs e)
        {
            ProcessStatus status = sender as ProcessStatus;

            ITorlerenProcess torlerenProcess = status.Process;

            if (ProcessStateChanged != null)
            {
                ProcessStateChanged(torlerenProcess.CurrentInfo);
            }

            UpdateManagerState();

            if (status.State == InstanceStateEnum.Stop)
            {
                // should we restart the process and continue the shutdown procedure
                if (SystemShutdownFlag)
                {
                    torlerenProcess.RestartFlag = false;
                    DoShutdown();
                }
                // the process was stopped unexpectedly, start it again
                else if (torlerenProcess.RestartFlag || torlerenProcess.ShouldAutoRestart)
                {
                    torlerenProcess.RestartFlag = false;
                    torlerenProcess.Start();
                }
            }

            // if we are in shutdown mode stop the processes
            if (SystemShutdownFlag && status.State == InstanceStateEnum.Run)
            {
                torlerenProcess.Stop();
            }
        }

        /// <summary>
        /// Handler for listening to the <see cref="ProcessStatus.InfoChanged"/>.  
        /// </summary>
        void processStatus_InfoChanged(object sender, EventArgs e)
        {
            ProcessStatus status = sender as ProcessStatus;

            ITorlerenProcess torlerenProcess = status.Process;

            if (ProcessInfoChanged != null)
            {
                ProcessInfoChanged(torlerenProcess.CurrentInfo);
            }
        }

        /// <summary>
        /// Processes the status_ asynchronous request completed.
        /// </summary>
        /// <param name="procStat">The proc stat.</param>
        /// <param name="responseMessage">The process status.</param>
        void processStatus_AsyncRequestCompleted(ProcessStatus procStat, RuntimeManagerMessage responseMessage)
        {
            ITorlerenProcess torlerenProcess = procStat.Process;

            if (AsyncRequestCompleted != null)
            {
                AsyncRequestCompleted(torlerenProcess.CurrentInfo, responseMessage);
            }
        }

        /// <summary>
        /// Iterator handler for listening to the <see cref="ITorlerenProcess.InfoChanged"/>.  
        /// </summary>
        void torlerenProcess_InfoChanged(object sender, EventArgs e)
        {
            ITorlerenProcess torlerenProcess = sender as ITorlerenProcess;

            if (ProcessInfoChanged != null)
            {
                ProcessInfoChanged(torlerenProcess.CurrentInfo);
            }
        }

        /// <summary>
        /// Iterator handler for listening to the <see cref="ITorlerenProcess.InstanceMessageReceived"/>.  
        /// </summary>
        void torlerenProcess_InstanceMessageReceived(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            RuntimeManagerMessage rcMessage = (RuntimeManagerMessage)message;

            ShutdownModes requestedMode = (ShutdownModes)rcMessage.IntField;

            if (rcMessage.Type == RuntimeManagerMessageType.Stop)
            {
                StartShutdown(requestedMode);
            }
            else if (rcMessage.Type == RuntimeManagerMessageType.Sweep)
            {
                if (KernelMessageReceived != null)
                {
                    KernelMessageReceived((RuntimeManagerTimestampedMessage)message);
                }
            }
        }

        /// <summary>
        /// Iterator handler for listening to the <see cref="ISessionListener.SessionAdded"/>.  
        /// </summary>
        void sessionListener_SessionAdded(ISession serverSession)
        {
            // accept a new session and wait for an Identity message
            SessionProxy sessionProxy = new SessionProxy(serverSession, taskQueue);
            sessionProxy.Connected += unIdentifiedSession_Connected;
            sessionProxy.Disconnected += unIdentifiedSession_Disconnected;
            sessionProxy.RegisterReceivedMessageHandler(typeof(RuntimeManagerMessage), unIdentifiedSession_RuntimeManagerMessageHandler);
            sessionProxy.RegisterReceivedMessageHandler(typeof(ProcessInfoChangedMessage), unIdentifiedSession_ProcessInfoChangedMessageHandler);
            sessionProxy.Attach();
        }

        /// <summary>
        /// Iterator handler for listening to the <see cref="SessionProxy.Connected"/>.  
        /// </summary>
        void unIdentifiedSession_Connected(SessionProxy sender)
        {
            unIdentifiedSessions.Add(sender);
        }

        /// <summary>
        /// Iterator handler for listening to the <see cref="SessionProxy.Disconnected"/>.  
        /// </summary>
        void unIdentifiedSession_Disconnected(SessionProxy sender)
        {
            sender.Detach();
            sender.UnregisterReceivedMessageHandler(typeof(RuntimeManagerMessage));
            sender.UnregisterReceivedMessageHandler(typeof(ProcessInfoChangedMessage));
            sender.Connected -= unIdentifiedSession_Connected;
            sender.Disconnected -= unIdentifiedSession_Disconnected;

            unIdentifiedSessions.Remove(sender);
        }

        #region unIdentifiedSession MessageHandlers
        /// <summary>
        /// Handles the RuntimeManagerMessage for an unidentified session
        /// </summary>
        void unIdentifiedSession_RuntimeManagerMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var exceptionMessage = (RuntimeManagerMessage)message;
            if (exceptionMessage.Type == RuntimeManagerMessageType.Exception)
            {
                var pid = exceptionMessage.IntField;
                var adopter = torlerenProcesses.FindMatchProcess(pid);
                if (adopter != null)
                {
                    // pass it to the adopter
                    OnSessionIdentified(sender);
                    adopter.OnException(sender, exceptionMessage);
                }
            }
        }
        /// <summary>
        /// Handles the ProcessInfoChangedMessage for an unidentified session
        /// </summary>
        void unIdentifiedSession_ProcessInfoChangedMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var procInfoChangedMsg = (ProcessInfoChangedMessage)message;

            var currentDeploy = string.Empty;
            if (TorlerenConfiguration.DeploymentEnabled)
            {
                currentDeploy = string.Format(@"{0}\{1}", TorlerenConfiguration.DeployProject, TorlerenConfiguration.DeployVersion);
                if (!string.IsNullOrEmpty(TorlerenConfiguration.ProfileName))
                {
                    currentDeploy += @"\" + TorlerenConfiguration.ProfileName;
                }
            }
            // We are receiving a message from a Service display client
            if (string.Compare(procInfoChangedMsg.ProcessInfo.ProcessToString, "ServiceDisplayClient") == 0)
            {
                OnSessionIdentified(sender);

                if (serviceDisplayClient != null)
                {
                    sender.Detach();
                    sender.Session.Stop();
                    return;
                }

                serviceDisplayClient = sender;
                sender.Disconnected += serviceDisplayClient_Disconnected;
                sender.RegisterReceivedMessageHandler(typeof(RuntimeManagerMessage), serviceDisplayClient_RuntimeManagerMessageHandler);

                if (newDeploymentAvailable)
                {
                    sender.Send(new RuntimeManagerMessage(RuntimeManagerMessageType.NotifyNewDeploymentAvailable, (int)DeployRestartMode.Force, currentDeploy));
                }
            }
            // External DispClient connecting
            else if (string.Compare(procInfoChangedMsg.ProcessInfo.ProcessToString, "ExternalDisplayClient") == 0)
            {
                OnSessionIdentified(sender);
                externalDisplayClients.Add(sender);
                sender.RegisterReceivedMessageHandler(typeof(RuntimeManagerMessage),
                                                      externalDisplayClient_RuntimeManagerMessageHandler);
                sender.Disconnected += externalDisplayClient_Disconnected;

                if (newDeploymentAvailable)
                {
                    sender.Send(new RuntimeManagerMessage(RuntimeManagerMessageType.NotifyNewDeploymentAvailable, (int)DeployRestartMode.Force, currentDeploy));
                }
            }
            //We are receiving a message from RuntimeManagerUI or DeploymentService
            else if (string.Compare(
                procInfoChangedMsg.ProcessInfo.ProcessToString, "RuntimeManagerUI") == 0 ||
                string.Compare(
                procInfoChangedMsg.ProcessInfo.ProcessToString, "DeploymentService") == 0)
            {
                OnSessionIdentified(sender);

                BackEndProxySession backEndProxySession = new BackEndProxySession(
                    procInfoChangedMsg.ProcessInfo.ProcessToString,
                    sender,
                    this,
                    taskQueue);
                backEndProxySession.Initialise();

                if (newDeploymentAvailable)
                {
                    backEndProxySession.NotifyNewDeploymentAvailable(DeployRestartMode.Force, currentDeploy);
                }

                backEndProxySession.Disconnected += backEndProxySession_Disconnected;
                backEndProxySessions.Add(backEndProxySession);
            }
            // We are receiving a message from a ITorlerenProcess
            else
            {
                ITorlerenProcess adopter = null;
                foreach (ITorlerenProcess torlerenProcess in torlerenProcesses)
                {
                    if (string.Compare(
                        procInfoChangedMsg.ProcessInfo.ProcessToString,
                        torlerenProcess.ComponentString,
                        StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        adopter = torlerenProcess;
                        break;
                    }
                }

                if (adopter != null)
                {
                    OnSessionIdentified(sender);
                    adopter.OnConnected(sender, procInfoChangedMsg);

                    if (newDeploymentAvailable)
                    {
                        adopter.NotifyNewDeploymentAvailable(DeployRestartMode.Force, currentDeploy);
                    }
                }
            }
        }
        #endregion //unIdentifiedSession MessageHandlers

        #region serviceDisplayClient / externalDisplayClient Monitors
        /// <summary>
        /// Iterator handler for listening to the <see cref="SessionProxy.Disconnected"/>.  
        /// </summary>
        void serviceDisplayClient_Disconnected(SessionProxy sender)
        {
            serviceDisplayClient.Detach();
            serviceDisplayClient.UnregisterReceivedMessageHandler(typeof(RuntimeManagerMessage));
            serviceDisplayClient.Disconnected -= serviceDisplayClient_Disconnected;
            serviceDisplayClient = null;

            // shutdown the system if CRM shutdown was requested
            DoShutdown();
        }

        /// <summary>
        /// Iterator handler for listening to the <see cref="SessionProxy.Disconnected"/>.  
        /// </summary>
        void externalDisplayClient_Disconnected(SessionProxy sender)
        {
            externalDisplayClients.Remove(sender);
            sender.Detach();
            sender.UnregisterReceivedMessageHandler(typeof(RuntimeManagerMessage));
            sender.Disconnected -= externalDisplayClient_Disconnected;
        }

        /// <summary>
        /// Handler for RuntimeManagerMessage for the <see cref="externalDisplayClients"/> that have connected to us.
        /// </summary>
        void externalDisplayClient_RuntimeManagerMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var rcMessage = (RuntimeManagerMessage)message;

            if (rcMessage.Type == RuntimeManagerMessageType.Stop)
            {
                ShutdownModes requestedMode = (ShutdownModes)rcMessage.IntField;
                // If a new deployment is pending, shut down the rest of the processes asynchronously.
                // Otherwise send the DoBeginStopCRM back to the sender.
                if (requestedMode == ShutdownModes.BeginStopCRM)
                {
                    if (newDeploymentAvailable)
                    {
                        StartShutdown(requestedMode);
                    }
                    else
                    {
                        sender.Send(new RuntimeManagerMessage(RuntimeManagerMessageType.DoBeginStopCRM));
                    }
                }
            }
        }

        /// <summary>
        /// Handler for RuntimeManagerMessage for the <see cref="serviceDisplayClient"/> that have connected to us.
        /// </summary>
        void serviceDisplayClient_RuntimeManagerMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var rcMessage = (RuntimeManagerMessage)message;

            if (rcMessage.Type == RuntimeManagerMessageType.Stop)
            {
                ShutdownModes requestedMode = (ShutdownModes)rcMessage.IntField;
                // If a new deployment is pending, shut down the rest of the processes asynchronously.
                // Otherwise send the DoBeginStopCRM back to the sender.
                if (requestedMode == ShutdownModes.BeginStopCRM)
                {
                    if (newDeploymentAvailable)
                    {
                        StartShutdown(requestedMode);
                    }
                    else
                    {
                        sender.Send(new RuntimeManagerMessage(RuntimeManagerMessageType.DoBeginStopCRM));
                    }
                }
            }

            if (rcMessage.Type == RuntimeManagerMessageType.Restart)
            {
                foreach (BackEndProxySession session in backEndProxySessions)
                {
                    if (
                        string.Compare(session.Name,
                                       "RuntimeManagerUI",
                                       true) == 0)
                    {
                        session.RestartDisplayClient();
                        sender.Send(new RuntimeManagerMessage(RuntimeManagerMessageType.Stop));
                        break;
                    }
                }
            }
        }
        #endregion // serviceDisplayClient / externalDisplayClients Monitors

        #region backEndProxySession Monitors
        /// <summary>
        /// Iterator handler for listening to the <see cref="TorlerenProcessManager.BackEndProxySession.Disconnected"/>.  
        /// </summary>
        void backEndProxySession_Disconnected(BackEndProxySession backEndProxySession)
        {
            backEndProxySession.Disconnected -= backEndProxySession_Disconnected;
            backEndProxySession.Cleanup();
            backEndProxySessions.Remove(backEndProxySession);
        }
        #endregion // backEndProxySession Monitors

        /// <summary>
        /// Occurs when the session has been identified
        /// </summary>
        /// <remarks>
        /// This function causes all the base handlers to be unregistered and removes
        /// the session proxy from the unidentified sessions list.
        /// </remarks>
        private void OnSessionIdentified(SessionProxy session)
        {
            session.UnregisterReceivedMessageHandler(typeof(RuntimeManagerMessage));
            session.UnregisterReceivedMessageHandler(typeof(ProcessInfoChangedMessage));
            session.Connected -= unIdentifiedSession_Connected;
            session.Disconnected -= unIdentifiedSession_Disconnected;
            unIdentifiedSessions.Remove(session);
        }

        /// <summary>
        /// Determines the overall state of the TorlerenProcessManager, via
        /// the processes its managing.
        /// By default, if the all the processes are aligned in their state
        /// (other than exit), the TorlerenProcessManager maintains alignment with
        /// the others.
        /// </summary>
        private void UpdateManagerState()
        {
            InstanceStateEnum processManagerState = InstanceStateEnum.Stop;
            int processesCompleted = 0;

            foreach (ITorlerenProcess torlerenProc in torlerenProcesses)
            {
                if (torlerenProc.ProcessStatus.State == InstanceStateEnum.Stop)
                {
                    processesCompleted++;
                }

                if (TorlerenProcess.GetStatePriority(torlerenProc.ProcessStatus.State) >
                    TorlerenProcess.GetStatePriority(processManagerState))
                {
                    processManagerState = torlerenProc.ProcessStatus.State;
                }
            }

            if (processesCompleted > 0 && processManagerState == InstanceStateEnum.Run)
            {
                processManagerState = InstanceStateEnum.Upgraded;
            }
            // We also want to update this if all the processes are running and a deployment is pending.
            else if (newDeploymentAvailable && processManagerState == InstanceStateEnum.Run)
            {
                processManagerState = InstanceStateEnum.ReadyForDeploy;
            }

            State = processManagerState;
        }

        #endregion // TorlerenProcessManager Monitors

        #region Types
        /// <summary>
        /// Method signature for methods to handle <see cref="BackEndProxySession"/> events related to the session proxy.
        /// </summary>
        protected delegate void UISessionProxyEventHandler(BackEndProxySession session);

        /// <summary>
        /// Holds a BackEndProxySession.
        /// </summary>
        protected class BackEndProxySession
        {
            #region Private Fields

            private ITaskQueue _taskQueue;
            private readonly TorlerenProcessManager _torlerenProcessManager;
            private readonly SessionProxy _sessionProxy;
            private TimerTask _configuredSecurityModeMonitorTimerTask;
            private int _configuredSecurityMode;
            private static MessageDispatcher<BackEndProxySession> _messageDispatcher = new MessageDispatcher<BackEndProxySession>();

            #endregion // Private Fields

            /// <summary>
            /// Initializes an instance of <see cref="BackEndProxySession"/>.
            /// </summary>
            /// <param name="name">Name of the session proxy.</param>
            /// <param name="sessionProxy">Session proxy instance (to back end).</param>
            /// <param name="torlerenProcessManager">TorlerenProcessManager instance.</param>
            /// <param name="taskQueue">The taskQueue instance.</param>
            public BackEndProxySession(string name, SessionProxy sessionProxy, TorlerenProcessManager torlerenProcessManager, ITaskQueue taskQueue)
            {
                this.Name = name;
                this._sessionProxy = sessionProxy;
                _torlerenProcessManager = torlerenProcessManager;
                _taskQueue = taskQueue;
            }

            #region Public Events

            /// <summary>
            /// Occurs when the SessionProxy disconnects.
            /// </summary>
            public event UISessionProxyEventHandler Disconnected;

            #endregion // Public Events

            #region Public Properties

            /// <summary>
            /// Gets the name of the proxy session.
            /// </summary>
            /// <value>
            /// The name of the session.
            /// </value>
            public string Name
            {
                get;
                private set;
            }

            #endregion // Public Properties

            #region Public Methods
            /// <summary>
            /// Initializes the instance.
            /// </summary>
            public void Initialise()
            {
                this._sessionProxy.RegisterMessageDispatcher<BackEndProxySession>(this, _messageDispatcher);
                this._sessionProxy.Disconnected += this.SessionProxy_Disconnected;

                _torlerenProcessManager.StateChanged += this.torlerenProcessManager_StateChanged;
                _torlerenProcessManager.ProcessListChanged += this.torlerenProcessManager_ProcessListChanged;
                _torlerenProcessManager.ProcessStateChanged += this.torlerenProcessManager_ProcessStateChanged;
                _torlerenProcessManager.ProcessInfoChanged += this.torlerenProcessManager_ProcessInfoChanged;
                _torlerenProcessManager.KernelMessageReceived += this.torlerenProcessManager_KernelMessageReceived;
                _torlerenProcessManager.AsyncRequestCompleted += this.torlerenProcessManager_AsyncRequestCompleted;
                _torlerenProcessManager.SystemShutdownChanged += this.torlerenProcessManager_SystemShutdownChanged;

                _torlerenProcessManager.TorlerenConfiguration.RunningProjectNameChanged += torlerenConfiguration_RunningProjectNameChanged;
                _torlerenProcessManager.TorlerenConfiguration.RunningProjectVersionChanged += torlerenConfiguration_RunningProjectVersionChanged;
                _torlerenProcessManager.TorlerenConfiguration.ProfileNameChanged += torlerenConfiguration_ProfileNameChanged;
                _torlerenProcessManager.TorlerenConfiguration.DeploymentEnabledChanged += torlerenConfiguration_DeploymentEnabledChanged;
                _torlerenProcessManager.TorlerenConfiguration.DeploymentFolderChanged += torlerenConfiguration_DeploymentFolderChanged;

                OnTorlerenProcessManagerPropertiesChanged();

                this._sessionProxy.Send(new ProcessListChangedMessage(_torlerenProcessManager.ProcessList));

                if (string.Compare(Name, "RuntimeManagerUI") == 0)
                {
                    _configuredSecurityModeMonitorTimerTask = new TimerTask(0, 5000, _taskQueue, task =>
                    {
                        var configuredSecurityMode = RuntimeConfigurationWrapper.IsValidSecurityConfiguration()
                                                         ? RuntimeConfigurationWrapper.GetConfiguredSecurityMode()
                                                         : -1;
                        if (this._configuredSecurityMode != configuredSecurityMode)
                        {
                            this._configuredSecurityMode = configuredSecurityMode;

                            this._sessionProxy.Send(new RuntimeManagerMessage(
                                RuntimeManagerMessageType.ConfiguredSecurityMode,
                                this._configuredSecurityMode));
                        }
                    });
                }
            }

            /// <summary>
            /// Cleans up the instance.
            /// </summary>
            public void Cleanup()
            {
                this._sessionProxy.UnRegisterMessageDispatcher<BackEndProxySession>(_messageDispatcher);
                this._sessionProxy.Disconnected -= this.SessionProxy_Disconnected;

                _torlerenProcessManager.ProcessListChanged -= this.torlerenProcessManager_ProcessListChanged;
                _torlerenProcessManager.StateChanged -= this.torlerenProcessManager_StateChanged;
                _torlerenProcessManager.ProcessStateChanged -= this.torlerenProcessManager_ProcessStateChanged;
                _torlerenProcessManager.ProcessInfoChanged -= this.torlerenProcessManager_ProcessInfoChanged;
                _torlerenProcessManager.KernelMessageReceived -= this.torlerenProcessManager_KernelMessageReceived;
                _torlerenProcessManager.AsyncRequestCompleted -= this.torlerenProcessManager_AsyncRequestCompleted;
                _torlerenProcessManager.SystemShutdownChanged -= this.torlerenProcessManager_SystemShutdownChanged;

                _torlerenProcessManager.TorlerenConfiguration.RunningProjectNameChanged -= torlerenConfiguration_RunningProjectNameChanged;
                _torlerenProcessManager.TorlerenConfiguration.RunningProjectVersionChanged -= torlerenConfiguration_RunningProjectVersionChanged;
                _torlerenProcessManager.TorlerenConfiguration.ProfileNameChanged -= torlerenConfiguration_ProfileNameChanged;
                _torlerenProcessManager.TorlerenConfiguration.DeploymentEnabledChanged -= torlerenConfiguration_DeploymentEnabledChanged;
                _torlerenProcessManager.TorlerenConfiguration.DeploymentFolderChanged -= torlerenConfiguration_DeploymentFolderChanged;

                if (_configuredSecurityModeMonitorTimerTask != null)
                {
                    _configuredSecurityModeMonitorTimerTask.Dispose();
                    _configuredSecurityModeMonitorTimerTask = null;
                }
            }

            /// <summary>
            /// Start the displayclient
            /// </summary>
            /// <remarks>
            /// This function removes the need for the call to cause an interaction (call to core) from within the display client. This
            /// is required so that the display client object does not cause alarms to contain the COMSERVER ProcessName
            /// Instead communication is with self generated messages
            /// </remarks>
            public void StartDisplayClient()
            {
                _sessionProxy.Send(new RuntimeManagerMessage(RuntimeManagerMessageType.StartUI));
            }

            /// <summary>
            /// Restarts the displayclient
            /// </summary>
            public void RestartDisplayClient()
            {
                _sessionProxy.Send(new RuntimeManagerMessage(RuntimeManagerMessageType.RestartUI));
            }

            /// <summary>
            /// Notifies about new deployment available.
            /// </summary>
            /// <param name="restartMode">The restart mode.</param>
            /// <param name="deployPath">The deploy path.</param>
            public void NotifyNewDeploymentAvailable(DeployRestartMode restartMode, string deployPath)
            {
                _sessionProxy.Send(new RuntimeManagerMessage(RuntimeManagerMessageType.NotifyNewDeploymentAvailable, (int)restartMode, deployPath));
            }

            /// <summary>
            /// Notifies back end proxy session(s) about new deployment.
            /// </summary>
            public void NotifyNewDeploymentLoaded()
            {
                this._sessionProxy.Send(new RuntimeManagerMessage(RuntimeManagerMessageType.DoBeginStopCRM));
            }
            #endregion // Public Methods

            #region MessageHandlers
            /// <summary>
            /// Handles the RuntimeManagerStartCRMMessage.
            /// </summary>
            /// <param name="sender">The sender.</param>
            /// <param name="message">The message.</param>
            /// <param name="originatingTask">The originating task.</param>
            [MessageHandler(typeof(RuntimeManagerStartCRMMessage))]
            private void RuntimeManagerStartCRMMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
            {
                RuntimeManagerStartCRMMessage startCRMMessage = (RuntimeManagerStartCRMMessage)message;

                StartResult startResult = _torlerenProcessManager.StartCRM(
                    startCRMMessage.ForceRunOnStartup,
                    startCRMMessage.ButtonAllClicked,
                    startCRMMessage.StartupNextInstance,
                    startCRMMessage.DisplayClientProjectPath);

                _sessionProxy.Send(
                    new RuntimeManagerStartCRMMessageAck(
                        startCRMMessage.TaskId,
                        (int)startResult));
            }

            /// <summary>
            /// Handles the RuntimeManagerMessage.
            /// </summary>
            /// <param name="sender">The sender.</param>
            /// <param name="message">The message.</param>
            /// <param name="originatingTask">The originating task.</param>
            [MessageHandler(typeof(RuntimeManagerMessage))]
            private void RuntimeManagerMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
            {
                RuntimeManagerMessage rcMessage = (RuntimeManagerMessage)message;
                switch (rcMessage.Type)
                {
                    case RuntimeManagerMessageType.Stop:
                        _torlerenProcessManager.Stop(rcMessage.StringField);
                        break;

                    case RuntimeManagerMessageType.ShowKernel:
                        _torlerenProcessManager.ShowKernel(rcMessage.StringField);
                        break;

                    case RuntimeManagerMessageType.ReloadRDB:
                        _torlerenProcessManager.ReloadRDB(rcMessage.StringField);
                        break;

                    case RuntimeManagerMessageType.Dump:
                        _torlerenProcessManager.DumpKernel(rcMessage.StringField);
                        break;

                    case RuntimeManagerMessageType.ShutdownModes:
                        _torlerenProcessManager.StartShutdown((ShutdownModes)rcMessage.IntField);
                        break;

                    case RuntimeManagerMessageType.NotifyNewDeploymentAvailable:
                        _torlerenProcessManager.NotifyNewDeploymentAvailable((DeployRestartMode)rcMessage.IntField, rcMessage.StringField);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            /// <summary>
            /// Handles the RuntimeManagerAsyncMessage.
            /// </summary>
            /// <param name="sender">The sender.</param>
            /// <param name="message">The message.</param>
            /// <param name="originatingTask">The originating task.</param>
            [MessageHandler(typeof(RuntimeManagerAsyncMessage))]
            private void RuntimeManagerAsyncMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
            {
                RuntimeManagerAsyncMessage rcMessage = (RuntimeManagerAsyncMessage)message;
                StartResult rcResult = StartResult.OK;
                switch (rcMessage.Type)
                {
                    case RuntimeManagerMessageType.Restart:
                        rcResult = _torlerenProcessManager.Restart(rcMessage.StringField);
                        break;

                    case RuntimeManagerMessageType.Start:
                        rcResult = _torlerenProcessManager.Start(rcMessage.StringField);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                _sessionProxy.Send(new RuntimeManagerStartCRMMessageAck(rcMessage.TaskId, (int)rcResult));
            }

            /// <summary>
            /// Requests the running project path.
            /// </summary>
            /// <param name="sender">The sender.</param>
            /// <param name="message">The message.</param>
            /// <param name="originatingTask">The originating task.</param>
            [MessageHandler(typeof(RunningProjectPathRequestMessage))]
            private void RunningProjectPathRequestMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
            {
                RunningProjectPathRequestMessage request = (RunningProjectPathRequestMessage)message;

                string runningPath = string.Empty;

                if (_torlerenProcessManager.State != InstanceStateEnum.Stop)
                {
                    runningPath = _torlerenProcessManager.TorlerenConfiguration.ProjectPath;
                }

                _sessionProxy.Send(new RunningProjectPathResponseMessage(request.TaskId, runningPath));
            }
            #endregion // MessageHandlers

            #region TorlerenProcessManager Monitors
            /// <summary>
            /// Listener for <see cref="TorlerenProcessManager.StateChanged"/> event.
            /// </summary>
            /// <param name="state">New state.</param>
            void torlerenProcessManager_StateChanged(InstanceStateEnum state)
            {
                OnTorlerenProcessManagerPropertiesChanged();
            }


            /// <summary>
            /// Listener for <see cref="TorlerenProcessManager.ProcessListChanged"/> event.
            /// </summary>
            /// <param name="torlerenProcesses">Changed state.</param>
            void torlerenProcessManager_ProcessListChanged(List<TorlerenProcessInfo> torlerenProcesses)
            {
                this._sessionProxy.Send(new ProcessListChangedMessage(_torlerenProcessManager.ProcessList));
            }

            /// <summary>
            /// Listener for <see cref="TorlerenProcessManager.ProcessStateChanged"/> event.
            /// </summary>
            /// <param name="torlerenProcess">Changed state.</param>
            void torlerenProcessManager_ProcessStateChanged(TorlerenProcessInfo torlerenProcess)
            {
                this._sessionProxy.Send(new ProcessStateChangedMessage(torlerenProcess));
            }

            /// <summary>
            /// Listener for <see cref="TorlerenProcessManager.ProcessInfoChanged"/> event.
            /// </summary>
            /// <param name="torlerenProcess">Changed info.</param>
            void torlerenProcessManager_ProcessInfoChanged(TorlerenProcessInfo torlerenProcess)
            {
                this._sessionProxy.Send(new ProcessInfoChangedMessage(torlerenProcess));
            }

            /// <summary>
            /// Listener for <see cref="TorlerenProcessManager.KernelMessageReceived"/> event.
            /// </summary>
            /// <param name="message">Message.</param>
            void torlerenProcessManager_KernelMessageReceived(RuntimeManagerTimestampedMessage message)
            {
                this._sessionProxy.Send(message);
            }

            /// <summary>
            /// Listener for <see cref="TorlerenProcessManager.AsyncRequestCompleted"/> event.
            /// Send an asynchronous message when request completed via.
            /// </summary>
            /// <param name="processInfo">The process information.</param>
            /// <param name="responseMessage">The process status.</param>
            void torlerenProcessManager_AsyncRequestCompleted(TorlerenProcessInfo processInfo, RuntimeManagerMessage responseMessage)
            {
                this._sessionProxy.Send(new RuntimeManagerAsyncRequestCompletedMessage(processInfo, responseMessage));
            }

            /// <summary>
            /// Listener for <see cref="TorlerenProcessManager.SystemShutdownChanged"/> event.
            /// </summary>
            /// <param name="systemShutdownFlag">System shutdown status.</param>
            void torlerenProcessManager_SystemShutdownChanged(bool systemShutdownFlag)
            {
                OnTorlerenProcessManagerPropertiesChanged();
            }

            /// <summary>
            /// Listener for <see cref="ITorlerenConfiguration.RunningProjectNameChanged"/> event.
            /// </summary>
            /// <param name="projectName">Project name.</param>
            void torlerenConfiguration_RunningProjectNameChanged(string projectName)
            {
                OnTorlerenProcessManagerPropertiesChanged();
            }


            /// <summary>
            /// Listener for <see cref="ITorlerenConfiguration.RunningProjectVersionChanged"/> event.
            /// </summary>
            /// <param name="projectVersion">Project version.</param>
            void torlerenConfiguration_RunningProjectVersionChanged(string projectVersion)
            {
                OnTorlerenProcessManagerPropertiesChanged();
            }

            /// <summary>
            /// Listener for <see cref="ITorlerenConfiguration.ProfileNameChanged"/> event.
            /// </summary>
            /// <param name="profileName">Profile name.</param>
            void torlerenConfiguration_ProfileNameChanged(string profileName)
            {
                OnTorlerenProcessManagerPropertiesChanged();
            }

            /// <summary>
            /// Listener for <see cref="ITorlerenConfiguration.DeploymentEnabledChanged"/> event.
            /// </summary>
            /// <param name="deploymentEnabled">The deployment enabled.</param>
            void torlerenConfiguration_DeploymentEnabledChanged(bool deploymentEnabled)
            {
                OnTorlerenProcessManagerPropertiesChanged();
            }

            /// <summary>
            /// Listener for <see cref="ITorlerenConfiguration.DeploymentFolderChanged"/> event.
            /// </summary>
            /// <param name="deploymentFolder">Deployment folder.</param>
            void torlerenConfiguration_DeploymentFolderChanged(string deploymentFolder)
            {
                OnTorlerenProcessManagerPropertiesChanged();
            }

            /// <summary>
            /// Occurs when the TorlerenProcessManager properties changed.
            /// </summary>
            private void OnTorlerenProcessManagerPropertiesChanged()
            {
                this._sessionProxy.Send(new TorlerenProcessManagerPropertiesMessage(
                    _torlerenProcessManager.State,
                    _torlerenProcessManager.SystemShutdownFlag,
                    _torlerenProcessManager.TorlerenConfiguration.DeploymentEnabled,
                    _torlerenProcessManager.TorlerenConfiguration.DeployFolder,
                    _torlerenProcessManager.TorlerenConfiguration.RunningProjectName,
                    _torlerenProcessManager.TorlerenConfiguration.RunningProjectVersion,
                    _torlerenProcessManager.TorlerenConfiguration.ProfileName,
                    _torlerenProcessManager.TorlerenConfiguration.CanStartRuntime));
            }
            #endregion // TorlerenProcessManager Monitors

            #region BackEndProxySession Monitors
            /// <summary>
            /// Handles <see cref="SessionProxy.Disconnected"/> event for the <see cref="_sessionProxy"/>.
            /// </summary>
            /// <param name="sender">Event source.</param>
            private void SessionProxy_Disconnected(SessionProxy sender)
            {
                if (Disconnected != null)
                {
                    Disconnected(this);
                }
            }
            #endregion // BackEndProxySession Monitors
        }
        #endregion // Types
    }
}
