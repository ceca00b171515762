namespace Torleren.PelnoVik.RuntimeManager
{
  using System;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.IO;
  using Torleren.PelnoVik.InterProcessComms;
  using Torleren.PelnoVik.RuntimeConfiguration;
  using Torleren.PelnoVik.RuntimeManager.Resources;
  using Torleren.Platform.Tasks;
  using Torleren.Platform.Tasks.Diagnostics;
  using Torleren.Platform.Transport;

  /// <summary>
  /// This class proxies the RuntimeManager BackEnd, a TorlerenHost Host.TorlerenHostBase instance.
  /// </summary>
  /// <seealso cref="Torleren.PelnoVik.RuntimeManager.BaseBackEndProxy" />
  public class BackEndConsoleProxy : BaseBackEndProxy
  {
    private readonly string MANAGER_HOST_EXE = "MELTALIX.RuntimeManager.BackEndHost.exe";

    /// <summary>
    /// The back end process
    /// </summary>
    private Process _backEndProcess;

    /// <summary>
    /// The cannot receive process events
    /// </summary>
    private bool _cannotReceiveProcessEvents;
    private readonly ManagerEventLog _eventLog;

    /// <summary>
    /// Initializes a new instance of the <see cref="BackEndConsoleProxy" /> class.
    /// </summary>
    /// <param name="torlerenConfiguration">The torleren configuration.</param>
    /// <param name="sessionHostTaskQueue">The session host task queue.</param>
    /// <param name="diagnostics"></param>
    /// <param name="configFactory"></param>
    public BackEndConsoleProxy(ITorlerenConfiguration torlerenConfiguration,
      ITaskQueue taskQueue,
      ITaskQueue sessionHostTaskQueue,
      ManagerEventLog eventLog,
      IDiagnosticService diagnostics,
      ISecureStreamConfigurationFactory configFactory) 
      : base("RuntimeManagerUI", torlerenConfiguration, taskQueue, sessionHostTaskQueue, diagnostics, configFactory)
    {
      _eventLog = eventLog;
    }

    public ManagerEventLog EventLog
    {
      get { return _eventLog; }
    }

    #region Properties

    /// <summary>
    /// Gets a value indicating whether [allow exit].
    /// True if the back end console host process has exited or will exit when it shuts down its other processes.
    /// </summary>
    /// <value><c>true</c> if [allow exit]; otherwise, <c>false</c>.</value>
    public override bool AllowExit
    {
      get
      {
        return
          ManagerState == InstanceStateEnum.Stopped ||
          ManagerState == InstanceStateEnum.NotConnected;
      }
    }

    /// <summary>
    /// Gets a value indicating whether [ready to exit].
    /// True if the back end console host process really has exited.
    /// </summary>
    public override bool ReadyToExit
    {
      get { return SystemShutdownFlag || _backEndProcess == null; }
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Subscribes before any process lookup so AllowExitChanged is raised for every manager state
    /// change from here on. Cleanup removes this handler.
    /// </summary>
    public override StartResult Initialise()
    {
      ManagerStateChanged += ManagerStateChangedHandler;

      // Look for an existing process - SetupAPI.SetKeyValue does not release the mutex
      // so the mutex will still be around when the back end process has been restarted
      var processes = Process.GetProcesses();
      // Adopts the first running process tagged "RuntimeManagerBackEnd" so a second back end is
      // not started while one from an earlier session is still alive.
      foreach (var process in processes)
      {
        string processString = InterOpUtil.GetTorlerenProcessString(process.Id);
        if (processString != null && string.Compare(processString, "RuntimeManagerBackEnd") == 0)
        {
          _backEndProcess = process;

          // Reading exit events of a process started by another user can throw Win32Exception. In
          // that case the flag is set and StartShutdown reports that exits cannot be monitored.
          try
          {
// ReSharper disable once PossibleNullReferenceException
             _backEndProcess.EnableRaisingEvents = true;
          }
          catch (Win32Exception)
          {
            // The end user can end the back end process from the task 
            // manager as an administrator. So if cannot receive process
            // events then will need to rely on the WaitForExit function
            _cannotReceiveProcessEvents = true;
          }
          break;
        }
      }

      // If an existing process was not found
      if (_backEndProcess == null)
      {
        // On failure, Initialise returns before the Exited subscription and before
        // base.Initialise. The caller gets the start error and the proxy stays uninitialised.
        StartResult result = StartBackendProcess();
        if (result != StartResult.Ok)
        {
          return result;
        }
      }

       // At this point _backEndProcess is non-null, either adopted or freshly started.
       _backEndProcess.Exited += backEndProcess_Exited;

      return base.Initialise();
    }

    public override void Cleanup()
    {
      ManagerStateChanged -= ManagerStateChangedHandler;
      
      // If managing the back end process
      if (_backEndProcess != null)
      {
        _backEndProcess.Exited -= backEndProcess_Exited;
        _backEndProcess = null;
      }

      base.Cleanup();
    }

    public override StartResult BeginStartDisplayClient(
      bool applicationIsStartingUp, 
      AsyncCallback callback)
    {
      // Do nothing! Begin start was only for starting the UI (in Service-UI architecture) and is 
      // no longer required because the back end console runs as a user process
      return StartResult.NotCompiled;
    }

    public override StartResult RestartDisplayClient(
      bool applicationIsStartingUp, 
      AsyncCallback callback)
    {
      // Nothing we do here... the start is handled in by the console backend
      return StartResult.NotCompiled;
    }

    public override StartResult EndStartDisplayClient(IAsyncResult asyncResult)
    {
      return ((StartAsyncResult)asyncResult).Result;
    }
   
    /// <summary>
    /// A successful shutdown becomes CouldNotMonitorProcessesExiting only when exit events could
    /// not be enabled. Every other result, and every result from a monitored process, passes
    /// through unchanged.
    /// </summary>
    public override StartResult StartShutdown(ShutdownModes shutdownMode)
    {
      StartResult result = base.StartShutdown(shutdownMode);
      if (!_cannotReceiveProcessEvents || result != StartResult.Ok) 
      {
        return result;
      }
      
      return StartResult.CouldNotMonitorProcessesExiting;
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Backends the process exited.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
    private void backEndProcess_Exited(object sender, EventArgs e)
    {
      // The handler runs on a thread-pool thread, so the work is moved onto TaskQueue and proxy
      // state is only changed there.
      var task = new Task(
        TaskQueue,
        t =>
        {
          // The null check covers Cleanup having already detached the process before this queued
          // task runs.
          if (_backEndProcess != null)
          {
            _backEndProcess.Exited -= backEndProcess_Exited;
            _backEndProcess = null;
          }

          // During system shutdown the back end is not restarted. The only follow-up is a signal
          // that ReadyToExit may now be true.
          if (SystemShutdownFlag)
          {
            OnReadyToExitChanged();
            return;
          }

          // Any other exit restarts the back end. If the restart fails, _backEndProcess stays null
          // and no further restart is attempted.
          if (StartBackendProcess() == StartResult.Ok)
          {
           _backEndProcess.Exited += backEndProcess_Exited;
          }
        });

      task.Enqueue();

    }

    private StartResult StartBackendProcess()
    {
      // A configuration that cannot run the runtime is rejected before any process is created.
      if (TorlerenConfiguration.Error == StartResult.CannotRunStartRuntime)
      {
        return StartResult.CannotRunStartRuntime;
      }
      
      // Start the back end process
      _backEndProcess = new Process();

// ReSharper disable once PossibleNullReferenceException
      _backEndProcess.StartInfo.FileName = Path.Combine(TorlerenConfiguration.BinPath, MANAGER_HOST_EXE);
      // Command line arguments are joined with single spaces and no quoting, so an argument that
      // contains a space is split by the host.
      _backEndProcess.StartInfo.Arguments = String.Join(" ", TorlerenConfiguration.RuntimeManagerCommandLineArgs);

      _backEndProcess.StartInfo.UseShellExecute = false;
      _backEndProcess.EnableRaisingEvents = true;
      // With UseShellExecute false, a missing executable throws instead of returning false, so
      // that is caught and taken as a failed start.
      bool started;
      try
      {
        started = _backEndProcess.Start();
      }
      catch (Win32Exception)
      {
        started = false;
      }
      if (!started)
      {
        string message = string.Format(
          UIResources.strTorlerenNotFound, 
          TorlerenConfiguration.BinPath);

        EventLog.Error(message);
        EventLog.ShowError(message);

        _backEndProcess = null;
        return StartResult.TorlerenModuleNotFound;
      }

      return StartResult.Ok;
    }

    /// <summary>
    /// The back end console proxy needs to be kept fully up to date with the state of the 
    /// runtime manager back end interface.
    /// </summary>
    /// <param name="state">The state.</param>
    private void ManagerStateChangedHandler(InstanceStateEnum state)
    {
      // The state itself is ignored. Every change re-raises AllowExitChanged because AllowExit is
      // derived from ManagerState.
      OnAllowExitChanged();
    }
    #endregion
  }
}
