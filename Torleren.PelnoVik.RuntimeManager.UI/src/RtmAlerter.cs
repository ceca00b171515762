/*
 * Turns start failures and alerts into messages for the user. RaiseAlert reacts only to an alert
 * titled "Access Denied": it queues one task on the task queue, and that task calls
 * ReportStartError with ProjectAccessDenied. ResetAlert does nothing. ReportStartError maps each
 * StartResult to a tooltip text, a title, icons and optional status-bar text. It then shows either
 * a modal message box or a balloon on the UserInterface, adding status text in balloon mode when
 * the case asks for it.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
  using System;
  using System.Threading;
  using System.Windows.Forms;

  using RuntimeConfiguration;
  using Resources;

  using Torleren.Platform.Tasks;
  using Torleren.Platform.Tasks.Diagnostics;

  //-----------------------------------------------------------------------------
  class RtmAlerter : IAlertService
  {
    /// <summary>
    /// Receives balloons, status text and the deployment-control flag set by ReportStartError.
    /// </summary>
    private readonly UserInterface _crmGui;
    private readonly ITorlerenConfiguration _configuration;
    private readonly ITaskQueue _taskQueue;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can set it: 0 until the first
    /// access-denied alert, then 1.
    /// </summary>
    private int _accessDeniedAlerted;

    //-------------------------------------------------------------------------
    public RtmAlerter(ITaskQueue taskQueue, UserInterface crmGui, ITorlerenConfiguration configuration)
    {
      _taskQueue = taskQueue;
      _crmGui = crmGui;
      _configuration = configuration;
    }

    //-------------------------------------------------------------------------
    void IAlertService.RaiseAlert(Alert alert)
    {
      // Only the first "Access Denied" alert is reported for the life of this object. The exchange
      // makes this hold across threads, and the flag is never reset.
      if (alert.Title == "Access Denied" &&
          Interlocked.Exchange(ref _accessDeniedAlerted, 1) == 0)
      {
        // The report runs later as a queued task on _taskQueue, not on the thread that called
        // RaiseAlert.
        new Task(
          _taskQueue,
          t => ReportStartError(StartResult.ProjectAccessDenied)).Enqueue();
      }
    }

    //-------------------------------------------------------------------------
    void IAlertService.ResetAlert(Alert alert)
    {
    }

    //-------------------------------------------------------------------------
    public void ReportStartError(StartResult result, bool inBackgroundTask = false)
    {
      // These defaults give an error balloon and a Hand message box with no status text, and each
      // case overrides only what differs. For example, CouldNotConnectToService keeps both error
      // icons but sets showStatusBar and statusText.
      var toolTipText = string.Empty;
      var tooltipTitle = string.Empty;
      var showStatusBar = false;
      var statusText = string.Empty;
      var toolTipIcon = ToolTipIcon.Error;
      var messageBoxIcon = MessageBoxIcon.Hand;

      switch (result)
      {
        case StartResult.TorlerenModuleNotFound:
          // BinPath fills the placeholder in the not-found text, so the message names the folder
          // that was searched.
          toolTipText = string.Format(UIResources.strTorlerenNotFound, _configuration.BinPath);
          tooltipTitle = UIResources.strStopped;
          break;

        case StartResult.NoProjectSelected:
          if (_configuration.DeploymentEnabled)
          {
            toolTipText = UIResources.strNoProjectDeployed;
            tooltipTitle = UIResources.strNoDeployment;

            // With deployment enabled, the missing project is shown as information and deployment
            // and encryption controls are disabled.
            toolTipIcon = ToolTipIcon.Info;
            statusText = UIResources.strNoProjectDeployed;
            messageBoxIcon = MessageBoxIcon.Asterisk ;
            showStatusBar = true;
            // Set here but never cleared by this class, so the controls stay disabled after this
            // report.
            _crmGui.DisableDeploymentAndEncryptionControls = true;
          }
          else
          {
            toolTipText = UIResources.strNoProjectSelected;
            tooltipTitle = UIResources.strNoProject;
          }
          break;

        case StartResult.Exception:
          toolTipText = UIResources.strUnexpectedException;
          tooltipTitle = UIResources.strException;
          break;

        case StartResult.Duplicate:
          toolTipText = UIResources.strDuplicateServer;
          tooltipTitle = UIResources.strShortDuplicateServer;

          break;

        case StartResult.WrongUIArchitecture:
          toolTipText = UIResources.strCannotRun64BitProcessOn32BitOS;
          tooltipTitle = UIResources.strStopped;

          break;

        case StartResult.RunCopyOfWrongProject:
          toolTipText = UIResources.strStartChangedProjError;
          tooltipTitle = UIResources.strStopped;

          break;

        case StartResult.CouldNotConnectToService:
          toolTipText = UIResources.strCannotConnectToService;
          tooltipTitle = UIResources.strServiceDisconnected;

          showStatusBar = true;
          statusText = UIResources.strServiceDisconnected;

          break;

        // Uses the same tooltip text and title as CouldNotConnectToService. Only the status-bar
        // text differs, showing access denied instead of disconnected.
        case StartResult.ProjectAccessDenied:

          toolTipText = UIResources.strCannotConnectToService;
          tooltipTitle = UIResources.strServiceDisconnected;

          showStatusBar = true;
          statusText = UIResources.strErrAccessDenied;

          break;

        case StartResult.CannotRunStartRuntime:
          toolTipText = UIResources.strCannotStartRuntime;
          tooltipTitle = UIResources.strCannotStartRuntimeTitle;

          showStatusBar = true;
          statusText = UIResources.strCannotStartRuntime;

          break;

        case StartResult.ProfileNotFound:
          // ProfileName fills the placeholder in the profile-not-found text.
          toolTipText = String.Format(UIResources.strProfileNotFound, _configuration.ProfileName);
          tooltipTitle = UIResources.strInvalidProfile;

          break;

        case StartResult.TorlerenConfigurationChanged:
          toolTipText = UIResources.strTorlerenConfigurationChanged;
          tooltipTitle = UIResources.strStopped;

          break;

        case StartResult.UnexpectedError:
          toolTipText = UIResources.strUnexpectedError;
          tooltipTitle = UIResources.strStopped;

          break;

        // This result reuses the generic unexpected-error text.
        case StartResult.CannotEncryptProjectDueToNotBeingDongleServer:
          toolTipText = UIResources.strUnexpectedError;
          tooltipTitle = UIResources.strStopped;

          break;

        case StartResult.CannotCreateRunCopyBecauseProjectHasBeenEncrypted:
          toolTipText = UIResources.strRunCopyConflictWithDeployment;
          tooltipTitle = UIResources.strStopped;

          break;

        case StartResult.SecurityConfigurationInvalid:
          toolTipText = UIResources.strSecurityConfigurationInvalid;
          tooltipTitle = UIResources.strStopped;

          break;

        // Ok and NotCompiled are not errors, so nothing is shown. The service proxy returns
        // NotCompiled when there is nothing to start.
        case StartResult.Ok:
        case StartResult.NotCompiled:
          return;

        default:
          // Any StartResult without a case throws, so a new enum value needs a case here.
          throw new ArgumentOutOfRangeException();
      }

      // Message box mode returns early, so neither the balloon nor the status bar is updated.
      if (inBackgroundTask)
      {
        // This dialog uses messageBoxIcon and the application title text. tooltipTitle and
        // toolTipIcon are not used in this mode.
        MessageBox.Show(toolTipText, RuntimeManager.Instance.TitleText, MessageBoxButtons.OK, messageBoxIcon);
        return;
      }
      else
      {
         _crmGui.ShowBalloon(toolTipText, tooltipTitle, toolTipIcon);
      }

      // Only four results set the status bar: CouldNotConnectToService, ProjectAccessDenied,
      // CannotRunStartRuntime, and NoProjectSelected when deployment is enabled.
      if (showStatusBar)
      {
        _crmGui.SetErrorStatus(statusText);
      }
    }
  }
}
