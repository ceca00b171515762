/*
 * Runs the runtime manager's desktop front end as a single-instance Windows Forms application and
 * relays commands and status between its window and a back-end proxy. Main takes a named mutex;
 * the holder builds the form, task queue, alerter and back-end proxy (service or console variant)
 * and runs the message loop, while a later launch only forwards its own arguments to the running
 * one. The forwarded arguments travel as a WM_COPYDATA string to a hidden window that the first
 * instance creates when its form loads, and they trigger a fresh start of the servers and display
 * client. Back-end events are re-raised as this class's own events, and start results are passed
 * to the alerter. ManagerEventLog writes to the Windows Application event log and falls back to
 * non-modal warnings when that fails.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using System.Text;
    using System.Windows.Forms;

    using Torleren.PelnoVik.PlatformHostBase;
    using Torleren.PelnoVik.InterProcessComms;
    using Torleren.PelnoVik.PlatformMessages;
    using Torleren.PelnoVik.RuntimeManager.Resources;
    using Torleren.Platform.Synchronization;
    using Torleren.Platform.Logging;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Tasks.Diagnostics;

    using Microsoft.VisualBasic.ApplicationServices;
    using Torleren.Platform.Transport;

    /// <summary>
    /// Singleton application object: the private constructor and the static Instance field are the
    /// only way it is created, so every static handler below works through Instance rather than
    /// through its own fields.
    /// </summary>
    public class RuntimeManager : WindowsFormsApplicationBase
    {
        /// <summary>
        ///  The one an only instance of the RuntimeManager, which is the only way RuntimeManager class should be used (Singleton),
        /// </summary>
        public static readonly RuntimeManager Instance = new RuntimeManager();

        // Separator between command line arguments passed to the running instance
        private const char StringDelimiter = '\0';

        private RuntimeManager()
        {
            // Set here because Instance is built before Main runs, so the setting is already in
            // place when Run starts the application.
            this.EnableVisualStyles = true;
        }

        #region Events

        /// <summary>
        /// These events re-raise the matching back-end proxy events, and only after Initialise has
        /// subscribed the private handlers below.
        /// </summary>
        public event ProcessListChangedEventHandler ProcessListChanged;

        public event ProcessInfoEventHandler ProcessStateChanged;

        public event ProcessInfoEventHandler ProcessInfoChanged;

        public event StateChangedEventHandler ManagerStateChanged;

        public event NewDeploymentAvailableEventHandler NewDeploymentAvailable;

        public event NewDeploymentLoadedEventHandler NewDeploymentLoaded;

        #endregion

        #region members

        // Event Log.
        private ManagerEventLog log;

        // Communication mechanism for single instance notification
        private ICommunication singleInstanceCommunication;

        // Alerter (manager of modal alerts and messages).
        private RtmAlerter alerter;

        // Task Queues for UI and background tasks
        private ITaskQueue taskQueue;
        /// <summary>
        /// Assigned in Main before anything reads EventLog, because the lazy EventLog getter takes
        /// its queue from this manager.
        /// </summary>
        private ITaskManager blockingTaskManager;

        // BackEndProxy is a interface that provides all of the UI with communication to the back end server - essentially
        // uses Shared Memory or a Service - depending on whether we are in service or command line
        private IBackEndProxy backEndProxy;

        /// <summary>
        /// Built once in Main and read by ManagerEventLog.ShowError as the message box caption.
        /// </summary>
        private string titleText;
        #endregion

        /// <summary>
        /// Gets Torleren configuration
        /// </summary>
        public ITorlerenConfiguration TorlerenConfiguration
        {
            // Forwards to the proxy, so this and the other forwarding properties can only be read
            // once Main has assigned BackEndProxy.
            get { return this.backEndProxy.TorlerenConfiguration; }
        }

        /// <summary>
        /// Event Log interface (for Event creation)
        /// </summary>
        public ManagerEventLog EventLog
        {
            get 
            {
                // Created on first read, taking a "NonModalWarning" queue from
                // BlockingTaskManager, which must already be set; Main relies on this when it
                // passes EventLog to the console proxy.
                if (this.log == null)
                {
                    log = new ManagerEventLog(this.BlockingTaskManager.CreateQueue("NonModalWarning"));
                }
                return this.log; 
            }
            set { this.log = value; }
        }

        /// <summary>
        /// Gets whether the server is in the process of shutting down
        /// </summary>
        public bool SystemShutdownFlag 
        {
            get { return this.backEndProxy.SystemShutdownFlag; }
        }

        /// <summary>
        /// Gets or sets the primary task queue used for tasks initiated by the user interface
        /// </summary>
        public ITaskQueue TaskQueue
        {
            get { return this.taskQueue; }
            set { this.taskQueue = value; }
        }

        /// <summary>
        /// Gets the task manager for blocking tasks.  Blocking tasks will cause the UI to pop up a wait cursor
        /// and ignore user input until the task has completed.  Should only be used for simple actions that should
        /// complete within a fraction of a second (eg getting the value of a variable).
        /// </summary>
        public ITaskManager BlockingTaskManager
        {
            get { return this.blockingTaskManager; }
            set { this.blockingTaskManager = value; }
        }

        /// <summary>
        /// Gets or sets whether the Cancel All functionality has been triggered
        /// </summary>
        public bool CancellingAll
        {
            get { return this.backEndProxy.CancellingAll; }
            set { this.backEndProxy.CancellingAll = value; }
        }

        /// <summary>
        /// Gets or sets the BackEndProxy
        /// </summary>
        public IBackEndProxy BackEndProxy
        {
            get { return this.backEndProxy;  }
            set { this.backEndProxy = value; }
        }

        public string TitleText
        {
            get { return this.titleText; }
            set { this.titleText = value; }
        }

        /// <summary>
        /// Standard Main Method for CRM
        /// </summary>
        /// <param name="args">Command Line Arguments</param>
        [STAThread]
        public static void Main(string[] args)
        {
            // Process-wide default managers; Main disposes both after the application has stopped,
            // whichever path through the mutex was taken.
            var blockingTaskManager = Torleren.Platform.Tasks.BlockingTaskManager.Default;
            var taskManager = TaskManager.Default;

            // Built from the raw command-line arguments and the startup folder; its RunAsService
            // flag chooses both the title suffix and the back-end proxy type below.
            var configuration = new TorlerenConfiguration(args, Application.StartupPath, "RuntimeManager.UI");

            var titleText = UIResources.strTitleText;
            // When RunAsService is set, the service-mode text is added in brackets after the base
            // title.
            if (configuration.RunAsService)
            {
                titleText = string.Format("{0} ({1})", titleText, UIResources.strServiceMode);
            }
            Instance.TitleText = titleText;

            // only allow one instance of CRM
            try
            {
              // The first delegate builds and runs the UI, the second forwards this process's
              // arguments over the single-instance channel, and the third does nothing. Any
              // exception escaping from Run is swallowed by the empty catch below, so Main still
              // goes on to the shutdown block.
              MutexLocker.Run("RuntimeManager", () =>
                {
                    // Set up the task managers
                    // The backend code creates the task queues for the backend - so make sure that we access the static members instead of instance members
                    Instance.BlockingTaskManager = blockingTaskManager;

                    // When deployment is disabled, checkProjectSetupStatus can return false; the
                    // form is then never created or run, and Main goes straight to cleanup.
                    if (configuration.DeploymentEnabled
                        || checkProjectSetupStatus(configuration))
                    {
                        // The Form has to be version one of the UserInterface so that it picks up the Manager Configured Runtime Client
                        Instance.MainForm = new UserInterface();
                        Instance.TaskQueue = new FormTaskQueue("RuntimeManager", Instance.MainForm);
                        Instance.alerter = new RtmAlerter(Instance.TaskQueue, Instance.MainForm as UserInterface, configuration);
                        
                        // The diagnostics hub runs on its own background queue and reports through
                        // the same alerter the UI uses.
                        var diagnosticsHub = new DiagnosticsHub(taskManager.CreateQueue("Diagnostics"), Instance.alerter);
                        var secureStreamConfigurationFactory = TransportServiceLocator.Default.GetService<ISecureStreamConfigurationFactory>();
                        // Both proxies get the UI task queue and a separate session host queue;
                        // only the console proxy also receives EventLog, and reading it at this
                        // point creates the log.
                        if (configuration.RunAsService)
                        {
                            Instance.BackEndProxy = new BackEndServiceProxy(
                                configuration, Instance.TaskQueue, taskManager.CreateQueue("SessionHostTaskQueue"), diagnosticsHub, secureStreamConfigurationFactory);
                        }
                        else
                        {
                            Instance.BackEndProxy = new BackEndConsoleProxy(
                                configuration, 
                                Instance.TaskQueue, 
                                taskManager.CreateQueue("SessionHostTaskQueue"), 
                                Instance.EventLog,
                                diagnosticsHub, 
                                secureStreamConfigurationFactory);
                        }

                        // The single-instance listener is hooked up only once the form loads, so a
                        // second launch before then finds no hidden window to send to.
                        Instance.MainForm.Load += new EventHandler(crmGuiLoad);
                        // Blocks in the application message loop until the application exits;
                        // control then falls through to the shutdown block.
                        Instance.Run(args);
                    }
                },
                () =>
                {
                    // send instruction to running instance to bring to top
                    ICommunication singleInstanceMessenger = new SingleInstanceMessageCommunication(false);
                    // Example: arguments "/n" and "Proj" become "/n\0Proj". The NUL separator also
                    // matches the zero padding of the fixed 1024-byte buffer that SendMessage
                    // fills, so the receiver can trim both with the same character.
                    string commandLineArgString = string.Join(new string(StringDelimiter, 1), args);
                    // ProcessID -1 and MsgFailStop are the only values SendMessage accepts; any
                    // other process ID or message type throws ArgumentOutOfRangeException. If no
                    // running window was found, the call returns false and nothing is sent.
                    singleInstanceMessenger.SendMessage(
                        new CommunicationMessage(
                            null, 
                            -1, 
                            CommunicationMessageTypeEnum.MsgFailStop, 
                            0, 
                            commandLineArgString));
                }, 
                () =>
                {
                });
            }
            catch
            {
            }

            // Shutdown runs in the first instance and in a forwarding one alike, and any failure
            // during disposal is discarded.
            try
            {
                // Stays null when the form never loaded, for example in a forwarding instance or
                // when setup blocked startup.
                if (Instance.singleInstanceCommunication != null)
                {
                    Instance.singleInstanceCommunication.ShutDown();
                }

                blockingTaskManager.Dispose();
                taskManager.Dispose();

                configuration.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handler for cpmBackEndProxy.NewDeploymentAvailable event
        /// </summary>
        /// <param name="restartMode">Type of restart to perform</param>
        /// <param name="projectPath">Path to the available deployment</param>
        private void BackEndProxy_NewDeploymentAvailable(
                DeployRestartMode restartMode,
                string projectPath)
        {
            // Raised only when someone is subscribed; this handler, like the other relay handlers
            // below, adds no logic of its own.
            if (this.NewDeploymentAvailable != null)
            {
                this.NewDeploymentAvailable(restartMode, projectPath);
            }
        }

        /// <summary>
        /// Handler for backEndProxy.NewDeploymentLoaded event
        /// </summary>
        private void BackEndProxyNewDeplopymentLoaded()
        {
            if (this.NewDeploymentLoaded != null)
            {
                this.NewDeploymentLoaded();
            }
        }

        private void BackEndProxy_CanStartRuntimeChanged(bool canStartRuntime)
        {
            // Only a change to false is reported, as a start error telling the user the project
            // setup wizard must be run; a change to true is ignored.
            if (!canStartRuntime)
            {
                this.alerter.ReportStartError(StartResult.ProjectSetupWizardNeedsToBeRun, inBackgroundTask: false);
            }
        }

        /// <summary>
        /// Method is to be called by FrmRuntimeManagerGUI within OnLoad.
        /// </summary>
        public StartResult Initialise()
        {
            // register event handlers on the backEndProxy
            this.backEndProxy.ProcessListChanged += new ProcessListChangedEventHandler(this.backEndProxy_ProcessListChanged);
            // All nine subscriptions must stay paired with the removals in Cleanup; calling
            // Initialise a second time without Cleanup would subscribe every handler twice.
            this.backEndProxy.ProcessStateChanged += new ProcessInfoEventHandler(this.backEndProxy_ProcessStateChanged);
            this.backEndProxy.ProcessInfoChanged += new ProcessInfoEventHandler(this.backEndProxy_ProcessInfoChanged);
            this.backEndProxy.ManagerStateChanged += new StateChangedEventHandler(this.backEndProxy_ManagerStateChanged);
            this.backEndProxy.ReadyToExitChanged += new ReadyToExitChangedEventHandler(this.backEndProxy_ReadyToExitChanged);
            this.backEndProxy.AsyncRequestCompleted += new ProcessInfoAsyncRequestCompletedHandler(this.backEndProxy_AsyncRequestCompleted);
            this.backEndProxy.NewDeploymentAvailable += new NewDeploymentAvailableEventHandler(BackEndProxy_NewDeploymentAvailable);
            this.backEndProxy.NewDeploymentLoaded += new NewDeploymentLoadedEventHandler(BackEndProxyNewDeplopymentLoaded);
            this.backEndProxy.CanStartRuntimeChanged += new CanStartRuntimeChangedEventHandler(this.BackEndProxy_CanStartRuntimeChanged);

            // start listening for messages
            StartResult result = this.backEndProxy.Initialise();
            // The result from the proxy is shown through the alerter, which is skipped by the
            // null-conditional if no alerter exists, and is then returned unchanged to the form.
            this.alerter?.ReportStartError(result, inBackgroundTask: false);

            return result;
        }

        /// <summary>
        /// Cleanup method to be called from destructor of the FrmRuntimeManagerGUI class;
        /// </summary>
        public void Cleanup()
        {
            // remove all of the event handlers
            this.backEndProxy.ProcessListChanged -= new ProcessListChangedEventHandler(this.backEndProxy_ProcessListChanged);
            // Removing with a newly built delegate works because delegates compare equal when they
            // share the same target and method.
            this.backEndProxy.ProcessStateChanged -= new ProcessInfoEventHandler(this.backEndProxy_ProcessStateChanged);
            this.backEndProxy.ProcessInfoChanged -= new ProcessInfoEventHandler(this.backEndProxy_ProcessInfoChanged);
            this.backEndProxy.ManagerStateChanged -= new StateChangedEventHandler(this.backEndProxy_ManagerStateChanged);
            this.backEndProxy.ReadyToExitChanged -= new ReadyToExitChangedEventHandler(this.backEndProxy_ReadyToExitChanged);
            this.backEndProxy.AsyncRequestCompleted -= new ProcessInfoAsyncRequestCompletedHandler(this.backEndProxy_AsyncRequestCompleted);
            this.backEndProxy.NewDeploymentAvailable -= new NewDeploymentAvailableEventHandler(BackEndProxy_NewDeploymentAvailable);
            this.backEndProxy.NewDeploymentLoaded -= new NewDeploymentLoadedEventHandler(BackEndProxyNewDeplopymentLoaded);
            this.backEndProxy.CanStartRuntimeChanged -= new CanStartRuntimeChangedEventHandler(this.BackEndProxy_CanStartRuntimeChanged);
            // stop listening for messages
            this.backEndProxy.Cleanup();
        }

        public StartResult BeginStartCRM(bool forceRunOnStartup, bool buttonAllClicked, bool startupNextInstance, AsyncCallback callback)
        {
            // The Begin/End pairs below forward to the proxy and report each result, both the
            // immediate one and the completed one, through the alerter as foreground errors.
            StartResult result = this.backEndProxy.BeginStartCRM(forceRunOnStartup, buttonAllClicked, startupNextInstance, callback);
            this.alerter?.ReportStartError(result, inBackgroundTask: false);

            return result;
        }

        public StartResult EndStartCRM(IAsyncResult asyncResult)
        {
            StartResult result = this.backEndProxy.EndStartCRM(asyncResult);
            this.alerter?.ReportStartError(result, inBackgroundTask: false);

            return result;
        }

        public StartResult BeginStartDisplayClient(bool applicationIsStartingUp, AsyncCallback callback)
        {
            StartResult result = this.backEndProxy.BeginStartDisplayClient(applicationIsStartingUp, callback);
            this.alerter?.ReportStartError(result, inBackgroundTask: false);

            return result;
        }

        public StartResult EndStartDisplayClient(IAsyncResult asyncResult)
        {
            StartResult result = this.backEndProxy.EndStartDisplayClient(asyncResult);
            this.alerter?.ReportStartError(result, inBackgroundTask: false);

            return result;
        }

        public StartResult StartShutdown(ShutdownModes nShutdownMode)
        {
            // Returned without alerting; the caller must check the StartResult itself.
            return this.backEndProxy.StartShutdown(nShutdownMode);
        }

        public void Stop(string processComponentString)
        {
            this.backEndProxy.Stop(processComponentString);
        }

        public void Start(string processComponentString)
        {
            // The completion callback reports the final result as a background error. The
            // immediate result from BeginStart is reported as well, so a failure can surface
            // before the callback runs.
            AsyncCallback restartComplete = delegate(IAsyncResult asyncResult)
                {
                    StartResult result = this.backEndProxy.EndRestart(asyncResult);
                    this.alerter?.ReportStartError(result, inBackgroundTask: true);
                };

            StartResult immediateResult = this.backEndProxy.BeginStart(processComponentString, restartComplete);
            this.alerter?.ReportStartError(immediateResult, inBackgroundTask: true);
        }

        public void ShowKernel(string processComponentString)
        {
            this.backEndProxy.ShowKernel(processComponentString);
        }

        public void Restart(string processComponentString)
        {
            // Same two-stage reporting as Start: once for the immediate result and once in the
            // completion callback.
            AsyncCallback restartComplete = delegate(IAsyncResult asyncResult)
                {
                    StartResult result = this.backEndProxy.EndRestart(asyncResult);
                    this.alerter?.ReportStartError(result, inBackgroundTask: true);
                };

            StartResult immediateResult = this.backEndProxy.BeginRestart(processComponentString, restartComplete);
            this.alerter?.ReportStartError(immediateResult, inBackgroundTask: true);
        }

        public void ReloadRDB(string processComponentString)
        {
            this.backEndProxy.ReloadRDB(processComponentString);
        }

        /// <summary>
        /// Schedules the specified process for a dump
        /// </summary>
        /// <param name="processComponentString">Process name to dump</param>
        public void DumpKernel(string processComponentString)
        {
            this.backEndProxy.DumpKernel(processComponentString);
        }

        #region Private Methods
        private void BringToFront()
        {
            // Skipped entirely when the configuration is Hidden, so a hidden manager stays out of
            // view even when another launch asks for it.
            if (!Instance.TorlerenConfiguration.Hidden)
            {
                // TopMost is switched on, then off again after Show and Activate, so the window
                // jumps above other windows but does not stay always on top.
                this.MainForm.TopMost = true; 
                this.MainForm.Show();
                this.MainForm.Activate();
                this.MainForm.TopMost = false;
            }
        }
        
        /// <summary>
        /// Called when another instance was started and passed its command line arguments to this one.
        /// </summary>
        private static void crmStartupNextInstance(object sender, string[] args)
        {
            // Runs in the first instance once a later launch has forwarded its arguments; the
            // stored arguments replace the ones currently held by the configuration.
            Instance.BringToFront();
            Instance.TorlerenConfiguration.RuntimeManagerCommandLineArgs = args;

            // determine wether to (force) run on startup
            bool forceRunOnStartup = true;
            // Array.Contains matches whole arguments only, so "-o" clears the flag but "-open"
            // does not. Example: args ["/N"] gives forceRunOnStartup false, while args ["Proj"]
            // leaves it true.
            if (args.Contains("/N") || args.Contains("/n") ||
                args.Contains("-N") || args.Contains("-n") ||
                args.Contains("/O") || args.Contains("/o") ||
                args.Contains("-O") || args.Contains("-o"))
            {
                forceRunOnStartup = false;
            }
            
            // The display client starts only inside the server start callback, after EndStartCRM
            // has finished; each End call reports its result through the alerter.
            Instance.BeginStartCRM(forceRunOnStartup, false, true, (IAsyncResult startServersResult) =>
                {
                    Instance.EndStartCRM(startServersResult);
                    Instance.BeginStartDisplayClient(true, (IAsyncResult startClientResult) =>
                        {
                            Instance.EndStartDisplayClient(startClientResult);
                        });
                });
        }

        
        /// <summary>
        /// Event Handler for MainForm.Load event for CRM.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event args</param>
        private static void crmGuiLoad(object sender, System.EventArgs e)
        {
            // True makes this the first-instance side, which owns the hidden window that later
            // launches look for by its title.
            Instance.singleInstanceCommunication = new SingleInstanceMessageCommunication(true);
            Instance.singleInstanceCommunication.MessageReceived += new MessageReceivedEventHandler(singleInstanceMessageReceived);
        }
        #endregion

        #region Private methods - Event Handlers
        private void backEndProxy_ManagerStateChanged(InstanceStateEnum state)
        {
            if (this.ManagerStateChanged != null)
            {
                this.ManagerStateChanged(state);
            }
        }

        private void backEndProxy_ReadyToExitChanged()
        {
            // The proxy signals a change and this handler reads the flag itself; the application
            // exits only when the flag is true.
            if (this.backEndProxy.ReadyToExit)
            {
                Application.Exit();
            }
        }

        private void backEndProxy_AsyncRequestCompleted(TorlerenProcessInfo processInfo, RuntimeManagerMessage responseMessage)
        {
            // Only reload and dump replies rewrite the process message; every async reply, of any
            // type, still raises ProcessInfoChanged below.
            if (responseMessage.Type == RuntimeManagerMessageType.Net2ReloadRDB)
            {
                // Codes 0 to 3 choose fixed texts, and code 0 also stamps the current time and
                // date. Any other code, for example 7, is put into the unknown-error text as the
                // number 7.
                switch (responseMessage.IntField)
                {
                    case 0:
                        processInfo.Message = string.Format(UIResources.strRDBReloadComplete, DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());
                        break;
                    case 1:
                        processInfo.Message = UIResources.strRDBReloadBusy;
                        break;
                    case 2:
                        processInfo.Message = UIResources.strRDBReloadFailure;
                        break;
                    case 3:
                        processInfo.Message = UIResources.strRDBReloadDisabled;
                        break;
                    default:
                        processInfo.Message = string.Format(UIResources.strRDBReloadUnknownError, responseMessage.IntField);
                        break;
                }
            }
            else if (responseMessage.Type == RuntimeManagerMessageType.Net2DumpKernel)
            {
                // Zero reports success with the current time; any other value is shown as a
                // failure together with that number.
                if (responseMessage.IntField == 0)
                {
                    processInfo.Message = string.Format(UIResources.strDumpKernelComplete, DateTime.Now.ToLongTimeString());
                }
                else
                {
                    processInfo.Message = string.Format(UIResources.strDumpKernelFailure, DateTime.Now.ToLongTimeString(), responseMessage.IntField.ToString());
                }
            }
       
            if (this.ProcessInfoChanged != null)
            {
                this.ProcessInfoChanged(processInfo);
            }
        }

        private void backEndProxy_ProcessListChanged(List<TorlerenProcessInfo> torlerenProcesses)
        {
            if (this.ProcessListChanged != null)
            {
                this.ProcessListChanged(torlerenProcesses);
            }
        }

        private void backEndProxy_ProcessStateChanged(TorlerenProcessInfo torlerenProcess)
        {
            if (ProcessStateChanged != null)
            {
                ProcessStateChanged(torlerenProcess);
            }
        }

        private void backEndProxy_ProcessInfoChanged(TorlerenProcessInfo torlerenProcess)
        {
            if (ProcessInfoChanged != null)
            {
                ProcessInfoChanged(torlerenProcess);
            }
        }

        /// <summary>
        /// This handles a message either received by us or another instance of us
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event args containing the message</param>
        private static void singleInstanceMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            // Other message types are ignored. A MsgFailStop message comes either from a later
            // launch through WndProc or from this process's own listener.
            if (e.Message.MsgType == CommunicationMessageTypeEnum.MsgFailStop)
            {
                char[] delim = new char[1] { StringDelimiter };
                // TrimEnd removes the zero padding left from the fixed buffer before splitting.
                // Example: "/n\0Proj\0\0…" becomes "/n\0Proj", and splitting gives ["/n", "Proj"].
                crmStartupNextInstance(sender, e.Message.StringField.TrimEnd(delim).Split(delim));
            }
        }
        #endregion

        #region P/Invoke methods
        [DllImport("User32.dll", CharSet = CharSet.None, ExactSpelling = false)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        #endregion


        /// <summary>
        /// Checks the project setup status.
        /// </summary>
        /// <param name="configuration"></param>
        private static bool checkProjectSetupStatus(ITorlerenConfiguration configuration)
        {
            // Blocks startup only when setup has not been executed and a running project is named;
            // an empty project name lets startup go ahead even if setup was never run.
            if (configuration.IsRunProjectSetupExecuted == false && !string.IsNullOrEmpty(configuration.RunningProjectName))
            {
                string msg = string.Format(
                    "{0}\n\n{1} {2}\n\n{3}",
                    string.Format(UIResources.strRunProjectNotSetupDialogMessageLine1, configuration.RunningProjectName),
                    UIResources.strRunProjectNotSetupDialogMessageLine2,
                    UIResources.strConfirmRunSetupWizardMessage,
                    UIResources.strRunProjectNotSetupDialogMessageLine3);
                DialogResult dr = MessageBox.Show(
                    msg,
                    UIResources.strComputerSetupRequired,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                // Answering Yes launches the setup tool, but the method returns false either way,
                // so this instance exits without showing its main window.
                if (dr == DialogResult.Yes)
                {
                    spawnCtSetup(configuration);
                }
                return false;
            }

            return true;
        }

        private static void spawnCtSetup(ITorlerenConfiguration configuration)
        {
            Process process = new Process();
            // The tool is started from the configured bin folder, and the INI path is passed in
            // quotes straight after -I. Start does not wait for the tool to exit.
            process.StartInfo.FileName = Path.Combine(configuration.BinPath, "CtSetup.exe");
            process.StartInfo.Arguments = string.Format("-I\"{0}\"", configuration.INIPath);
            process.Start();
        }

        private static void spawnConfigurator()
        {
            Process p = new Process();
            p.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), @"ArchestrA\Configurator.exe");
            p.Start();
            SetForegroundWindow(p.MainWindowHandle);
        }
    }

    /// <summary>
    /// Interface to information in the Event Logs.
    /// </summary>
    public class ManagerEventLog
    {
        /// <summary>
        /// Source name used on every entry this class writes to the Windows Application log.
        /// </summary>
        private const string eventSource = "Torleren Runtime Manager";
        private const string logName = "RuntimeManagerLog";

        private EventLog applicationLog;
        private NonModalWarningManager warningManager;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ManagerEventLog(ITaskQueue nonModalWarningQueue)
        {
            // If creating the warning manager or the log, or setting the Source, throws, the error
            // is shown as a non-modal warning instead of being raised to the caller.
            try
            {
                this.warningManager = new NonModalWarningManager(nonModalWarningQueue);
                this.applicationLog = new EventLog("Application");
                this.applicationLog.Source = eventSource;
            }
            catch (Exception)
            {
                this.NonModalWarning(UIResources.strErrorEventLogSetup);
            }
        }

        /// <summary>
        /// Write a warning message to the Windows Event Log.
        /// </summary>
        /// <param name="message">Message for Event Log.</param>
        public void Warning(string message)
        {
            try
            {
                // The Windows log is written first; if that write throws, Logger.Write is not
                // reached, and a non-modal warning carries the exception text followed by the
                // original message.
                this.applicationLog.WriteEntry(message, EventLogEntryType.Warning);
                Logger.Write(message, 0, TraceEventType.Warning, "RuntimeManager");
            }
            catch (Exception ex)
            {
                this.NonModalWarning(string.Format("{0} [{1}]:\n{2}",
                    UIResources.strErrorEventLogWrite,
                    ex.Message,
                    message));
            }
        }

        /// <summary>
        /// Write an error message to the Windows Event Log.
        /// </summary>
        /// <param name="message">Message for Event Log.</param>
        public void Error(string message)
        {
            try
            {
                // Same pattern as Warning, but with error severity in both the Windows log and
                // Logger.
                this.applicationLog.WriteEntry(message, EventLogEntryType.Error);
                Logger.Write(message, 0, TraceEventType.Error, "RuntimeManager");
            }
            catch (Exception ex)
            {
                this.NonModalWarning(string.Format("{0} [{1}]:\n{2}",
                    UIResources.strErrorEventLogWrite,
                    ex.Message,
                    message));
            }
        }

        /// <summary>
        /// Write an informational message to the Windows Event Log.
        /// </summary>
        /// <param name="message">Message for Event Log</param>
        public void Information(string message)
        {
            try
            {
                // Same pattern as Warning, but with information severity in both the Windows log
                // and Logger.
                this.applicationLog.WriteEntry(message, EventLogEntryType.Information);
                Logger.Write(message, 0, TraceEventType.Information, "RuntimeManager");
            }
            catch (Exception ex)
            {
                this.NonModalWarning(string.Format("{0} [{1}]:\n{2}",
                    UIResources.strErrorEventLogWrite,
                    ex.Message,
                    message));
            }
        }

        public void NonModalWarning(string message)
        {
            // The message is queued on the warning queue passed to the constructor rather than
            // shown directly, so it does not block the caller.
            this.warningManager.ShowMessage(message).Enqueue();
        }

        public void ShowError(string message)
        {
            // Unlike NonModalWarning, this is a modal box that blocks until the user dismisses it,
            // captioned with the manager's title text.
            MessageBox.Show(message, RuntimeManager.Instance.TitleText, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    } // End of ManagerEventLog class definition.


    /// <summary>
    /// Single instance message communication
    /// </summary>
    public class SingleInstanceMessageCommunication : WindowMessageCommunication
    {
        // message sent only to our hidden window
        public SingleInstanceMessageCommunication(bool firstInstance)
            : base(firstInstance ? "PelnoVikRuntimeManagerSingleInstanceHiddenWindow" : "")
        {
            // A non-first instance creates its own window under an empty name, finds the first
            // instance's hidden window by title, and registers it as channel -1. If the window is
            // not found, no channel is added and SendMessage returns false.
            if (!firstInstance)
            {
                IntPtr runtimeManagerHiddenHWnd = InterOpUtil.FindWindow(null, "PelnoVikRuntimeManagerSingleInstanceHiddenWindow");
                if (runtimeManagerHiddenHWnd != IntPtr.Zero)
                {
                    this.addChannel(-1, runtimeManagerHiddenHWnd); 
                }
            }
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // Only WM_COPYDATA is handled here; every other message goes to the base window
            // procedure.
            bool processed = false;
            if (m.Msg == WM_COPYDATA)
            {
                bool handled = true;
                // The copy-data block points at a VerboseInfo structure, and only its type and
                // fixed byte buffer are read.
                CopyDataStruct cds = (CopyDataStruct)m.GetLParam(typeof(CopyDataStruct));
                VerboseInfo verboseInfo = (VerboseInfo)Marshal.PtrToStructure(cds.lpData, typeof(VerboseInfo));

                CommunicationMessage comMsg = new CommunicationMessage();
                comMsg.ID = null;
                comMsg.ProcessID = -1;
                comMsg.StringField = string.Empty;

                // A string-type payload becomes a MsgFailStop message, which is the type
                // singleInstanceMessageReceived looks for. The decoded string keeps the buffer's
                // trailing zero bytes, and the receiver trims them.
                switch (verboseInfo.nType)
                {
                    case VerboseTypeEnum.MSGVSTRING:
                        comMsg.MsgType = CommunicationMessageTypeEnum.MsgFailStop;
                        byte[] msgBytes = verboseInfo.sMsg;
                        comMsg.StringField = Encoding.Default.GetString(msgBytes);
                        break;
                    default:
                        handled = false;
                        break;
                }

                // Unhandled payload types answer msgNotProcessed to the sender but are still
                // marked as processed, so they never reach the base window procedure.
                if (handled)
                {
                    OnMessageReceived(new MessageReceivedEventArgs(comMsg));
                    m.Result = msgProcessed;
                }
                else
                {
                    m.Result = msgNotProcessed;
                }
                processed = true;
            }

            if (!processed)
            {
                base.WndProc(ref m);
            }
        }

        private bool SendVerboseMessage(IntPtr hWnd, VerboseInfo verboseInfo)
        {
            CopyDataStruct cds = new CopyDataStruct();
            // The payload size is the marshalled size of VerboseInfo; dwData is fixed at -1.
            cds.dwData = (IntPtr)(-1);
            cds.cbData = Marshal.SizeOf(verboseInfo);
            // Both unmanaged blocks are freed in finally clauses on every path, and this is safe
            // because SendMessage is synchronous, so the receiver has finished with the data
            // before the call returns. The inner block holds the CopyDataStruct, and the outer one
            // is freed through cds.lpData, which is the same pointer as lpInt.
            IntPtr lpInt = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VerboseInfo)));
            try
            {
                Marshal.StructureToPtr(verboseInfo, lpInt, false);
                cds.lpData = lpInt;
                IntPtr lpCDSInt = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CopyDataStruct)));
                try
                {
                    Marshal.StructureToPtr(cds, lpCDSInt, false);
                    // This window's own Handle is passed as the sending window of the WM_COPYDATA
                    // message.
                    return InterOpUtil.SendMessage(hWnd, WM_COPYDATA, Handle, lpCDSInt);
                }
                finally
                {
                    Marshal.FreeHGlobal(lpCDSInt);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(cds.lpData);
            }
        }

        public override bool SendMessage(CommunicationMessage comMsg)
        {
            int processID = comMsg.ProcessID;
            // The only accepted process ID is -1, the key the constructor uses when it registers
            // the first instance's window.
            if (processID != -1)
            {
                throw new ArgumentOutOfRangeException("comMsg.ID");
            }
            // An empty channel list means no running instance was found, so false is returned and
            // no exception is thrown.
            if (channels.Count == 0)
            {
                return false;
            }
            IntPtr processHWnd = (IntPtr)channels[processID];
            switch (comMsg.MsgType)
            {
                case CommunicationMessageTypeEnum.MsgFailStop:
                    VerboseInfo verboseInfo = new VerboseInfo();
                    verboseInfo.nType = VerboseTypeEnum.MSGVSTRING;
                    verboseInfo.nGas = 0;
                    // The buffer is always 1024 bytes, and the bytes left unused stay zero. At
                    // most the first 1024 characters are encoded, so a longer joined argument
                    // string is cut off.
                    verboseInfo.sMsg = new byte[1024];
                    int countBytes = Math.Min(comMsg.StringField.Length, 1024);
                    Encoding.Default.GetBytes(comMsg.StringField, 0, countBytes, verboseInfo.sMsg, 0);
                    return SendVerboseMessage(processHWnd, verboseInfo);
                default:
                    // Only MsgFailStop can be sent over this channel.
                    throw new ArgumentOutOfRangeException("comMsg.MsgType");
            }
        }
    }
}
