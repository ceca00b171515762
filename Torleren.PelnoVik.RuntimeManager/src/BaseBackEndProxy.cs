using System;
using System.Diagnostics;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;
using Torleren.PelnoVik.PlatformMessages;
using Torleren.Platform.Tasks.Diagnostics;

namespace Torleren.PelnoVik.RuntimeManager
{
    /// <summary>
    /// Proxy object for communicating with out of process back end.
    /// </summary>
    public abstract class BaseBackEndProxy : SessionProxy, IBackEndProxy
    {
        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public BaseBackEndProxy(string processString, ITorlerenConfiguration torlerenConfiguration,
                                   ITaskQueue taskQueue, ITaskQueue sessionHostTaskQueue,
                                   IDiagnosticService diagnostics, ISecureStreamConfigurationFactory configFactory) :
            base(new SessionHost("RuntimeManager", sessionHostTaskQueue,
                                   (MessageVersion)InterProcessComms.InterOpUtil.DllGetProdFullVersion(), diagnostics), taskQueue)
        {
            _torlerenConfiguration = torlerenConfiguration;
            _processString = processString;

            // This named pipe is the only transport added here, and it is the channel used to
            // reach the back-end service.
            var clientTransport = new NamedPipeTransport(sessionHostTaskQueue, "QuariLix.RuntimeManager",
                                                           "RuntimeManager", diagnostics, configFactory);
            Session.AddTransport(clientTransport, true);
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised when the application requests that the process list be updated.
        /// </summary>
        public event ProcessListChangedEventHandler ProcessListChanged;

        /// <summary>
        /// Raised when a process item's state has changed.
        /// </summary>
        public event ProcessInfoEventHandler ProcessStateChanged;

        /// <summary>
        /// Raised when the process item has changed properties.
        /// </summary>
        public event ProcessInfoEventHandler ProcessInfoChanged;

        /// <summary>
        /// Raised when the application state has changed.
        /// </summary>
        public event StateChangedEventHandler ManagerStateChanged;

        /// <summary>
        /// Raised when the read to exit status changes.
        /// </summary>
        public event ReadyToExitChangedEventHandler ReadyToExitChanged;

        /// <summary>
        /// Raised when the an asynchronous request has completed.
        /// </summary>
        public event ProcessInfoAsyncRequestCompletedHandler AsyncRequestCompleted;

        /// <summary>
        /// Raised when the there is a new deployment available to load
        /// </summary>
        public event NewDeploymentAvailableEventHandler NewDeploymentAvailable;

        /// <summary>
        /// Raised when a new deployment is loaded.
        /// </summary>
        public event NewDeploymentLoadedEventHandler NewDeploymentLoaded;

        /// <summary>
        /// Raised when the allow exit is changed.
        /// </summary>
        public event AllowExitChangedEventHandler AllowExitChanged;

        /// <summary>
        /// Raised when the running project name is changed.
        /// </summary>
        public event ProjectNameChangedEventHandler RunningProjectNameChanged;

        /// <summary>
        /// Raised when the running project version is changed.
        /// </summary>
        public event ProjectVersionChangedEventHandler RunningProjectVersionChanged;

        /// <summary>
        /// Raised when the running profile name is changed.
        /// </summary>
        public event ProfileNameChangedEventHandler ProfileNameChanged;

        /// <summary>
        /// Raised when the deployment enabled is changed.
        /// </summary>
        public event DeploymentEnabledChangedEventHandler DeploymentEnabledChanged;

        /// <summary>
        /// Raised when the runtime deployment folder is changed.
        /// </summary>
        public event DeploymentFolderChangedEventHandler DeploymentFolderChanged;

        /// <summary>
        /// Raised when the security mode is changed.
        /// </summary>
        public event ConfiguredSecurityModeChangedEventHandler ConfiguredSecurityModeChanged;

        /// <summary>
        /// Raised when the ability to start the runtime is changed.
        /// </summary>
        public event CanStartRuntimeChangedEventHandler CanStartRuntimeChanged;
        public event KernelMessageReceivedHandler KernelMessageReceived;

        #endregion

        #region Fields

        private bool _initialised;
        private bool _systemShutdownFlag;
        private bool _restartAllFlag;
        private bool _cancellingAll;
        protected readonly ITorlerenConfiguration _torlerenConfiguration;
        private InstanceStateEnum _managerState = InstanceStateEnum.PROCESSMGRSTATE_NONE;
        private string _runningProjectName = string.Empty;
        private string _runningProjectVersion = string.Empty;
        private string _profileName = string.Empty;
        private bool _deploymentEnabled;
        private string _deploymentFolder = string.Empty;
        private int _configuredSecurityMode;
        private string _processString;
        protected string _displayClientProjectPath = string.Empty;
        private bool _canStartRuntime = true;

        #endregion

        #region Properties

        public ITorlerenConfiguration TorlerenConfiguration => _torlerenConfiguration;
        public abstract bool AllowExit { get; }
        public abstract bool ReadyToExit { get; }

        /// <summary>
        /// Indicates whether a system shutdown or restart all is in progress
        /// </summary>
        public bool SystemShutdownFlag => _systemShutdownFlag;

        /// <summary>
        /// Indicates whether a restart all is in progress
        /// </summary>
        public bool RestartAllFlag => _restartAllFlag;

        /// <summary>
        /// Indicates they user has clicked the cancel "All" button
        /// </summary>
        public bool CancellingAll
        {
            get { return _cancellingAll; }
            set { _cancellingAll = value; }
        }

        /// <summary>
        /// Gets or sets the manager state.
        /// </summary>
        public InstanceStateEnum ManagerState
        {
            get { return _managerState; }
            set
            {
                if (_managerState != value)
                {
                    _managerState = value;
                    ManagerStateChanged?.Invoke(_managerState);
                }
            }
        }

        /// <summary>
        /// The currently running Project Name
        /// </summary>
        public string RunningProjectName
        {
            get { return _runningProjectName; }
            set
            {
                // The comparison ignores case, so a change of case alone keeps the old value and
                // raises no event.
                if (string.Compare(_runningProjectName, value, true) != 0)
                {
                    _runningProjectName = value;
                    RunningProjectNameChanged?.Invoke(_runningProjectName);
                }
            }
        }

        /// <summary>
        /// The currently running Project Version
        /// </summary>
        public string RunningProjectVersion
        {
            get { return _runningProjectVersion; }
            set
            {
                if (string.Compare(_runningProjectVersion, value, true) != 0)
                {
                    _runningProjectVersion = value;
                    RunningProjectVersionChanged?.Invoke(_runningProjectVersion);
                }
            }
        }

        /// <summary>
        /// The currently running Profile
        /// </summary>
        public string ProfileName
        {
            get { return _profileName; }
            set
            {
                if (string.Compare(_profileName, value, true) != 0)
                {
                    _profileName = value;
                    ProfileNameChanged?.Invoke(_profileName);
                }
            }
        }

        /// <summary>
        /// Indicates whether deployment is enabled or not.
        /// </summary>
        public bool DeploymentEnabled
        {
            get { return _deploymentEnabled; }
            set
            {
                if (_deploymentEnabled != value)
                {
                    _deploymentEnabled = value;
                    DeploymentEnabledChanged?.Invoke(_deploymentEnabled);
                }
            }
        }

        /// <summary>
        /// The currently running runtime deployment folder
        /// </summary>
        public string DeploymentFolder
        {
            get { return _deploymentFolder; }
            set
            {
                // Unlike the name properties, this comparison is case sensitive.
                if (_deploymentFolder != value)
                {
                    _deploymentFolder = value;
                    DeploymentFolderChanged?.Invoke(_deploymentFolder);
                }
            }
        }

        /// <summary>
        /// The configured security mode
        /// </summary>
        public int ConfiguredSecurityMode
        {
            get { return _configuredSecurityMode; }
            set
            {
                if (_configuredSecurityMode != value)
                {
                    _configuredSecurityMode = value;
                    // When the runtime cannot be started, the new mode is still stored, but
                    // subscribers are not told about it.
                    if (ConfiguredSecurityModeChanged != null && CanStartRuntime)
                    {
                        ConfiguredSecurityModeChanged(_configuredSecurityMode);
                    }
                }
            }
        }

        /// <summary>
        /// Specifies whether the runtime on the computer can be started i.e. not disabled by a policy
        /// </summary>
        public bool CanStartRuntime
        {
            get { return _canStartRuntime; }
            set
            {
                if (_canStartRuntime != value)
                {
                    _canStartRuntime = value;
                    CanStartRuntimeChanged?.Invoke(_canStartRuntime);
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Initialises the backend proxy.
        /// </summary>
        public virtual StartResult Initialise()
        {
            // Resetting to NONE raises ManagerStateChanged only if the state was something else
            // before.
            ManagerState = InstanceStateEnum.PROCESSMGRSTATE_NONE;

            // Handlers and the dispatcher must be attached before the session starts, so no early
            // Connected event or message is missed.
            Attach();

            // The start is only queued; the connection comes up later, so the Success result does
            // not mean the proxy is connected.
            Session.Start().Enqueue();
            _initialised = true;
            return StartResult.Success;
        }

        /// <summary>
        /// Stops back end processing.
        /// </summary>
        public virtual void Stop(string processComponentString)
        {
            Send(new RuntimeManagerMessage(RuntimeManagerMessageType.Stop, 0, processComponentString));
        }

        /// <summary>
        /// Initiate the starting of the mangement layer back end.
        /// If startup of the section is possible, a time consuming process may be initiated.
        /// If the majority of the start up process is a background task, the Initialised state will be flagged true on
        /// the return of this method.
        /// </summary>
        /// <param name="processComponentString">Incomplete process component string to start</param>
        /// <param name="callback">calback on completion</param>
        /// <returns>True is startup can begin</returns>
        public virtual StartResult BeginStart(string processComponentString, AsyncCallback callback)
        {
            // Checked first, so a disconnected proxy fails at once and no task is created. The
            // callback is not called in that case.
            if (State != ConnectionState.Connected)
            {
                return StartResult.Failed_CouldNotCommunicateWithBackEnd;
            }

            // The task body does nothing; it exists only to carry the start result back, and it
            // finishes only when Complete is called on it.
            var startCRMTask = new Task<StartResult>(t => { });
            // Without manual completion the task would finish before any reply arrived, and the
            // callback would report the default Prop1 value instead of what the back end sent.
            startCRMTask.CompleteManually = true;
            // The callback runs on TaskQueue once the acknowledgement handler has set Prop1 and
            // completed the task, so the caller sees the back end's own result.
            startCRMTask.Completed.Register(TaskQueue, (t) => callback(new StartAsyncResult(startCRMTask.Prop1)));

            // The failure delegate lets the callback still run, with a communication failure, when
            // the request cannot be delivered. The early return value only says that the request
            // was sent.
            SendAsyncRequest(new RuntimeManagerAsyncMessage(NextMessageId(), RuntimeManagerMessageType.Start, 0, processComponentString),
              startCRMTask, t => callback(new StartAsyncResult(StartResult.Failed_CouldNotCommunicateWithBackEnd)));

            return StartResult.Success;
        }

        /// <summary>
        /// Check to see if the ProcessManager is initialised to start communication.
        /// </summary>
        /// <returns>Flag on whether the initialisation was successful</returns>
        public virtual StartResult EndStart(IAsyncResult asyncResult)
        {
            return ((StartAsyncResult)asyncResult).Result;
        }

        /// <summary>
        /// Sends a message to the backend proxy to show the Torleren Kernal
        /// </summary>
        /// <param name="processComponentString">Incomplete process component string to start</param>
        public virtual void ShowKernel(string processComponentString)
        {
            Send(new RuntimeManagerMessage(RuntimeManagerMessageType.ShowKernel, 0, processComponentString));
        }

        /// <summary>
        /// Initiate the restarting of the mangement layer back end.
        /// If restart of the section is possible, a time consuming process may be initiated.
        /// If the majority of the restart process is a background task, the Initialised state will be flagged true on
        /// the return of this method.
        /// </summary>
        /// <param name="processComponentString">Incomplete process component string to start</param>
        /// <param name="callback">calback on completion</param>
        /// <returns>True is startup can begin</returns>
        public virtual StartResult BeginRestart(string processComponentString, AsyncCallback callback)
        {
            if (State != ConnectionState.Connected)
            {
                return StartResult.Failed_CouldNotCommunicateWithBackEnd;
            }

            // Same pattern as BeginStart: the task is completed manually by the acknowledgement
            // handler, which carries the result in Prop1.
            var startCRMTask = new Task<StartResult>(t => { });
            startCRMTask.CompleteManually = true;
            startCRMTask.Completed.Register(TaskQueue, (t) => callback(new StartAsyncResult(startCRMTask.Prop1)));

            SendAsyncRequest(new RuntimeManagerAsyncMessage(NextMessageId(), RuntimeManagerMessageType.Restart, 0, processComponentString),
              startCRMTask, t => callback(new StartAsyncResult(StartResult.Failed_CouldNotCommunicateWithBackEnd)));

            return StartResult.Success;
        }

        /// <summary>
        /// Check to see if the ProcessManager is initialised to start communication.
        /// </summary>
        /// <param name="asyncResult"></param>
        /// <returns>Flag on whether the initialisation was successful</returns>
        public virtual StartResult EndRestart(IAsyncResult asyncResult)
        {
            return ((StartAsyncResult)asyncResult).Result;
        }

        /// <summary>
        /// Send reload request to backend.
        /// </summary>
        public virtual void ReloadRDB(string processComponentString)
        {
            Send(new RuntimeManagerMessage(RuntimeManagerMessageType.Reload, 0, processComponentString));
        }

        /// <summary>
        /// Send request to dump the process.
        /// </summary>
        public virtual void DumpKernel(string processComponentString)
        {
            Send(new RuntimeManagerMessage(RuntimeManagerMessageType.Dump, 0, processComponentString));
        }

        /// <summary>
        /// Sends a message to the back end to start the process of shutdown or restart.
        /// </summary>
        /// <param name="nShutdownMode">Method of shutdown take. Shutdown or Restart.</param>
        /// <returns> status result.</returns>
        public virtual StartResult StartShutdown(ShutdownModes nShutdownMode)
        {
            if (State != ConnectionState.Connected)
            {
                return StartResult.Failed_CouldNotCommunicateWithBackEnd;
            }

            // Both flags are set before the message is sent. A later properties message from the
            // back end overwrites the shutdown flag, but the restart flag is left as it is.
            _restartAllFlag = nShutdownMode == ShutdownModes.Restart;
            _systemShutdownFlag = true;
            // The shutdown mode travels in the integer field, and no process component string is
            // sent.
            Send(new RuntimeManagerMessage(RuntimeManagerMessageType.StartShutdown, (int)nShutdownMode, string.Empty));
            return StartResult.Success;
        }

        /// <summary>
        /// Initiate the starting of the mangement layer back end.
        /// If startup of the section is possible, a time consuming process may be initiated.
        /// If the majority of the start up process is a background task, the Initialised state will be flagged true on
        /// the return of this method.
        /// </summary>
        /// <param name="forceRunOnStartup">Indicates that run on startup should be ignored</param>
        /// <param name="buttonAllClicked">Indicates that the all button was clicked (individual processes unchecked)</param>
        /// <param name="callback">calback on completion</param>
        /// <returns>True is startup can begin</returns>
        public virtual StartResult BeginStartCRM(bool forceRunOnStartup, bool buttonAllClicked, bool startupNextInstance, AsyncCallback callback)
        {
            if (!CanStartRuntime)
            {
                return StartResult.Failed_CannotStartRuntime;
            }

            // A configuration that is initialised but not compiled means no project can be run. An
            // uninitialised configuration passes this check.
            if (_torlerenConfiguration.Initialised && !_torlerenConfiguration.Compiled)
            {
                return StartResult.Failed_NoProjectSelected;
            }

            // The reset runs before StartAllProcesses and StartOpcDaProcess are read, so the check
            // below uses fresh values.
            _torlerenConfiguration.ResetConfiguration(false);

            // Unless the caller forces it or the All button was clicked, a start goes ahead only
            // if the configuration asks for all processes or the OPC DA process.
            if (!forceRunOnStartup && !buttonAllClicked && _torlerenConfiguration.StartAllProcesses == false && _torlerenConfiguration.StartOpcDaProcess == false)
            {
                return StartResult.Failed_NotStartingAllProcesses;
            }

            // The connection is checked last, so policy, project and configuration failures are
            // reported even while disconnected.
            if (State != ConnectionState.Connected)
            {
                return StartResult.Failed_CouldNotCommunicateWithBackEnd;
            }

            // The acknowledgement handler completes this task and fills Prop1 with the result from
            // the back end.
            var startCRMTask = new Task<StartResult>(t => { });
            startCRMTask.CompleteManually = true;
            startCRMTask.Completed.Register(TaskQueue, (t) => callback(new StartAsyncResult(startCRMTask.Prop1)));

            // The display client project path is sent with the request. Subclasses can set it
            // through the protected field.
            SendAsyncRequest(new RuntimeManagerStartCRMMessage(NextMessageId(), forceRunOnStartup, buttonAllClicked, startupNextInstance, _displayClientProjectPath),
              startCRMTask, t => callback(new StartAsyncResult(StartResult.Failed_CouldNotCommunicateWithBackEnd)));

            return StartResult.Success;
        }

        /// <summary>
        /// Check to see if the ProcessManager is initialised to start communication.
        /// </summary>
        /// <returns>Flag on whether the initialisation was successful</returns>
        public virtual StartResult EndStartCRM(IAsyncResult asyncResult)
        {
            return ((StartAsyncResult)asyncResult).Result;
        }

        #endregion

        #region Abstract or virtual methods

        public abstract StartResult BeginStartDisplayClient(bool applicationIsStartingUp, AsyncCallback callback);
        public abstract StartResult RestartDisplayClient(bool applicationIsStartingUp, AsyncCallback callback);
        public abstract StartResult EndStartDisplayClient(IAsyncResult asyncResult);

        #endregion

        #region SessionProxy Interface

        /// <summary>
        /// Attaches the session event handlers and the message dispatcher.
        /// </summary>
        public override void Attach()
        {
            Connected += SessionProxyConnectedHandler;
            Disconnected += SessionProxyDisconnectedHandler;

            RegisterMessageDispatcher(this, _messageDispatcher);

            base.Attach();
        }

        /// <summary>
        /// Detaches the session event handlers and the message dispatcher.
        /// </summary>
        public override void Detach()
        {
            Connected -= SessionProxyConnectedHandler;
            Disconnected -= SessionProxyDisconnectedHandler;

            UnRegisterMessageDispatcher(_messageDispatcher);

            base.Detach();
        }

        #endregion

        #region Connected Events

        private void SessionProxyConnectedHandler(SessionProxy sender)
        {
            // On every connection, this process announces its id and process string, so the back
            // end knows which client has joined.
            Send(new ProcessInfoChangedMessage(new TorlerenProcessInfo(Process.GetCurrentProcess().Id, _processString, false)));
        }

        private void SessionProxyDisconnectedHandler(SessionProxy sender)
        {
            // When the session drops, the state goes back to NONE, which raises
            // ManagerStateChanged if the state was something else.
            ManagerState = InstanceStateEnum.PROCESSMGRSTATE_NONE;
        }

        #endregion

        #region Received message handlers

        #region Methods

        protected void OnAllowExitChanged()
        {
            AllowExitChanged?.Invoke();
        }
        protected void OnReadyToExitChanged()
        {
            ReadyToExitChanged?.Invoke();
        }

        #endregion

        [MessageHandler(typeof(RuntimeManagerMessage))]
        void RuntimeManagerMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var msg = (RuntimeManagerMessage)message;

            switch (msg.Type)
            {
                case RuntimeManagerMessageType.DisplayClientLoadProject:
                    // The back end asks for the display client to be started. The result goes to
                    // EndStartDisplayClient and is otherwise ignored.
                    BeginStartDisplayClient(false, result => EndStartDisplayClient(result));
                    break;
                case RuntimeManagerMessageType.DisplayClientRestart:
                    RestartDisplayClient(false, result => EndStartDisplayClient(result));
                    break;
                case RuntimeManagerMessageType.NewDeploymentAvailable:
                    // The restart mode arrives in the integer field and the accompanying text in
                    // the string field.
                    NewDeploymentAvailable?.Invoke((DeployRestartMode)msg.IntField, msg.StringField);
                    break;
                case RuntimeManagerMessageType.NewDeploymentLoaded:
                    NewDeploymentLoaded?.Invoke();
                    break;
                case RuntimeManagerMessageType.ConfiguredSecurityModeChanged:
                    ConfiguredSecurityMode = msg.IntField;
                    break;
                default:
                    // Any message type not listed here throws on the message handling path.
                    throw new ArgumentOutOfRangeException();
            }
        }

        [MessageHandler(typeof(RuntimeManagerTimestampedMessage))]
        void TimestampedMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            // A timestamped message is also read as a RuntimeManagerMessage to get its type. Types
            // other than KernelMessageReceived are ignored without error.
            var msg = (RuntimeManagerMessage)message;
            switch (msg.Type)
            {
                case RuntimeManagerMessageType.KernelMessageReceived:
                    KernelMessageReceived?.Invoke((RuntimeManagerTimestampedMessage)message);
                    break;
            }
        }

        /// <summary>
        /// Called when the process manager has changed it's manager properties
        /// </summary>
        [MessageHandler(typeof(TorlerenProcessManagerPropertiesMessage))]
        void TorlerenProcessManagerPropertiesMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var msg = (TorlerenProcessManagerPropertiesMessage)message;
            // Each property setter raises its own event only when its value changes. The shutdown
            // flag is written straight to the field and raises no event.
            ManagerState = msg.State;
            _systemShutdownFlag = msg.SystemShutdownFlag;
            DeploymentEnabled = msg.DeploymentEnabled;
            RunningProjectName = msg.RunningProjectName;
            RunningProjectVersion = msg.RunningProjectVersion;
            ProfileName = msg.ProfileName;
            DeploymentFolder = msg.DeploymentFolder;
            // CanStartRuntime is updated last, so a security mode change that arrives after this
            // uses the new value when deciding whether to raise its event.
            CanStartRuntime = msg.CanStartRuntime;
        }

        [MessageHandler(typeof(ProcessListChangedMessage))]
        void ProcessListChangedMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var msg = (ProcessListChangedMessage)message;

            if (ProcessListChanged != null)
            {
                ProcessListChanged(msg.ProcessInfos);
            }
        }

