/*
 * Launches, or attaches to, one child process that hosts a set of components, then tracks its
 * lifetime and status and sends it control messages. Start checks the configuration and spawns the
 * executable; once attached, it subscribes to the Exited event, starts the nested HangMonitor and
 * sets the state to Connecting. When the child connects, OnConnected stores the session and
 * registers message handlers, then runs the initial ProcessInfoChanged message, which may
 * re-attach to a different process id. Every RuntimeManager message is raised through
 * InstanceMessageReceived, and the HangMonitor listens to it to reset its timer. Exit events are
 * queued onto the task queue, where the process reference is cleared and the state becomes
 * Stopped.
 */
using System;
using System.Linq;
using System.Text;
using Torleren.Platform.Tasks;
using System.IO;
using Torleren.PelnoVik.InterProcessComms;
using Torleren.Platform.Logging;

// ReSharper disable once CheckNamespace
namespace Torleren.PelnoVik.RuntimeManager
{
    public class TorlerenProcess : ITorlerenProcess
    {
        #region Constants
        /// <summary>
        /// Used by the constructors that take no messageTimeout. HangMonitor uses the value both as
        /// the first delay and as the repeat period of its timer.
        /// </summary>
        private static readonly int DEFAULT_MESSAGE_TIMEOUT = 30000;
        #endregion


        #region Member Variables
        /// <summary>
        /// Shared with HangMonitor, which reads State on each timer tick and writes NotResponding
        /// or the restored earlier state.
        /// </summary>
        private ProcessStatus                               status;
        /// <summary>
        /// Joined with single spaces, and the /R and /C switches are appended after them whenever a
        /// child is launched.
        /// </summary>
        private string[]                                    commandLineArgs;
        private HangMonitor                                 hangMonitor;
        /// <summary>
        /// A single delegate instance is kept so that the same object can be added to and removed
        /// from each Process.Exited event.
        /// </summary>
        private EventHandler                                processExited;
        private readonly TorlerenComponent[]                  components;
        /// <summary>
        /// Passed to the child as /C:, and for the main executable also turned into a processor
        /// affinity mask.
        /// </summary>
        private readonly string 		                    cpus;
        /// <summary>
        /// Null means nothing is attached; AttachedProcess, ProcessRunning and ProcessID all depend
        /// on it. It is set by the two start helpers and by attachToProcess. It is cleared on exit,
        /// on a failed attach, or when Process.Start returns false.
        /// </summary>
        private System.Diagnostics.Process                  procInfo;
        private TorlerenProcessType                           processType;
        /// <summary>
        /// Set to true by Restart before it calls Stop. This class only stores the flag and never
        /// reads it for its own decisions.
        /// </summary>
        private bool                                        restartFlag;
        private readonly string OPCDA_SERVER_EXE = "MELTALIX.OPC.DaServer.Host.exe";
        /// <summary>
        /// The exit handling and the HangMonitor timer both run their work on this queue.
        /// </summary>
        private ITaskQueue                                  taskQueue;

        /// <summary>
        /// Set in OnConnected and cleared in sessionDisconnected. ShowKernel, DumpKernel, ReloadRDB
        /// and NotifyNewDeploymentAvailable send only while it is non-null and Established.
        /// </summary>
        private Torleren.Platform.Transport.SessionProxy      session;
        private string                                      projectName     = string.Empty;
        /// <summary>
        /// MinValue means the start time is unknown, and restartAfterTime then refuses to
        /// auto-restart.
        /// </summary>
        private DateTime                                    startTime       = DateTime.MinValue;

        #endregion

        #region Member Variables
        private ITorlerenConfiguration torlerenConfiguration;
        #endregion


        #region Construction

        public TorlerenProcess(string[] commandArgs, TorlerenComponent[] components, string cpus, int winProcId, TorlerenProcessType processType, ITaskQueue taskQueue, ITorlerenConfiguration torlerenConfiguration)
            : this(commandArgs, components, cpus, winProcId, processType, taskQueue, DEFAULT_MESSAGE_TIMEOUT, torlerenConfiguration)
        { }

        /// <summary>
        /// Builds the object through the main constructor, then tries to attach to an existing
        /// process. A winProcId of 0 leaves it unattached.
        /// </summary>
        public TorlerenProcess(string[] commandArgs, TorlerenComponent[] components, string cpus, int winProcId, TorlerenProcessType processType, ITaskQueue taskQueue, int messageTimeout, ITorlerenConfiguration torlerenConfiguration)
            : this(commandArgs, components, cpus, processType, taskQueue, messageTimeout, torlerenConfiguration)
        {
            attachToProcess(winProcId);
        }

        public TorlerenProcess(string[] commandArgs, TorlerenComponent[] components, string cpus, TorlerenProcessType processType, ITaskQueue taskQueue, ITorlerenConfiguration torlerenConfiguration)
            : this(commandArgs, components, cpus, processType, taskQueue, DEFAULT_MESSAGE_TIMEOUT, torlerenConfiguration)
        { }

