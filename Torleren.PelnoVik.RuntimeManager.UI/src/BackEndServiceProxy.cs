namespace Torleren.PelnoVik.RuntimeManager
{
  using System;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.IO;
  using Torleren.PelnoVik.PlatformMessages;
  using Torleren.PelnoVik.RuntimeConfiguration;
  using Torleren.PelnoVik.RuntimeManager.Resources;
  using Torleren.Platform.Tasks;
  using Torleren.Platform.Tasks.Diagnostics;
  using Torleren.Platform.Transport;

  /// <summary>
  /// This class proxies the RuntimeManagerBackEnd thats runs in a RuntimeManagerBackEnd-Service.exe process.
  /// </summary>
  /// <seealso cref="Torleren.PelnoVik.RuntimeManager.BaseBackEndProxy" />
  public class BackEndServiceProxy : BaseBackEndProxy
  {
    private bool isRestarting;
    private AsyncCallback restartingCallback;
    private Process _displayClientProcess;

    /// <summary>
    /// Initializes a new instance of the <see cref="BackEndServiceProxy" /> class.
    /// </summary>
    /// <param name="torlerenConfiguration">The torleren configuration.</param>
    /// <param name="sessionHostTaskQueue">The session host task queue.</param>
    /// <param name="diagnostics"></param>
    /// <param name="configFactory"></param>
    public BackEndServiceProxy(ITorlerenConfiguration torlerenConfiguration,
      ITaskQueue taskQueue,
      ITaskQueue sessionHostTaskQueue,
      IDiagnosticService diagnostics,
      ISecureStreamConfigurationFactory configFactory)
      : base("RuntimeManagerUI", torlerenConfiguration, taskQueue, sessionHostTaskQueue, diagnostics, configFactory)
    {}

    #region Properties

    /// <summary>
    /// Gets a value indicating whether [allow exit].
    /// True if the back end service-UI has exited.
    /// </summary>
    /// <value><c>true</c> if [allow exit]; otherwise, <c>false</c>.</value>
    public override bool AllowExit
    {
      // Exit is allowed only while no display client launched by this proxy is being tracked.
      get { return _displayClientProcess == null; }
    }

    public override bool ReadyToExit
    {
      get
      {
        // No need to proceed further if exit has been issued.
        //Also prompting to shutdown needed only if something was launched
        return _displayClientProcess == null;
      }
    }
    #endregion

    #region Overrides/Implements
    public override void Attach()
    {
      base.Attach();
      RegisterReceivedMessageHandler(typeof(RunningProjectPathResponseMessage), RunningProjectPathResponseMessageHandler);
    }

    public override void Detach()
    {
      UnregisterReceivedMessageHandler(typeof(RunningProjectPathResponseMessage));
      base.Detach();
    }
    
    //-------------------------------------------------------------------------
    /// <summary>
    /// Stop monitoring the display client and cleanup
    /// </summary>
    public override void Cleanup()
    {
      // Stop monitoring the display client
      StopMonitoringTheDisplayClient();

      base.Cleanup();
    }
    
    //-------------------------------------------------------------------------
    /// <summary>
    /// Starts the display client if exists otherwise starts RuntimeManagerBackEnd-Service
    /// </summary>
    public override StartResult BeginStartDisplayClient(
      bool applicationIsStartingUp, 
      AsyncCallback callback)
    {
      // An initialised but uncompiled configuration means no project is available to display.
      if (_torlerenConfiguration.Initialised && !_torlerenConfiguration.Compiled)
      {
        return StartResult.NoProjectSelected;
      }

      // Resetting the environment when a project is selected 
      _torlerenConfiguration.ResetConfiguration(false);

      // Any error from the reset is returned as is, before the connection is checked.
      var result = _torlerenConfiguration.Error;
      if (result != StartResult.Ok)
      {
        return result;
      }

      // Do not launch the display client if the application is starting up
      // and StartAllProcesses is false
      if ((applicationIsStartingUp && !_torlerenConfiguration.StartAllProcesses) ||
        _displayClientProcess != null)
      {
        // NotCompiled doubles as the "nothing to do" result. ReportStartError ignores it silently.
        return StartResult.NotCompiled;
      }

      //Proceed to start only if state is proper
      if (State != ConnectionState.Attached)
      {
        return StartResult.CouldNotConnectToService;
      }

      // Check the project is the same as the project that the back end is managing...

      var checkProjectTask = new Task<StartResult>(
        t =>
        {
          // Don't command the runtime to start the display client here - we may not be running the same project
          // as the backend!
        });
      // CompleteManually keeps the task pending until RunningProjectPathResponseMessageHandler
      // calls Complete after setting Prop1.
      checkProjectTask.CompleteManually = true;

      checkProjectTask.Completed.Register(
        TaskQueue,
        t =>
        {
          // Prop1 holds the launch result or RunCopyOfWrongProject.
          callback(new StartAsyncResult(checkProjectTask.Prop1));
        });

      // The last argument runs if the request fails, and reports CouldNotConnectToService through
      // the same callback.
      SendAsyncRequest(
        new RunningProjectPathRequestMessage(NextMessageId()),
        checkProjectTask,
        t => callback(new StartAsyncResult(StartResult.CouldNotConnectToService)));

      // Ok here only means the project check was sent. The real result arrives later through the
      // callback.
      return StartResult.Ok;
    }
    
    public override StartResult RestartDisplayClient(
      bool applicationIsStartingUp, 
      AsyncCallback callback)
    {
      // Handle case where currently not running display client
      if (_displayClientProcess == null)
      {
        // It is like doing a begin start
        // The result of BeginStartDisplayClient is returned, so a synchronous failure from that
        // call reaches the caller.
        return BeginStartDisplayClient(applicationIsStartingUp, callback);
      }

      // The running client is not stopped here. The restart happens in displayClientProcess_Exited
      // once the current client exits.
      isRestarting = true;
      restartingCallback = callback;

      return StartResult.Ok;
    }

    public override StartResult EndStartDisplayClient(IAsyncResult asyncResult)
    {
      return ((StartAsyncResult)asyncResult).Result;
    }
    #endregion

    #region Message Handlers
    private void RunningProjectPathResponseMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask)
    {
      var response = (RunningProjectPathResponseMessage)message;
      var task = (Task<StartResult>)originatingTask;
      // An empty running path is treated as a match, so the client is launched when the back end
      // reports no project.
      if (string.IsNullOrEmpty(response.RunningProjectPath) ||
        string.Compare(_torlerenConfiguration.ProjectPath, response.RunningProjectPath, StringComparison.InvariantCultureIgnoreCase) == 0)
      {
        // Running project same as backend
        task.Prop1 = LaunchDisplayClient();
      }
      else
      {
        // Running project different to front end so do not start
        task.Prop1 = StartResult.RunCopyOfWrongProject;
      }

      task.Complete();
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Starts the display client, but should not prompt if not able to 
    /// </summary>
    private StartResult LaunchDisplayClient()
    {
      if (!CanStartRuntime)
      {
        // ProjectSelectionValid error should be showing in front end because
        // can retrieve running project path even when cannot run runtime
        return StartResult.CannotRunStartRuntime;
      }

      // A role value that is not recognised, including the default -1, falls to 0, the
      // client/server argument.
      var computerRole = TorlerenParameterWrapper.GetEnvShort("CLIENT", "ComputerRole", -1);
      int computerRoleParam = 0;
      switch (computerRole)
      {
        case (short)ComputerRole.ProdStandby:
          computerRoleParam = 2;
          break;
        case (short)ComputerRole.ProdActive:
          computerRoleParam = 1;
          break;
        case (short)ComputerRole.Unknown: // ClientServer
        default:
          computerRoleParam = 0;
          break;
      }

      string torlerenArgs = String.Format("/X:{0} /O /L:{1} /R[C:Client]", 
        "ServiceDisplayClient",
        computerRoleParam);
      foreach (string arg in _torlerenConfiguration.TorlerenCommandLineArgs)
      {
        // Disable verification as setting the backup timestamp is not appropriate for the runtime manager run copy
        if (string.Compare(arg, "-v", StringComparison.InvariantCultureIgnoreCase) != 0)
        {
          // Each remaining argument is appended after a single space, e.g.
          // "/X:ServiceDisplayClient /O /L:1 /R[C:Client] -p".
          torlerenArgs = string.Format("{0} {1}", torlerenArgs, arg);
        }
      }

      // In case in middle of monitoring a process stop doing it just in case
      StopMonitoringTheDisplayClient();
      _displayClientProcess = new Process();
      _displayClientProcess.StartInfo.FileName = Path.Combine(_torlerenConfiguration.BinPath, "Torleren32.exe");
      _displayClientProcess.StartInfo.Arguments += torlerenArgs;
      _displayClientProcess.StartInfo.UseShellExecute = false;
      _displayClientProcess.EnableRaisingEvents = true;
      bool started;
      try
      {
        started = _displayClientProcess.Start();
      }
      catch (Win32Exception)
      {
        started = false;
      }
      if (!started)
      {
        _displayClientProcess = null;
        return StartResult.TorlerenModuleNotFound;
      }
      _displayClientProjectPath = _torlerenConfiguration.ProjectPath;

      // Exited is subscribed after Start, so an exit before this line may be missed.
      _displayClientProcess.Exited += displayClientProcess_Exited;
      OnAllowExitChanged();
      return StartResult.Ok;
    }

    private void displayClientProcess_Exited(object sender, EventArgs e)
    {
      var task = new Task(
        TaskQueue,
        t =>
        {
          // Stop BackEnd monitoring the display client
          StopMonitoringTheDisplayClient();

          // A pending restart takes priority. The stored callback receives the result of the new
          // start.
          if (isRestarting)
          {
            isRestarting = false;
            var restartResult = BeginStartDisplayClient(false, restartingCallback);
            if (restartResult != StartResult.Ok)
            {
              restartingCallback(new StartAsyncResult(restartResult));
            }
          }
          else if (!RestartAllFlag)
          {
            OnReadyToExitChanged();
          }
        });

      task.Enqueue();
    }

    private void StopMonitoringTheDisplayClient()
    {
      if (_displayClientProcess != null)
      {
        _displayClientProjectPath = string.Empty;
        _displayClientProcess.Exited -= displayClientProcess_Exited;
        _displayClientProcess = null;

        // While RestartAllFlag is set, AllowExitChanged is not raised, so exit stays blocked
        // during a full restart.
        if (!RestartAllFlag)
        {
          OnAllowExitChanged();
        }
      }
    }
    #endregion
  }
}