        [MessageHandler(typeof(ProcessStateChangedMessage))]
        void ProcessStateChangedMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var msg = (ProcessStateChangedMessage)message;

            if (ProcessStateChanged != null)
            {
                ProcessStateChanged(msg.ProcessInfo);
            }
        }

        [MessageHandler(typeof(ProcessInfoChangedMessage))]
        void ProcessInfoChangedMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var msg = (ProcessInfoChangedMessage)message;

            if (ProcessInfoChanged != null)
            {
                ProcessInfoChanged(msg.ProcessInfo);
            }
        }

        [MessageHandler(typeof(RuntimeManagerAsyncRequestCompletedMessage))]
        void RuntimeManagerAsyncRequestCompletedMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var msg = (RuntimeManagerAsyncRequestCompletedMessage)message;

            if (AsyncRequestCompleted != null)
            {
                AsyncRequestCompleted(msg.ProcessInfo, msg.ResponseMessage);
            }
        }

        [MessageHandler(typeof(RuntimeManagerStartCRMMessageAck))]
        void RuntimeManagerStartCRMMessageAckHandler(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            var msg = (RuntimeManagerStartCRMMessageAck)message;
            // The originating task is the one passed to SendAsyncRequest in BeginStart,
            // BeginRestart or BeginStartCRM. Completing it is what runs the caller's registered
            // callback.
            var startCRMTask = (Task<StartResult>)originatingTask;
            // The message carries the result as a number, and it is cast back to StartResult here.
            startCRMTask.Prop1 = (StartResult)msg.StartResult;
            startCRMTask.Complete();
        }

        #endregion

        /// <summary>
        /// The operation has already finished when this object is created. It has no wait handle
        /// and no state; it only carries the StartResult.
        /// </summary>
        protected class StartAsyncResult : IAsyncResult
        {
            public StartAsyncResult(StartResult startResult)
            {
                Result = startResult;
            }
            public StartResult Result { get; private set; }

            #region IAsyncResult Members

            public object AsyncState
            {
                get { return null; }
            }

            public System.Threading.WaitHandle AsyncWaitHandle
            {
                get { return null; }
            }

            public bool CompletedSynchronously
            {
                get { return false; }
            }

            public bool IsCompleted
            {
                get { return true; }
            }

            #endregion
        }

        /// <summary>
        /// One dispatcher is shared by all instances. It is registered with each instance in Attach
        /// and removed in Detach.
        /// </summary>
        private static MessageDispatcher<BaseBackEndProxy> _messageDispatcher = new MessageDispatcher<BaseBackEndProxy>();
    }
}