        /// <summary>
        /// Only stores state and does not launch anything. The HangMonitor is created here but
        /// stays idle until Start or attachToProcess starts it.
        /// </summary>
        public TorlerenProcess(string[] commandArgs, TorlerenComponent[] components, string cpus, TorlerenProcessType processType, ITaskQueue taskQueue, int messageTimeout, ITorlerenConfiguration torlerenConfiguration)
        {
            this.commandLineArgs                = commandArgs;
            this.components                     = components;
            this.cpus                           = cpus;
            this.processType                    = processType;
            this.taskQueue                      = taskQueue;

            // ProcessStatus gets a back-reference to this process.
            this.status                         = new ProcessStatus(this);
            this.hangMonitor                    = new HangMonitor(this, taskQueue, messageTimeout);
            this.processExited                  = new EventHandler(procInfoExited);
            this.torlerenConfiguration            = torlerenConfiguration;
        }

        #endregion



        #region Public Methods

        public override string ToString()
        {
            return this.ComponentString;
        }

        /// <summary>
        /// Compares the whole component set through IsSameComponents, not just one member.
        /// </summary>
        public bool Contains(TorlerenComponent[] torlerenComponents)
        {
            return TorlerenComponent.IsSameComponents(components, torlerenComponents);
        }

        /// <summary>
        /// A linear scan that returns true as soon as any component has the requested type. An
        /// empty array gives false.
        /// </summary>
        public bool Contains(TorlerenComponentEnum componentType)
        {
            foreach (TorlerenComponent component in components)
            {
                if (component.Type == componentType)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion






        #region Public Properties

        /// <summary>
        /// Raised after RuntimeManagerMessageHandler has done its own handling. HangMonitor
        /// subscribes to it while monitoring.
        /// </summary>
        public event Torleren.Platform.Transport.ReceivedMessageHandler InstanceMessageReceived;
        public event EventHandler                                     InfoChanged;

        public ProcessStatus  ProcessStatus 
        {
            get { return this.status; }
        }
        public string         CPUs			
        { 
            get { return this.cpus; }
        }      
        public bool           ProcessRunning
        {
            get
            {
                try
                {
                    // Process.Id and HasExited throw InvalidOperationException when the Process
                    // object has no associated process. That case is reported as not running.
                    return AttachedProcess ? this.procInfo.Id != 0 && !this.procInfo.HasExited : false;
                }
                catch (System.InvalidOperationException)
                {
                    return false;
                }
            }
        }
        public int            ProcessID
        {
            get 
            {
                try
                {
                    // Returns 0 both when nothing is attached and when reading Id throws.
                    return AttachedProcess ? this.procInfo.Id : 0;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// Reads procInfo without checking AttachedProcess. A null reference or a failed Id read is
        /// caught and gives 0.
        /// </summary>
        public int            SavedProcessID
        {
			get
			{
				try
				{
					return this.procInfo.Id;
				}
				catch (Exception)
				{
				    return 0;
				}
			}
        }
        /// <summary>
        /// Builds a comma-separated list; for example, components A and B give "A,B", and an empty
        /// array gives "". The same text goes inside the /R[...] launch argument.
        /// </summary>
        public string         ComponentString
        {
            get
            {
                StringBuilder builder = new StringBuilder(128);
                foreach (TorlerenComponent component in components)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(',');
                    }
                    builder.Append(component.ToString());
                }

                return builder.ToString();
            }
        }
        public string         ProjectName
        {
            get { return this.projectName; }
        }
        public DateTime       StartTime
        {
            get { return this.startTime; }
        }
        public bool           AttachedProcess
        {
            get { return this.procInfo != null; }
        }
        /// <summary>
        /// Re-evaluated on every read, so configuration changes and elapsed time are taken into
        /// account each time.
        /// </summary>
        public bool           ShouldAutoRestart
        {
            get { return autoRestart(); }
        }
        public TorlerenProcessType    ProcessType
        {
            get { return this.processType; }
        }

        public bool                   RestartFlag
        {
            get { return restartFlag; }
            set { this.restartFlag = value; }
        }
        public TorlerenComponent[]      Components
        {
            get { return this.components; }
        }
        public String                 BinPath
        {
            get { return this.torlerenConfiguration.BinPath; }
        }
        public String                 Bin64Path
        {
            get { return this.torlerenConfiguration.Bin64Path; }
        }
        public bool      SystemShutdownFlag
        {
            get;
            set;
        }
        public int       NotRespondingRetries
        {
            get { return this.torlerenConfiguration.NotRespondingRetries; }
        }
        /// <summary>
        /// Builds a new snapshot on every read. The last argument is true only for Virtual
        /// processes.
        /// </summary>
        public TorlerenProcessInfo CurrentInfo
        {
            get { return new TorlerenProcessInfo(this.CPUs, this.ProcessID, this.ComponentString, this.Components, this.ProcessStatus.State, this.AttachedProcess, this.ProcessStatus.Message, this.ProcessStatus.Gas, this.ProcessStatus.SysAbortExit, this.ProcessStatus.ExceptionExit, this.ProcessStatus.AbnormalExit, this.StartTime, this.ProcessRunning, this.ProcessStatus.InDemoMode, this.ProcessType == TorlerenProcessType.Virtual); }
        }
        /// <summary>
        /// Ranks states from Stopped (0) to Starting (7). Any value not listed throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static int       GetStatePriority(InstanceStateEnum state)
        {
            switch (state)
            {
                case InstanceStateEnum.Stopped:     return 0;
                case InstanceStateEnum.Running:     return 1;
                case InstanceStateEnum.Reloading:   return 2;
                case InstanceStateEnum.Connecting:  return 3;
                case InstanceStateEnum.NotResponding: return 4;
                case InstanceStateEnum.Exception:   return 5;
                case InstanceStateEnum.Stopping:    return 6;
                case InstanceStateEnum.Starting:    return 7;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        #endregion


        #region Process Management Methods

        /// <summary>
        /// Returns Success in several cases where nothing is launched: already running, no
        /// components, a child that did not start, or an InvalidOperationException. Callers cannot
        /// tell these apart from a real launch by the result alone.
        /// </summary>
        public StartResult Start()
        {
            try
            {
                // A running process skips all configuration and version checks.
                if (this.ProcessRunning)
                {
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Information, "RuntimeManager"))
                    {
                        Logger.Write("Start command ignored as process is already started.", 0, System.Diagnostics.TraceEventType.Information, "RuntimeManager");
                    }
                    return StartResult.Success;			// Return OK - it's already started
                }

                // No process is spawned and InfoChanged is not raised.
                if (this.components == null || this.components.Length == 0)
                {
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Information, "RuntimeManager"))
                    {
                        Logger.Write("Start command ignored as process has no component specified.", 0, System.Diagnostics.TraceEventType.Information, "RuntimeManager");
                    }
                    return StartResult.Success;			// Return OK - it's not a process
                }

				// A configuration error is returned unchanged as the start result.
				StartResult error = torlerenConfiguration.Error;
				if (error != StartResult.Success)
				{
					Torleren.Platform.Logging.Logger.Write(string.Format("Failed to start a process due to error={0}", error), 0, System.Diagnostics.TraceEventType.Error, "RuntimeManager");
                    return error;
				}

                if (torlerenConfiguration.DeploymentEnabled)
                {
                    Version runtimeVersion = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(GetType().Assembly.Location).FileVersion);
                    Version projectVersion = torlerenConfiguration.CompilerVersion;

                    if (runtimeVersion != projectVersion)
                    {
                        Torleren.Platform.Logging.Logger.Write(
                            string.Format(
                                "Failed to start a process due to version incompatibility; project {0}, runtime {1}",
                                projectVersion, runtimeVersion), 0, System.Diagnostics.TraceEventType.Error, "RuntimeManager");
                        return StartResult.VersionMismatch;
                    }
                }
                else
                {
                    // Without deployment, a changed configuration or a changed project blocks the
                    // start instead of the version check.
                    if (torlerenConfiguration.HasConfigurationChanged())
                    {
                        Torleren.Platform.Logging.Logger.Write("Failed to start a process due to configuration changes", 0, System.Diagnostics.TraceEventType.Error, "RuntimeManager");
                        return StartResult.ConfigurationChanged;
                    }
                    if (torlerenConfiguration.HasProjectChanged(string.Empty))
                    {
                        Torleren.Platform.Logging.Logger.Write("Failed to start a process due to a change to the selected project", 0, System.Diagnostics.TraceEventType.Error, "RuntimeManager");
                        return StartResult.ProjChanged;
                    }
                }
				// Recorded before the 32-bit check, so it is set even when NotSupportedOn32Bit is
				// returned.
				projectName = torlerenConfiguration.RunningProjectName;

                // Virtual processes run the 64-bit executable from Bin64Path, so they are refused
                // on a 32-bit operating system.
                if (this.ProcessType == TorlerenProcessType.Virtual && Environment.Is64BitOperatingSystem == false)
                {
                    return StartResult.NotSupportedOn32Bit;
                }

                // Both helpers throw FileNotFoundException when their executable is missing.
                if (this.ProcessType == TorlerenProcessType.OpcDA)
                {
                    startOpcDaServer();
                }
                else
                {
                    startSCADA();
                }

                // False when Process.Start returned false. In that case only InfoChanged is
                // raised, and the method still returns Success.
                if (this.AttachedProcess)
                {
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Information, "RuntimeManager"))
                    {
                        Logger.Write(string.Format("Process(Id={0}, Components={1}) successfully started.", this.ProcessID, this.ToString()), 0, System.Diagnostics.TraceEventType.Information, "RuntimeManager");
                    }
                    // The start time feeds restartAfterTime, so auto-restart can only trigger
                    // after a successful launch or attach.
                    this.startTime = this.procInfo.StartTime;
                    this.procInfo.Exited += this.processExited;
                    this.hangMonitor.Start();
                    // Stays Connecting until messages arrive. The hang timer is already running,
                    // so silence from this point on counts toward NotResponding.
                    this.ProcessStatus.State = InstanceStateEnum.Connecting;
                }
                onInfoChanged();
                return StartResult.Success;
            }
            catch (InvalidOperationException)
            {
                // ignore "Can't get process info until start is called" exception
                return StartResult.Success;
            }
            catch (FileNotFoundException)
            {
                // Also reached when the OPC DA host executable is missing; the result is still
                // NoTorleren.
                Torleren.Platform.Logging.Logger.Write("Failed to start a process as torleren could not be found", 0, System.Diagnostics.TraceEventType.Error, "RuntimeManager");
                return StartResult.NoTorleren;
            }
            catch(Exception exc)
            {
                // Only the message is logged. Version parse errors and affinity-unrelated launch
                // errors all end up here as Failed.
                Torleren.Platform.Logging.Logger.Write(exc.Message, 0, System.Diagnostics.TraceEventType.Error, "RuntimeManager");
                return StartResult.Failed;
            }
        }

        /// <summary>
        /// What happens depends on the current state. Only Starting, Running and Reloading send a
        /// shutdown message; the other active states either log or mark the process Stopped.
        /// </summary>
        public void Stop()
        {
            switch (this.status.State)
            {
                case InstanceStateEnum.Stopped:
                    return;
                
                case InstanceStateEnum.Starting:
                case InstanceStateEnum.Running:
                case InstanceStateEnum.Reloading:
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Information, "RuntimeManager"))
                    {
                        Logger.Write(string.Format("Sending stop message to process (Id={0})", this.ProcessID), 0, System.Diagnostics.TraceEventType.Information, "RuntimeManager");
                    }
                    // For example, a process still in Starting gets RestartNoNotify, while a
                    // Running or Reloading one gets Exit.
                    Torleren.PelnoVik.InterProcessComms.StopTypeEnum stopType = this.status.State == InstanceStateEnum.Starting ? StopTypeEnum.RestartNoNotify : StopTypeEnum.Exit;
                    // This path requires a session set by OnConnected. Unlike the other send
                    // methods, it does not check for one.
                    this.session.Send(new Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessage(
                        Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessageType.Shutdown, (int)stopType, string.Empty));
                    break;

                case InstanceStateEnum.Stopping:
                case InstanceStateEnum.NotResponding:
                case InstanceStateEnum.Exception:
                case InstanceStateEnum.Connecting:
                    // Without a usable channel, a live process is only logged and is not killed. A
                    // process that has already gone is marked Stopped directly.
                    if (this.ProcessRunning)
                    {
                        Logger.Write(string.Format("Failed to send stop message to process (Id={0}, State={1}).", this.ProcessID, Convert.ToInt32(this.status.State)), 0, System.Diagnostics.TraceEventType.Error, "RuntimeManager");
                    }
                    else
                    {
                        this.status.State = InstanceStateEnum.Stopped;
                    }
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Runs the same configuration checks as Start, but without the version and 32-bit checks.
        /// Success means only that a stop was requested, not that a new process is running.
        /// </summary>
        public StartResult Restart()
        {
			StartResult error = torlerenConfiguration.Error;
			if(error != StartResult.Success)
			{
				Torleren.Platform.Logging.Logger.Write(string.Format("Failed to Restart a process due to error={0}", error), 0, System.Diagnostics.TraceEventType.Error, "RuntimeManager");
                return error;
			}

            if (!torlerenConfiguration.DeploymentEnabled)
            {
                if (torlerenConfiguration.HasConfigurationChanged())
                {
                    Torleren.Platform.Logging.Logger.Write("Failed to Restart a process due to configuration changes", 0, System.Diagnostics.TraceEventType.Error, "RuntimeManager");
                    return StartResult.ConfigurationChanged;
                }
                if (torlerenConfiguration.HasProjectChanged(string.Empty))
                {
                    Torleren.Platform.Logging.Logger.Write("Failed to Restart a process due to a change to the selected project", 0, System.Diagnostics.TraceEventType.Error, "RuntimeManager");
                    return StartResult.ProjChanged;
                }
            }

            // Set before Stop, so the flag is already true when the shutdown takes effect.
            restartFlag = true;
            Stop();
            return StartResult.Success;
        }

        /// <summary>
        /// Gives the child's process id to AllowSetForegroundWindow before asking the child to
        /// restore its window. Without an Established session, the call does nothing.
        /// </summary>
        public void ShowKernel()
        {
            if (this.session != null && this.session.State == Torleren.Platform.Transport.ConnectionState.Established)
            {
                InterOpUtil.AllowSetForegroundWindow(this.ProcessID);
                this.session.Send(new Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessage(Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessageType.RestoreWindow, 1, string.Empty));
            }
        }

        /// <summary>
        /// Like ReloadRDB and NotifyNewDeploymentAvailable, this silently drops the request when no
        /// session is Established.
        /// </summary>
        public void DumpKernel()
        {
            if (this.session != null && this.session.State == Torleren.Platform.Transport.ConnectionState.Established)
            {
                this.session.Send(new Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessage(Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessageType.Dump, 1, string.Empty));
            }
        }

        public void ReloadRDB()
        {
            if (this.session != null && this.session.State == Torleren.Platform.Transport.ConnectionState.Established)
            {
                this.session.Send(new Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessage(Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessageType.ForceReLoad, 1, string.Empty));
            }
        }


        /// <summary>
        /// The restart mode travels as the message's integer field, and the deploy path as its
        /// string field.
        /// </summary>
        public void NotifyNewDeploymentAvailable(DeployRestartMode restartMode, string deployPath)
        {
            if (this.session != null && this.session.State == Torleren.Platform.Transport.ConnectionState.Established)
            {
                this.session.Send(new Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessage(Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessageType.NewDeploymentAvailable, (int)restartMode, deployPath));
            }
        }

        #endregion


        #region Handlers

        /// <summary>
        /// Both RuntimeManager message types go to the same handler. The initial properties message
        /// is then handled as if it had just been received, which may attach to the reported
        /// process.
        /// </summary>
        public void OnConnected(Torleren.Platform.Transport.SessionProxy session, Torleren.PelnoVik.PlatformMessages.ProcessInfoChangedMessage propertiesMessage)
        {
            this.session = session;

            session.RegisterReceivedMessageHandler(typeof(Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessage), RuntimeManagerMessageHandler);
            // RuntimeManagerMessageHandler casts every message to RuntimeManagerMessage, so this
            // type must be assignable to it.
            session.RegisterReceivedMessageHandler(typeof(Torleren.PelnoVik.PlatformMessages.RuntimeManagerTimestampedMessage), RuntimeManagerMessageHandler);
            session.RegisterReceivedMessageHandler(typeof(Torleren.PelnoVik.PlatformMessages.ProcessInfoChangedMessage), ProcessInfoChangedMessageHandler);
            session.Disconnected += new Torleren.Platform.Transport.SessionClientEventHandler(sessionDisconnected);
            // There is no originating task for this synthetic delivery, so null is passed.
            ProcessInfoChangedMessageHandler(session, propertiesMessage, null);
        }

        /// <summary>
        /// Because it goes through the normal handler, an exception report is also raised via
        /// InstanceMessageReceived and resets the hang timer.
        /// </summary>
        public void OnException(Torleren.Platform.Transport.SessionProxy session, Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessage exceptionMessage)
        {
            RuntimeManagerMessageHandler(session, exceptionMessage, null);
        }


        // Start a Torleren.exe process to host the passed in components.
        private void startSCADA()
        {
            // A new Process object is created on every launch. For example, args {"/a","/b"},
            // components "A,B" and cpus "2" give the arguments "/a /b /R[A,B] /C:2".
            this.procInfo = new System.Diagnostics.Process();
            this.procInfo.StartInfo.FileName = getPelnoVikPath();
            this.procInfo.StartInfo.Arguments = string.Join(" ", this.commandLineArgs);
            this.procInfo.StartInfo.Arguments += string.Format(" /R[{0}]", (ComponentString));
            this.procInfo.StartInfo.Arguments += string.Format(" /C:{0}", (cpus));
            // UseShellExecute must be false to launch the executable directly. EnableRaisingEvents
            // is needed for Exited to fire.
            this.procInfo.StartInfo.UseShellExecute = false;
            this.procInfo.EnableRaisingEvents = true;

            // The HostManager has a wacko CPU/Processor Affinity check that we must work around so
            // we temporarily set the HostManager's Affinity (if possible) so we can then set the
            // spawned process's CPU affinity as we now must do manually in .Net 4.5.
            System.IntPtr origHostManagerAffinity;
            try
            {
                origHostManagerAffinity = System.Diagnostics.Process.GetCurrentProcess().ProcessorAffinity;
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                string warnMsg = String.Format("Unable to get Processor Affinity of current process: {0}", e.Message);
                Logger.Write(warnMsg, 0, System.Diagnostics.TraceEventType.Warning, "RuntimeManager");
                // A zero mask marks the affinity as unknown, which skips both the temporary change
                // and the restore.
                origHostManagerAffinity = new System.IntPtr(0);
            }

            if (origHostManagerAffinity != new System.IntPtr(0))
            {
                // The cpus variable takes form of either "10:11" or "10" where "10:11" means
                // "cpus between processor number 10 up to and including 11"
                int SCADAProcAffinityMask = CPUAffinityHelper.CPUsToProcessorAffinityMask(this.cpus);

                // Set our affinity which we'll set back after spawning out child (which the OS might complain
                // about if it's > our affinity as all these CPU Affinity issues are dumb).
                try
                {
                    // A Windows child process inherits its parent's affinity when it is created,
                    // so this temporary mask is what carries the cpus setting to the child. If
                    // setting it fails, the child gets the manager's current affinity.
                    System.Diagnostics.Process.GetCurrentProcess().ProcessorAffinity = new System.IntPtr(SCADAProcAffinityMask);
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    string warnMsg = String.Format("Unable to set Processor Affinity to CPU number(s) {0} for Torleren Process ({1}): {2}", this.cpus, this.ToString(), e.Message);
                    Logger.Write(warnMsg, 0, System.Diagnostics.TraceEventType.Warning, "RuntimeManager");
                }
            }

            // When Start returns false, procInfo is cleared so AttachedProcess reports false to
            // the caller.
            if (!this.procInfo.Start())
            {
                this.procInfo = null;
            }

            // Restore the Runtime Manager's Processor Affinity back to what it was before
            // we began.
            if (origHostManagerAffinity != new System.IntPtr(0))
            {
                try
                {
                    // Runs whether or not the child was started, as long as the original mask was
                    // read.
                    System.Diagnostics.Process.GetCurrentProcess().ProcessorAffinity = origHostManagerAffinity;
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    string warnMsg = String.Format("Unable to set Processor Affinity to {0}: {1}", origHostManagerAffinity, e.Message);
                    Logger.Write(warnMsg, 0, System.Diagnostics.TraceEventType.Warning, "RuntimeManager");
                }
            }
        }

        // Start the OPC DA Server host process to run the OPC DA Server components.
        private void startOpcDaServer()
        {
            // Uses the same argument layout as the main executable but changes no affinity. Here
            // the cpus value reaches the child only as /C:.
            this.procInfo = new System.Diagnostics.Process();
            this.procInfo.StartInfo.FileName = getOpcDaServerPath();
            this.procInfo.StartInfo.Arguments = string.Join(" ", this.commandLineArgs);
            this.procInfo.StartInfo.Arguments += string.Format(" /R[{0}]", (ComponentString));
            this.procInfo.StartInfo.Arguments += string.Format(" /C:{0}", (cpus));
            this.procInfo.StartInfo.UseShellExecute = false;
            this.procInfo.EnableRaisingEvents = true;

            if (!this.procInfo.Start())
            {
                this.procInfo = null;
            }
        }


        /// <summary>
        /// A RuntimeRestart message triggers Restart and ignores its result. A Shutdown message may
        /// trigger Stop. Every message, including these two, is then raised through
        /// InstanceMessageReceived.
        /// </summary>
        private void RuntimeManagerMessageHandler(Torleren.Platform.Transport.SessionProxy sender, Torleren.Platform.Transport.IMessage message, ITask originatingTask)
        {
            Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessage msg = (Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessage)message;
            if (msg.Type == (Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessageType.RuntimeRestart))
            {
				Restart();
            }
            else if (msg.Type == (Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessageType.Shutdown))
            {
                ShutdownModes shutdownFlag = (ShutdownModes)msg.IntField;
                // This is an equality test against the combined value, so Stop runs only when
                // exactly these two flags are set; Abort alone, for example, does not match.
                if (shutdownFlag == (ShutdownModes.ShutdownModeAbort |
                                      ShutdownModes.ShutdownModeExitWithoutHostManagerTerminate))
                {
                    Stop();
                }
            }

            // Raised after the handling above, so HangMonitor treats every registered message type
            // as a sign of life.
            if (this.InstanceMessageReceived != null)
            {
                this.InstanceMessageReceived(sender, message, originatingTask);
            }
        }

        /// <summary>
        /// Re-attaches when nothing is running or when the reported process id differs from the
        /// current one, then copies the demo-mode flag.
        /// </summary>
        private void ProcessInfoChangedMessageHandler(Torleren.Platform.Transport.SessionProxy sender, Torleren.Platform.Transport.IMessage message, ITask originatingTask)
        {
            Torleren.PelnoVik.PlatformMessages.ProcessInfoChangedMessage propertiesMessage = (Torleren.PelnoVik.PlatformMessages.ProcessInfoChangedMessage)message;
            if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Information, "RuntimeManager"))
            {
                Logger.Write(string.Format("Process(Id={0}, Components={1}) received ProcessProperties message.", this.ProcessID, this.ToString()), 0, System.Diagnostics.TraceEventType.Information, "RuntimeManager");
            }

            // Only attach if its a different process
            if (!this.ProcessRunning || this.ProcessID != propertiesMessage.ProcessInfo.ProcessId)
            {
                attachToProcess(propertiesMessage.ProcessInfo.ProcessId);  // User may come in at any time and connect with runtimemgr - just attach
            }

            // Demo mode suppresses auto-restart in autoRestart.
            this.ProcessStatus.InDemoMode = propertiesMessage.ProcessInfo.InDemoMode;
        }

        /// <summary>
        /// Process.Exited is raised on a thread-pool thread. The work is therefore queued so that
        /// state changes happen on the task queue.
        /// </summary>
        private void procInfoExited(object sender, EventArgs e)
        {
            Task task = new Task(taskQueue, delegate(Task t)
            {
                // The sender check ignores an exit from a Process object that has already been
                // replaced by attachToProcess or by a new launch.
                if (this.AttachedProcess && ReferenceEquals(sender, this.procInfo))
                {
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Information, "RuntimeManager"))
                    {
                        Logger.Write(string.Format("Process(Id={0}, Components={1}) has exited", this.ProcessID, this.ToString()), 0, System.Diagnostics.TraceEventType.Information, "RuntimeManager");
                    }
                    // The handler is removed before the reference is dropped. setProcessStopped
                    // then stops the hang timer, and InfoChanged reports the change.
                    this.procInfo.Exited -= this.processExited;
                    this.procInfo = null;
                    setProcessStopped();
                    onInfoChanged();
                }
                return;
            });
            task.Enqueue();
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Stops hang monitoring and moves the state to Stopped. An Exception state is kept so that
        /// it stays visible.
        /// </summary>
        private void setProcessStopped()
        {
            this.hangMonitor.Stop();
            if (this.status.State != InstanceStateEnum.Exception)
            {
                this.status.State = InstanceStateEnum.Stopped;
            }
        }

        /// <summary>
        /// Requires an abnormal or exception exit, no user shutdown, no demo mode, and enough run
        /// time, followed by an unchanged configuration and project and a compiled project. For
        /// example, with a 5-minute trigger, a process that ran 10 minutes before crashing
        /// qualifies; one that ran 2 minutes does not.
        /// </summary>
        private bool autoRestart()
        {
            bool restart = false;

            if (this.status.AbnormalExit || this.status.ExceptionExit)
            {
                // If user initiated a system shutdown, we should not auto-restart or during a Demo
                // No message from process could also be an exception so check again
                if (!this.SystemShutdownFlag && !status.InDemoMode && restartAfterTime())
                {
                    // if no config/project change
                    restart = !torlerenConfiguration.HasConfigurationChanged() && !torlerenConfiguration.HasProjectChanged("") && torlerenConfiguration.Compiled;
                }
            }

            return(restart);
        }

        private bool restartAfterTime()
        {
            // A trigger of MinValue disables auto-restart, and an unknown StartTime also gives
            // false. The elapsed time must be strictly greater than the trigger.
            return (torlerenConfiguration.AutoRestartTrigger != TimeSpan.MinValue && this.StartTime != DateTime.MinValue && DateTime.Now - this.StartTime > torlerenConfiguration.AutoRestartTrigger);
        }


        private String getPelnoVikPath()
        {
            // Virtual processes run the 64-bit Torleren.exe from Bin64Path; all other process
            // types use Torleren32.exe from BinPath.
            String processPath = (this.ProcessType == TorlerenProcessType.Virtual) ? Path.Combine(this.Bin64Path, "Torleren.exe") : Path.Combine(this.BinPath, "Torleren32.exe");

            if (!File.Exists(processPath))
            {
                // Start catches FileNotFoundException and turns it into StartResult.NoTorleren.
                throw new FileNotFoundException("PelnoVik executable not found", processPath);
            }
            return processPath;
        }

        private String getOpcDaServerPath()
        {
            // The OPC DA host is always taken from BinPath, whatever the process type.
            String processPath = Path.Combine(this.BinPath, OPCDA_SERVER_EXE);

            if (!File.Exists(processPath))
            {
                throw new FileNotFoundException("OPC DA Server executable not found", processPath);
            }
            return processPath;
        }

        /// <summary>
        /// A pid of 0 is ignored entirely. Otherwise the Exited handler is moved from the old
        /// Process to the new one, hang monitoring starts, and the state becomes Connecting.
        /// </summary>
        private void attachToProcess(int pid)
        {
            if (pid != 0)
            {
                try
                {
                    // The handler is unhooked first, so that a later exit of the replaced process
                    // does not reach procInfoExited through it.
                    if (this.procInfo != null)
                    {
                        this.procInfo.Exited -= this.processExited;
                    }
                    this.procInfo = System.Diagnostics.Process.GetProcessById(pid);
                    this.procInfo.EnableRaisingEvents = true;
                    this.procInfo.Exited += this.processExited;
                    this.projectName = string.Empty;
                    this.startTime = this.procInfo.StartTime;

                    // Does nothing if monitoring is already on, so re-attaching does not reset the
                    // retry count.
                    this.hangMonitor.Start();
                    this.ProcessStatus.State = InstanceStateEnum.Connecting;
                    onInfoChanged();

                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Information, "RuntimeManager"))
                    {
                        Logger.Write(string.Format("Process(Id={0}, Components={1}) successfully attached.", pid, this.ToString()), 0, System.Diagnostics.TraceEventType.Information, "RuntimeManager");
                    }
                }
                catch (Exception e)
                {
                    Logger.Write(string.Format("Process(Id={0}, Components={1}) failed to attach due to the following exception:", pid, this.ToString()), 0, System.Diagnostics.TraceEventType.Error, "RuntimeManager");
                    Logger.Write(e, 0, System.Diagnostics.TraceEventType.Error, "RuntimeManager");
                    // GetProcessById throws when no process has that id. The object then ends up
                    // unattached with an unknown start time, but the state is left as it was.
                    this.procInfo = null;
                    this.startTime = DateTime.MinValue;
                    onInfoChanged();
                }
            }
        }

        /// <summary>
        /// Raised synchronously on the caller's thread.
        /// </summary>
        private void onInfoChanged()
        {
            if (this.InfoChanged != null)
            {
                this.InfoChanged(this, EventArgs.Empty);
            }
        }

        #endregion


        #region Session Callbacks

        /// <summary>
        /// Detaches the session and removes its handlers, then picks the state. Exception is kept;
        /// an attached process waits in Connecting unless it is already Stopping or Stopped; with
        /// no process attached, the state becomes Stopped.
        /// </summary>
        private void sessionDisconnected(Torleren.Platform.Transport.SessionProxy sender)
        {
            if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Information, "RuntimeManager"))
            {
                Logger.Write(string.Format("Process(Id={0}, Components={1}) session has disconnected", this.ProcessID, this.ToString()), 0, System.Diagnostics.TraceEventType.Information, "RuntimeManager");
            }

            sender.Detach();
            sender.UnregisterReceivedMessageHandler(typeof(Torleren.PelnoVik.PlatformMessages.RuntimeManagerMessage));
            sender.UnregisterReceivedMessageHandler(typeof(Torleren.PelnoVik.PlatformMessages.ProcessInfoChangedMessage));
            // Removing a new delegate instance works because delegate equality compares the target
            // and the method.
            sender.Disconnected -= new Torleren.Platform.Transport.SessionClientEventHandler(sessionDisconnected);
            this.session = null;

            if (this.ProcessStatus.State != InstanceStateEnum.Exception)
            {
                if (this.AttachedProcess)
                {
                    if (this.ProcessStatus.State != InstanceStateEnum.Stopping && this.ProcessStatus.State != InstanceStateEnum.Stopped)
                    {
                        this.ProcessStatus.State = InstanceStateEnum.Connecting;
                    }
                }
                else
                {
                    this.ProcessStatus.State = InstanceStateEnum.Stopped;
                }
            }
        }

        #endregion





        #region Helper Classes

        /// <summary>
        /// Watches the message flow of one process. The timer fires once per timeout period, and
        /// each silent tick increments retry until it reaches NotRespondingRetries; the next tick
        /// sets NotResponding and remembers the previous state. For example, with 2 retries, the
        /// third silent period sets NotResponding. Any message resets the count and the timer, and
        /// restores the saved state.
        /// </summary>
        protected class HangMonitor
        {
            #region Private member
            private TorlerenProcess process;
            private int retry;


            private InstanceStateEnum previousState;
            /// <summary>
            /// Makes Start and Stop safe to call repeatedly, so the subscription and the timer are
            /// created only once.
            /// </summary>
            private bool monitoring;
            private ITaskQueue taskQueue;
            private TimerTask timerTask;
            private int messageTimeout;
            #endregion

            #region Construction
            public HangMonitor(TorlerenProcess process, ITaskQueue taskQueue, int messageTimeout)
            {
                this.process = process;
                this.taskQueue = taskQueue;
                this.retry = 0;
                this.messageTimeout = messageTimeout;
            }
            #endregion


            public InstanceStateEnum PreviousState
            {
                get { return this.previousState; }
            }
            public int Retry
            {
                get { return this.retry; }
            }
            public int MessageTimeout
            {
                get { return this.messageTimeout; }
            }

            public void Start()
            {
                if(!this.monitoring)
                {
                    this.monitoring = true;
                    this.retry      = 0;
                    this.process.InstanceMessageReceived   += new Torleren.Platform.Transport.ReceivedMessageHandler(instanceMessageReceived);
                    // The first tick comes one full timeout after the start, and then one every
                    // timeout period.
                    this.timerTask  = new TimerTask(this.messageTimeout, this.messageTimeout, this.taskQueue, timerElapsed);
                }
            }

            public void Stop()
            {
                if(this.monitoring)
                {
                    this.monitoring = false;
                    this.process.InstanceMessageReceived   -= new Torleren.Platform.Transport.ReceivedMessageHandler(instanceMessageReceived);
                    this.timerTask.Dispose();
                    this.timerTask  = null;
                }
            }



            //
            // Private Methods
            //

            private void instanceMessageReceived(Torleren.Platform.Transport.SessionProxy sender, Torleren.Platform.Transport.IMessage message, ITask originatingTask)
            {
                // Restarting the timer means the next tick is a full timeout away from the last
                // message.
                this.retry                  = 0;
                this.timerTask.Change(this.messageTimeout, this.messageTimeout);
                // The state is restored only from NotResponding, so any state change made
                // elsewhere in the meantime is not overwritten.
                if (this.process.ProcessStatus.State == InstanceStateEnum.NotResponding)
                {
                    this.process.ProcessStatus.State = this.previousState;
                }
                if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Information, "RuntimeManager"))
                {
                    Logger.Write(string.Format("HangMonitor::instanceMessageReceived() PID={0}:{1}; State={2}", this.process.ProcessID.ToString(), this.process.ComponentString, processStateToString(this.process.ProcessStatus.State)), 0, System.Diagnostics.TraceEventType.Information, "RuntimeManager");
                }
            }


            /// <summary>
            /// Only active states count toward a hang. Once NotResponding is set, further ticks do
            /// nothing until a message arrives.
            /// </summary>
            private void timerElapsed(Task timerTask)
            {
                switch (this.process.ProcessStatus.State)
                {
                    case InstanceStateEnum.Starting:
                    case InstanceStateEnum.Running:
                    case InstanceStateEnum.Connecting:
                    case InstanceStateEnum.Reloading:
                    case InstanceStateEnum.Stopping:
                        if (this.retry < this.process.NotRespondingRetries)
                        {
                            Logger.Write(string.Format("HangMonitor::timerElapsed() PID={0}:{1}; Retry={2}", this.process.ProcessID.ToString(), this.process.ComponentString, this.retry.ToString()), 0, System.Diagnostics.TraceEventType.Error, "RuntimeManager");
                            this.retry++;
                        }
                        else
                        {
                            // The state is saved before it is overwritten, so
                            // instanceMessageReceived can put it back.
                            this.previousState = this.process.ProcessStatus.State;
                            this.process.ProcessStatus.State = InstanceStateEnum.NotResponding;
                            Logger.Write(string.Format("HangMonitor::timerElapsed() PID={0}:{1}; State={2}", this.process.ProcessID.ToString(), this.process.ComponentString, processStateToString(this.process.ProcessStatus.State)), 0, System.Diagnostics.TraceEventType.Error, "RuntimeManager");
                        }
                        break;

                    case InstanceStateEnum.Stopped:
                    case InstanceStateEnum.NotResponding:
                    case InstanceStateEnum.Exception:
                        break;
                    
                    default:
                        // Any state value not listed throws on the task queue thread.
                        throw new ArgumentOutOfRangeException();
                }
            }

            /// <summary>
            /// Used only for log text. Unknown values give "???" instead of throwing.
            /// </summary>
            private string processStateToString(InstanceStateEnum state) 
            {
                string stateString = string.Empty;

                switch(state)
                {
                    case InstanceStateEnum.Stopped:
                        stateString = "Stopped";
                        break;
                    case InstanceStateEnum.Starting:
                        stateString = "Starting";
                        break;
                    case InstanceStateEnum.Running:
                        stateString = "Running";
                        break;
                    case InstanceStateEnum.NotResponding:
                        stateString = "Not Responding";
                        break;
                    case InstanceStateEnum.Stopping:
                        stateString = "Stopping";
                        break;
                    case InstanceStateEnum.Reloading:
                        stateString = "Reloading";
                        break;
                    case InstanceStateEnum.Exception:
                        stateString = "Exception";
                        break;
                    case InstanceStateEnum.Connecting:
                        stateString = "Connecting";
                        break;
                    default:
                        stateString = "???";
                        break;
                }

                return stateString;
            }
        };

        #endregion
    }
}
