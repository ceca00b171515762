/*
 * Runs the tray-resident Windows Forms window that lists the managed runtime processes and lets
 * the user start, stop, restart, reload and inspect them. In its Load handler the form subscribes
 * to process, manager-state and deployment events raised by the RuntimeManager singleton and its
 * BackEndProxy. It rebuilds or patches list rows from the process info kept in each item's Tag,
 * and it detaches the same handlers in FormClosing before cleanup. Manager state drives the two
 * bulk buttons, and the text of btnAll records what a click on it will do. A connect timeout task
 * created on load marks the window as still waiting for its first connection; the first
 * non-disconnected manager state disposes it and may start processes automatically.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using Torleren.PelnoVik.InterProcessComms;
using Torleren.PelnoVik.RuntimeManager.Resources;
using Torleren.Platform.Tasks;
using Torleren.Platform.Logging;

namespace Torleren.PelnoVik.RuntimeManager
{
    /// <summary>
    /// The window is hidden most of the time: Load hides it, the Close button only hides it, and
    /// HideManagerIfReady hides it once every process runs. The tray icon, its balloons and
    /// bringToFront bring it back.
    /// </summary>
    public class UserInterface : Form
    {
        /// <summary>
        /// Height allowed per list group header when ProcessListChanged resizes the form to fit its
        /// rows; one extra header's worth is always added.
        /// </summary>
        private const int grpHeaderHeight = 45;
        /// <summary>
        /// Pixels left unassigned when listView_Resize widens the message column to fill the list.
        /// </summary>
        private const int colHeaderBuffer = 3;
        
        /// <summary>
        /// Read by ResetErrorStatus, runtimeManager_ConfiguredSecurityModeChanged and
        /// runtimeManager_DeploymentEnabledChanged. Within this form only
        /// EnableDeploymentAndEncryptionControls clears it; the public property can set it either
        /// way.
        /// </summary>
        private bool disableDeploymentAndEncryptionControls = false;

        /// <summary>
        /// Non-null from Load until the first non-Disconnected manager state or until its own
        /// callback runs. While it is set, ManagerDisconnectedHandler stays silent, Activated keeps
        /// the form hidden, and ManagerStateChanged treats the next state as the first connection.
        /// </summary>
        private TimerTask connectTimeoutTask;

        private IContainer components;
        private TableLayoutPanel tableLayoutPanel2;
        private Button btnAll;
        private Button btnClose;
        private Button btnHelp;
        private ColumnHeader colHeaderCPU;
        private ColumnHeader colHeaderProcess;
        private ColumnHeader colHeaderStatus;
        private ColumnHeader colHeaderMsg;
        private PictureBox pictureBox;
        private ContextMenuStrip contextMenuStripOnListView;
        private ToolStripMenuItem startToolStripMenuItem;
        private ToolStripMenuItem stopToolStripMenuItem;
        private NotifyIcon notifyIcon;
        private ToolStripMenuItem restartToolStripMenuItem;
        private ToolStripMenuItem cancelToolStripMenuItem;
        private ToolStripMenuItem reloadToolStripMenuItem;
        private ToolTip toolTipRunningFor;
        private Label torlerenVersionString;
        private ColumnHeader colHeaderProcessID;
        private ContextMenuStrip contextMenuOnNotifyIconRightClick;
        private ToolStripMenuItem showToolStripMenuItem;
        private BufferedListView listView;
        private ToolStripMenuItem kernelToolStripMenuItem;
        private ToolStripMenuItem dumpKernelToolStripMenuItem;
        private ColumnHeader colHeaderType;
        private Button btnRestartAll;
        private Label torlerenProjectName;
        private Label encryptionStatusLabel;
        private Label deployedVersionLabel;
        private Label encryptionLabel;
        private Label label3;
        private TableLayoutPanel tableLayoutPanel1;
        private Label deploymentVersionLabel;

        /// <summary>
        /// DisableDeploymentAndEncryptionControls is only set to true if fetching the deployment information fails.
        /// </summary>
        public bool DisableDeploymentAndEncryptionControls
        {
            get { return this.disableDeploymentAndEncryptionControls; }
            set { this.disableDeploymentAndEncryptionControls = value; }
        }

        /// <summary>
        /// A relative path, so it is resolved against the process's current working directory; when
        /// the file is absent the logo set in InitializeComponent stays.
        /// </summary>
        private readonly string productLogo = "CRMSplash.bmp";
        /// <summary>
        /// Relative to Application.StartupPath, with which Load combines it; btnHelp_Click also
        /// names this path in its warning when help cannot be shown.
        /// </summary>
        private readonly string HelpFile = @"Help\Runtime Manager Help\Default.htm";

        /// <summary>
        /// Windows sends this message to ask each top-level window whether the session may end;
        /// WndProc answers it from configuration.
        /// </summary>
        private const int WM_QUERYENDSESSION = 0x11;
        private const int WM_ENDSESSION = 0x16;
        /// <summary>
        /// 300000 ms is five minutes; ShowBalloon passes it as the balloon timeout.
        /// </summary>
        private readonly int timeOutOfBalloonTip = 300000; // ms

        public UserInterface()
        {
            // Localised text is filled in after InitializeComponent, so the resource strings set
            // here replace the defaults. The labels that depend on the back end keep their
            // placeholder text until Load reads the proxy.
            InitializeComponent();

            Text = UIResources.strTitleText;

            if (File.Exists(productLogo))
                pictureBox.Image = Image.FromFile(productLogo);

            colHeaderCPU.Text = UIResources.strCPU;
            colHeaderProcess.Text = UIResources.strColHeaderProcessText;
            colHeaderStatus.Text = UIResources.strColHeaderStatusText;
            colHeaderMsg.Text = UIResources.strColHeaderMsgText;
            btnAll.Text = UIResources.strBtnStartAllText;
            btnRestartAll.Text = UIResources.strBtnRestartAllText;
            btnClose.Text = UIResources.strBtnCloseText;
            btnHelp.Text = UIResources.strBtnHelpText;
            notifyIcon.Text = UIResources.strTitleText;
            notifyIcon.Icon = UIResources.Torleren;
            encryptionLabel.Text = UIResources.strEncryptionLabel;
            deploymentVersionLabel.Text = UIResources.strDeploymentVersionLabel;
            InterOpUtil.BuildType buildType = InterOpUtil.GetBuildType();
            // Release builds show the build label in midnight blue, and any other build type shows
            // it in orange-red.
            Color labelColor = (buildType == InterOpUtil.BuildType.Release) ? Color.MidnightBlue : Color.OrangeRed;
            torlerenVersionString.ForeColor = labelColor;
            torlerenVersionString.Text = InterOpUtil.GetBuildLabel();
            torlerenVersionString.Visible = true;
            torlerenProjectName.Visible = true;
            encryptionStatusLabel.Visible = true;
            encryptionLabel.Visible = true;
            // The deployment version pair stays hidden until Load or
            // runtimeManager_DeploymentEnabledChanged learns whether deployment is enabled.
            deployedVersionLabel.Visible = false;
            deploymentVersionLabel.Visible = false;         
        }
      
        /// <summary>
        /// Shows a balloon tip of the userInterface
        /// </summary>
        /// <param name="balloonText">Text displayed as tooltip in balloon</param>
        /// <param name="tipText">Text displayed as tooltip when hovered over icon</param>
        /// <param name="icon">Icon to use for the balloon tip, 
        /// which takes the form of System.Windows.Forms.ToolTipIcon</param>
        public void ShowBalloon(string balloonText, string tipText, ToolTipIcon icon)
        {   
            // For Info, Warning and Error alike, the tray text becomes tipText and the icon
            // becomes the error icon, and the message is written to the event log at the level
            // matching the icon. ToolTipIcon.None skips all three and only shows the balloon.
            if (icon == ToolTipIcon.Info)
            {   
                notifyIcon.Text = tipText;
                notifyIcon.Icon = UIResources.TorlerenError;
                RuntimeManager.Instance.EventLog.Information(balloonText);
            }
            else if (icon == ToolTipIcon.Warning)
            {
                notifyIcon.Text = tipText;
                notifyIcon.Icon = UIResources.TorlerenError;
                RuntimeManager.Instance.EventLog.Warning(balloonText);
            }
            else if (icon == ToolTipIcon.Error)
            {
                notifyIcon.Text = tipText;
                notifyIcon.Icon = UIResources.TorlerenError;
                RuntimeManager.Instance.EventLog.Error(balloonText);                
            }

            // The balloon title comes from the runtime manager, the same text that Load puts in
            // the window caption.
            notifyIcon.ShowBalloonTip(this.timeOutOfBalloonTip, RuntimeManager.Instance.TitleText, balloonText, icon);

            // bringToFront does nothing in Hidden mode, so there the balloon is the only visible
            // sign of the event.
            bringToFront();
        }

        /// <summary>
        /// Hides the balloon tip on the userInterface.
        /// </summary>
        public void HideBalloon()
        {
            // Removing the tray icon and adding it back takes down whatever balloon it is showing,
            // and the icon itself stays visible afterwards.
            notifyIcon.Visible = false;
            notifyIcon.Visible = true;
        }

        public void SetErrorStatus(string message)
        {
            // The encryption label is reused as the error line. The status value beside it is
            // hidden, and the label's width is capped at the header table's width so the AutoSize
            // label wraps long messages inside the panel. ResetErrorStatus puts the text and
            // colour back.
            encryptionStatusLabel.Visible = false;
            encryptionLabel.MaximumSize = new Size(tableLayoutPanel1.Size.Width, encryptionLabel.MaximumSize.Height);
            encryptionLabel.Visible = true;

            encryptionLabel.Text = message;
            encryptionLabel.ForeColor = Color.Red;
        }

        public void ResetErrorStatus()
        {
            // Both encryption labels are left hidden; callers such as
            // runtimeManager_ConfiguredSecurityModeChanged show them again. While the deployment
            // and encryption controls are disabled, the error text stays in place and only its
            // colour is reset.
            encryptionStatusLabel.Visible = false;
            encryptionLabel.Visible = false;
            if (!disableDeploymentAndEncryptionControls)
                encryptionLabel.Text = UIResources.strEncryptionLabel;
            encryptionLabel.ForeColor = SystemColors.WindowText;
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                // Returning 1 lets Windows end the session, and returning zero asks it to hold
                // off, so with AllowWinShutdown off a logoff or shutdown is refused while this
                // window exists. This message is answered here without reaching the base handler;
                // every other message goes to the base Form.
                case WM_QUERYENDSESSION:
                    if(RuntimeManager.Instance.TorlerenConfiguration.AllowWinShutdown)
                        m.Result = (IntPtr)1;
                    else 
                        m.Result = IntPtr.Zero;
                    break;

                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        private bool areAllProcessesInStatus(InstanceStateEnum state)
        {
            // Starts at true and returns false at the first row whose state differs, so an empty
            // list counts as every row being in the state.
            bool result = true;
            foreach(ListViewItem item in listView.Items)
            {    
               if (((TorlerenProcessInfo)item.Tag).State != state)
                {
                    result = false;
                    break;
                }
            }
            return result;
        }

        private void bringToFront()
        {
            // In Hidden configuration the window is never shown by balloon clicks, the tray menu,
            // the first connection or the Stopping state.
            if (RuntimeManager.Instance.TorlerenConfiguration.Hidden)
                return;

            Show();
            Activate();
        }

        /// <summary>
        /// Standby and Degraded show the state name. Any state not listed, including
        /// Disconnected, throws ArgumentOutOfRangeException.
        /// </summary>
        private string processStateToString(InstanceStateEnum state, bool inDemoMode)
        {
            string text = string.Empty;
            switch (state) 
	        {
                case InstanceStateEnum.Stopped:
                    text = UIResources.strStopped;
                    break;
		        case InstanceStateEnum.Starting:
                    text = UIResources.strStarting;
                    break;
                case InstanceStateEnum.Running:
                    // Demo mode appends the demo text in parentheses; for example, running text R
                    // and demo text D give "R (D)".
                    if (inDemoMode)
                    {
                        text = String.Format("{0} ({1})", UIResources.strRunning, UIResources.strDemo);
                    }
                    else
                    {
                        text = UIResources.strRunning;    
                    }
                    break;
                case InstanceStateEnum.Hanging:
                    text = UIResources.strHanging;
                    break;
                case InstanceStateEnum.Stopping:
                    text = UIResources.strStopping;
                    break;
                case InstanceStateEnum.Reloading:
                    text = UIResources.strReloading;
                    break;
                case InstanceStateEnum.Exception:
                    text = UIResources.strException;
                    break;
                case InstanceStateEnum.Connecting:
                    text = UIResources.strConnecting;
                    break;
                case InstanceStateEnum.Standby:
                    text = "Standby";
                    break;
                case InstanceStateEnum.Degraded:
                    text = "Degraded";
                    break;
                case InstanceStateEnum.Disconnected:
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return text;            
        }

        private ListViewItem FindListViewItem(string processToString)
        {
            ListViewItem result = null;
            foreach (ListViewItem item in listView.Items)
            {
                // Matches the process key with a culture-invariant, case-insensitive comparison
                // and returns the first match. A null result means the process is not in the
                // current list, and the event handlers then leave the rows alone.
                if (String.Compare(((TorlerenProcessInfo)item.Tag).ProcessToString, processToString, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    result = item;
                    break;
                }
            }
            return result;
        }

        private void updateMessage(ListViewItem theItem)
        {	 
            TorlerenProcessInfo torlerenProcessInfo = (TorlerenProcessInfo) theItem.Tag;

            // The checks run in priority order: an exception in progress, then a stopped process
            // that exited with an exception, then the process's own message. Both exception cases
            // replace the process message entirely.
            if (torlerenProcessInfo.State == InstanceStateEnum.Exception)
            {	      
                theItem.SubItems[colHeaderMsg.Index].Text = UIResources.strExceptionInProgressMessage;
                return;

            }

            if (torlerenProcessInfo.State == InstanceStateEnum.Stopped && torlerenProcessInfo.ExceptionExit)
            {
                theItem.SubItems[colHeaderMsg.Index].Text = UIResources.strExceptionCompletedMessage;
                return;
            }

            // Gas of zero shows the message on its own; any other Gas value is formatted together
            // with the message through strMessageWithGasText.
            if (torlerenProcessInfo.Gas == 0)
            {
                theItem.SubItems[colHeaderMsg.Index].Text = torlerenProcessInfo.Message;
            }
            else
            {
                string message = String.Format(UIResources.strMessageWithGasText, torlerenProcessInfo.Message, torlerenProcessInfo.Gas);
                theItem.SubItems[colHeaderMsg.Index].Text = message;
            }
        }

        #region Event Processors 

        private void userInterface_FormClosing(object sender, FormClosingEventArgs e)
        {
            // While the back end is not ready to exit, closing becomes a shutdown request. The
            // window hides, and if the shutdown starts, the close is cancelled so the form and its
            // subscriptions stay alive. If StartShutdown does not succeed, the close goes ahead as
            // if the back end were ready.
            if ( !RuntimeManager.Instance.BackEndProxy.ReadyToExit)
            {
                Hide();
                StartResult result = RuntimeManager.Instance.StartShutdown(ShutdownModes.ShutdownClient);
                if (result == StartResult.Success)
                {
                    e.Cancel = true;
                    return;
                }               
            }

            // The task is always disposed and nulled together, and the null checks in
            // ManagerDisconnectedHandler, Activated and ManagerStateChanged rely on that pairing.
            if (connectTimeoutTask != null)
            {
                connectTimeoutTask.Dispose();
                connectTimeoutTask = null;
            }

            // This list must match the subscriptions made in userInterface_Load one for one. A
            // handler attached there and not removed here stays attached to the singleton or its
            // proxy after the form is gone.
            RuntimeManager.Instance.ProcessListChanged -= this.runtimeManager_ProcessListChanged;
            RuntimeManager.Instance.ProcessStateChanged -= this.runtimeManager_ProcessStateChanged;
            RuntimeManager.Instance.ProcessInfoChanged -= this.runtimeManager_ProcessInfoChanged;
            RuntimeManager.Instance.ManagerStateChanged -= this.runtimeManager_ManagerStateChanged;
            RuntimeManager.Instance.BackEndProxy.RunningProjectNameChanged -= this.runtimeManager_RunningProjectNameChanged;
            RuntimeManager.Instance.BackEndProxy.RunningProjectVersionChanged -= this.runtimeManager_RunningProjectVersionChanged;
            RuntimeManager.Instance.BackEndProxy.DeploymentEnabledChanged -= this.runtimeManager_DeploymentEnabledChanged;
            RuntimeManager.Instance.BackEndProxy.ConfiguredSecurityModeChanged -= this.runtimeManager_ConfiguredSecurityModeChanged;
            RuntimeManager.Instance.BackEndProxy.CanStartRuntimeChanged -= this.runtimeManager_CanStartRuntimeChanged;
            RuntimeManager.Instance.NewDeploymentAvailable -= this.runtimeManager_NewDeploymentAvailable;
            RuntimeManager.Instance.NewDeploymentLoaded -= this.RuntimeManagerNewDeploymentLoaded;
            RuntimeManager.Instance.BackEndProxy.AllowExitChanged -= this.runtimeManager_AllowExitChanged;

            // Reached only when the close is not cancelled, after every handler has been detached.
            RuntimeManager.Instance.Cleanup();
        }

        private void runtimeManager_ProcessStateChanged(TorlerenProcessInfo newTorlerenProcessInfo)
        {
            // The row is found by process key, and its Tag is replaced with the new info before
            // anything else, so updateMessage and later context menus read the new state.
            ListViewItem theItem = FindListViewItem(newTorlerenProcessInfo.ProcessToString);
            if (theItem != null)
            {
                TorlerenProcessInfo oldTorlerenProcessInfo  = (TorlerenProcessInfo)theItem.Tag;

                theItem.Tag = newTorlerenProcessInfo;

                string state = processStateToString(newTorlerenProcessInfo.State, newTorlerenProcessInfo.InDemoMode);

                // Status and PID are rewritten together, and only when the formatted status text
                // differs from the text the row already shows.
                if (state != theItem.SubItems[colHeaderStatus.Index].Text)
                {
                    theItem.SubItems[colHeaderStatus.Index].Text = state;
                    theItem.SubItems[colHeaderProcessID.Index].Text = processIdToString(newTorlerenProcessInfo.ProcessId);
                }

                // Balloon texts use the name shown in the Process column, which for several
                // components is their comma-joined names.
                string process = theItem.SubItems[colHeaderProcess.Index].Text;

                if (newTorlerenProcessInfo.State == InstanceStateEnum.Hanging)
                {
                    ShowBalloon(String.Format(UIResources.strBalloonTipHanging, process), UIResources.strHanging, ToolTipIcon.Warning);
                }
                else if (newTorlerenProcessInfo.State == InstanceStateEnum.Stopped)
                {
                    // Abnormal and system-abort exits are checked before an exception exit, so a
                    // process with both kinds of flag gets the Stopped balloon. A clean stop shows
                    // no balloon and leaves the tray icon and text as they were.
                    if (newTorlerenProcessInfo.AbnormalExit || newTorlerenProcessInfo.SysAbortExit)
                    {
                        ShowBalloon(String.Format(UIResources.strBalloonTipStopped, process), UIResources.strStopped, ToolTipIcon.Error);
                    }
                    else if (newTorlerenProcessInfo.ExceptionExit)
                    {
                        ShowBalloon(String.Format(UIResources.strBalloonTipExceptionCompleted, process), UIResources.strException, ToolTipIcon.Error);
                    }
                }
                else if (newTorlerenProcessInfo.State == InstanceStateEnum.Exception)
                {
                    ShowBalloon(String.Format(UIResources.strBalloonTipExceptionInProgress, process), UIResources.strException, ToolTipIcon.Error);
                }
                else // when it is another state, its the normal state 
                {
                    // Any other state restores the normal tray text and icon that ShowBalloon
                    // replaced.
                    notifyIcon.Text = UIResources.strTitleText;
                    notifyIcon.Icon = UIResources.Torleren;
                }

                updateMessage(theItem);
            }

            // Runs even when the process is not in the list.
            HideManagerIfReady();
        }

        private void runtimeManager_ProcessInfoChanged(TorlerenProcessInfo newTorlerenProcessInfo)
        {
            // Unlike runtimeManager_ProcessStateChanged, this only swaps the Tag and redoes the
            // message cell; the status and PID cells keep their text.
            ListViewItem theItem = FindListViewItem(newTorlerenProcessInfo.ProcessToString);
            if (theItem != null)
            {
                theItem.Tag = newTorlerenProcessInfo;
                updateMessage(theItem);
            }
        }

        private void contextMenuStripOnListView_Opening(object sender, CancelEventArgs e)
        {
            // Disable showing a context menu
            e.Cancel = true;

            // The menu is rebuilt on every opening from the shared menu item instances. It is
            // cancelled up front and uncancelled at the end only if at least one item was added,
            // so having no selection or a Disconnected manager leaves it cancelled.
            if(listView.SelectedItems.Count > 0 && RuntimeManager.Instance.BackEndProxy.ManagerState != InstanceStateEnum.Disconnected)
            {
                ContextMenuStrip theContextMenuStrip = (ContextMenuStrip)sender;
                theContextMenuStrip.Items.Clear();

                ListViewItem listViewItem = listView.SelectedItems[0];
                TorlerenProcessInfo torlerenProcessInfo = (TorlerenProcessInfo)listViewItem.Tag;

                if (torlerenProcessInfo.ProcessIs64bit && !Environment.Is64BitOperatingSystem)
                {
                    // No menu for x64 processes on a non-x64 machine.
                    return;
                }
                
                // Items by process state: Stopped gives Start; Starting gives Cancel, an optional
                // Kernel and Dump Kernel; Running gives Restart, Stop, an optional Reload and
                // Kernel, and Dump Kernel; Hanging gives an always-enabled Restart; Exception
                // gives Cancel. Configuration access flags enable or disable most items rather
                // than remove them. Kernel is the exception: it is added only when AccessKernel is
                // set.
                switch (torlerenProcessInfo.State)
                {
                    case InstanceStateEnum.Stopped:
                        // Stopped, start option
                        theContextMenuStrip.Items.Add(startToolStripMenuItem);
                        startToolStripMenuItem.Enabled = true;
                        break;
                    case InstanceStateEnum.Starting:
                        // Starting, cancel and kernel option
                        theContextMenuStrip.Items.Add(cancelToolStripMenuItem);
                        cancelToolStripMenuItem.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessCancel;

                        if (RuntimeManager.Instance.TorlerenConfiguration.AccessKernel)
                        {
                            theContextMenuStrip.Items.Add(kernelToolStripMenuItem);
                            kernelToolStripMenuItem.Enabled = true;
                        }

                        theContextMenuStrip.Items.Add(dumpKernelToolStripMenuItem);
                        dumpKernelToolStripMenuItem.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessDumpKernel;

                        break;
                    case InstanceStateEnum.Running:
                        // Running, stop, restart and kernel option
                        theContextMenuStrip.Items.Add(restartToolStripMenuItem);
                        restartToolStripMenuItem.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessShutdown;

                        theContextMenuStrip.Items.Add(stopToolStripMenuItem);
                        stopToolStripMenuItem.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessShutdown;

                        if(torlerenProcessInfo.SupportsReload)
                        {
                            theContextMenuStrip.Items.Add(reloadToolStripMenuItem);
                            reloadToolStripMenuItem.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessReload;
                        }

                        if(RuntimeManager.Instance.TorlerenConfiguration.AccessKernel)
                        {
                            theContextMenuStrip.Items.Add(kernelToolStripMenuItem);
                            kernelToolStripMenuItem.Enabled = true;
                        }

                        theContextMenuStrip.Items.Add(dumpKernelToolStripMenuItem);
                        dumpKernelToolStripMenuItem.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessDumpKernel;

                        break;
                    case InstanceStateEnum.Hanging:
                        // Hanging, restart
                        theContextMenuStrip.Items.Add(restartToolStripMenuItem);
                        restartToolStripMenuItem.Enabled = true;
                        break;
                    case InstanceStateEnum.Exception:
                        // Exception in progress, cancel
                        theContextMenuStrip.Items.Add(cancelToolStripMenuItem);
                        cancelToolStripMenuItem.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessCancel;
                        break;
                    case InstanceStateEnum.Stopping:
                        // Stopping, no contextmenu to allow
                        break;
                    case InstanceStateEnum.Reloading:
                        // Reloading, no contextmenu to allow
                        break;
                    case InstanceStateEnum.Connecting:
                        // Connecting, no contextmenu to allow
                        break;
                    case InstanceStateEnum.Standby:
                        break;
                    case InstanceStateEnum.Degraded:
                        break;
                    // A Disconnected process state throws here, as it does in
                    // processStateToString.
                    case InstanceStateEnum.Disconnected:
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                e.Cancel = (theContextMenuStrip.Items.Count <= 0);
            }
        }

        private void startToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Each menu handler rechecks the selection because getSelectedProcess reads
            // SelectedItems[0], which throws on an empty selection.
            if (listView.SelectedItems.Count > 0)
            {
                TorlerenProcessInfo torlerenProcessInfo = getSelectedProcess();
                RuntimeManager.Instance.Start(torlerenProcessInfo.ProcessToString);
            }
        }

        private void stopToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (listView.SelectedItems.Count > 0)
            {
                TorlerenProcessInfo torlerenProcessInfo = getSelectedProcess();
                RuntimeManager.Instance.Stop(torlerenProcessInfo.ProcessToString);
            }
        }

        private void restartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (listView.SelectedItems.Count > 0)
            {
                TorlerenProcessInfo torlerenProcessInfo = getSelectedProcess();
                RuntimeManager.Instance.Restart(torlerenProcessInfo.ProcessToString);
            }
        }

        private void cancelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Cancel is sent as a Stop request for the selected process.
            if (listView.SelectedItems.Count > 0)
            {
                TorlerenProcessInfo torlerenProcessInfo = getSelectedProcess();
                RuntimeManager.Instance.Stop(torlerenProcessInfo.ProcessToString);
            }
        }

        private void kernelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (listView.SelectedItems.Count > 0)
            {
                TorlerenProcessInfo torlerenProcessInfo = getSelectedProcess();
                RuntimeManager.Instance.ShowKernel(torlerenProcessInfo.ProcessToString);
            }
        }

        private void dumpKernelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (listView.SelectedItems.Count > 0)
            {
                TorlerenProcessInfo torlerenProcessInfo = getSelectedProcess();
                RuntimeManager.Instance.DumpKernel(torlerenProcessInfo.ProcessToString);
            }
        }

        private void reloadToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (listView.SelectedItems.Count > 0)
            {
                TorlerenProcessInfo torlerenProcessInfo = getSelectedProcess();
                RuntimeManager.Instance.ReloadRDB(torlerenProcessInfo.ProcessToString);
            }
        }

        private TorlerenProcessInfo getSelectedProcess()
        {
            // Callers must first check that an item is selected.
            return (TorlerenProcessInfo)listView.SelectedItems[0].Tag;
        }

        private void btnRestartAll_Click(object sender, EventArgs e)
        {
            // The bulk buttons are disabled only once the shutdown-and-restart request has
            // started; ManagerStateChanged enables them again as new states arrive.
            if (RuntimeManager.Instance.StartShutdown(ShutdownModes.ShutdownAndRestartClient) == StartResult.Success)
            {
                btnRestartAll.Enabled = false;
                btnAll.Enabled = false;
            }
        }

        private void btnAll_Click(object sender, EventArgs e)
        {
            // The button's text is its mode. Only the Start All text starts processes, and both
            // Cancel All and Shutdown All lead to a client shutdown. InitializeComponent sets
            // Shutdown All, so until a Stopped manager state switches the text, a click takes the
            // shutdown branch.
            if (btnAll.Text == UIResources.strBtnStartAllText)
            {
                AsyncCallback callback = delegate(IAsyncResult asyncResult)
                {
                    // Start success:  Do nothing on success, since buttons may not be loaded yet
                    //                 and buttons are correctly set in ManagerStateChanged event handler.
                    // Start error:    Reset everything to enabled, so that the user can try again.
                    StartResult endResult = RuntimeManager.Instance.EndStartCRM(asyncResult);
                    if (endResult != StartResult.Success)
                    {
                        btnAll.Enabled = true;
                    }
                };
                // The arguments are true, true, false, whereas the automatic start in
                // ManagerStateChanged passes false for all three. The callback only re-enables the
                // button when the start fails.
                StartResult result = RuntimeManager.Instance.BeginStartCRM(true, true, false, callback);
                if (result == StartResult.Success)
                {
                    btnAll.Enabled = false;
                }
            }
            else
            {
                if (RuntimeManager.Instance.StartShutdown(ShutdownModes.ShutdownClient) == StartResult.Success)
                {
                    // CancellingAll stays set until a Stopped manager state clears it. While it is
                    // set, the Starting state keeps btnAll disabled.
                    CancellingAll = true;
                    btnAll.Enabled = false;
                    btnRestartAll.Enabled = false;
                }
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Only hides the window; the form, tray icon and subscriptions live on. Closing the
            // form itself goes through userInterface_FormClosing.
            Hide();
        }

        private void notifyIcon_Click(object sender, EventArgs e)
        {
            // The cast holds because this handler is wired to MouseClick; right clicks are left to
            // the tray context menu.
            if (((MouseEventArgs)e).Button != MouseButtons.Right)
                bringToFront();
        }

        private void notifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            bringToFront();
        }

        private void notifyIcon_BalloonTipClosed(object sender, EventArgs e)
        {
            // In Hidden mode no window is ever shown to close, so a balloon that closes after the
            // back end is ready to exit ends the application.
            if (RuntimeManager.Instance.TorlerenConfiguration.Hidden && RuntimeManager.Instance.BackEndProxy.ReadyToExit)
                Application.Exit();
        }

        private void showToolStripMenuItem_Click(object sender, EventArgs e)
        {
            bringToFront();
        }

        private void userInterface_Load(object sender, EventArgs e)
        {
            // With the debug-ini error, no connection wait is set up and both bulk buttons are
            // disabled. Otherwise the timeout task marks the form as waiting for its first manager
            // state.
            if (RuntimeManager.Instance.TorlerenConfiguration.Error != StartResult.Client_DebugIniNotFoundDebugLevel)
            {
                // Set up a task to periodically perform the connect timeout processing...
                connectTimeoutTask = new TimerTask(10000, 10000, RuntimeManager.Instance.TaskQueue,
                    t =>
                    {
                        // The task must be disposed and nulled before ManagerDisconnectedHandler
                        // is called, because that handler returns at once while the task is
                        // non-null; in the other order the timeout would never show the disconnect
                        // balloon.
                        connectTimeoutTask.Dispose();
                        connectTimeoutTask = null;

                        ManagerDisconnectedHandler();
                    }
                    );
            }
            else
            {
                btnRestartAll.Enabled = btnAll.Enabled = false;
            }

            // Handlers are attached before Initialise, so events raised while it runs already
            // reach the form; userInterface_FormClosing detaches the same list.
            RuntimeManager.Instance.ProcessListChanged += this.runtimeManager_ProcessListChanged;
            RuntimeManager.Instance.ProcessStateChanged += this.runtimeManager_ProcessStateChanged;
            RuntimeManager.Instance.ProcessInfoChanged += this.runtimeManager_ProcessInfoChanged;
            RuntimeManager.Instance.ManagerStateChanged += this.runtimeManager_ManagerStateChanged;
            RuntimeManager.Instance.BackEndProxy.RunningProjectNameChanged += this.runtimeManager_RunningProjectNameChanged;
            RuntimeManager.Instance.BackEndProxy.RunningProjectVersionChanged += this.runtimeManager_RunningProjectVersionChanged;
            RuntimeManager.Instance.BackEndProxy.DeploymentEnabledChanged += this.runtimeManager_DeploymentEnabledChanged;
            RuntimeManager.Instance.BackEndProxy.ConfiguredSecurityModeChanged += this.runtimeManager_ConfiguredSecurityModeChanged;
            RuntimeManager.Instance.BackEndProxy.CanStartRuntimeChanged += this.runtimeManager_CanStartRuntimeChanged;
            RuntimeManager.Instance.NewDeploymentAvailable += this.runtimeManager_NewDeploymentAvailable;
            RuntimeManager.Instance.NewDeploymentLoaded += this.RuntimeManagerNewDeploymentLoaded;
            RuntimeManager.Instance.BackEndProxy.AllowExitChanged += this.runtimeManager_AllowExitChanged;

            // Only Success and the debug-ini result let the application carry on; any other result
            // requests exit.
            switch (RuntimeManager.Instance.Initialise())
            {
                case StartResult.Success:
                case StartResult.Client_DebugIniNotFoundDebugLevel:
                    break;

                default:
                    Application.Exit();
                    break;
            }

            // Hide the user interface once it is loaded ...
            Visible = false;
            // The window starts hidden, with only the tray icon showing; ManagerStateChanged
            // brings it forward when the first connection arrives.
            notifyIcon.Visible = true;

            // The close box is shown only while the back end allows exit, and
            // runtimeManager_AllowExitChanged keeps it in step.
            ControlBox = RuntimeManager.Instance.BackEndProxy.AllowExit;
            Text = RuntimeManager.Instance.TitleText;
            notifyIcon.Text = RuntimeManager.Instance.TitleText;
            torlerenProjectName.Text = RuntimeManager.Instance.BackEndProxy.RunningProjectName;
            encryptionStatusLabel.Text = securityModeToString(RuntimeManager.Instance.BackEndProxy.ConfiguredSecurityMode);
            encryptionStatusLabel.ForeColor = securityModeToColor(RuntimeManager.Instance.BackEndProxy.ConfiguredSecurityMode);
            deploymentVersionLabel.Visible = RuntimeManager.Instance.BackEndProxy.DeploymentEnabled;
            deployedVersionLabel.Visible = RuntimeManager.Instance.BackEndProxy.DeploymentEnabled;
            deployedVersionLabel.Text = RuntimeManager.Instance.BackEndProxy.RunningProjectVersion;

            // HTML5 version of the help file
            Techdo32.Html5HelpInitialize(Path.Combine(Application.StartupPath, HelpFile));
        }

        private void ManagerDisconnectedHandler()
        {
            // Stays silent while the first connection is still awaited. After that it reports a
            // failed or lost connection, and it does so when running as a service or, outside
            // service mode, only when no system shutdown is under way.
            if (connectTimeoutTask != null)
                return;

            if (RuntimeManager.Instance.TorlerenConfiguration.RunAsService || !RuntimeManager.Instance.SystemShutdownFlag)
            {
                ShowBalloon(UIResources.strCannotConnectToService, UIResources.strServiceDisconnected, ToolTipIcon.Error);
                btnAll.Enabled = false;
                btnRestartAll.Enabled = false;
            }
        }

        private void UserInterface_Activated(object sender, EventArgs e)
        {
            // Activation while still connecting, or at any time in Hidden mode, hides the window
            // again.
            if (connectTimeoutTask != null || RuntimeManager.Instance.TorlerenConfiguration.Hidden)
            {
                Visible = false;
            }
        }

        private void btnHelp_Click(object sender, EventArgs e)
        {
            // Load initialises the help library with the default page, and an empty topic is
            // passed here. Any exception, for example the native library or its entry point not
            // being found, is logged as a non-modal warning naming the help path.
            try
            {
                // HTML5 version of the help file
                Techdo32.Html5HelpTopicAsString("");
            }
            catch (Exception)
            {
                RuntimeManager.Instance.EventLog.NonModalWarning(String.Format(UIResources.strHelpNotFound, HelpFile));
            }
        }

        private void listView_Resize(object sender, EventArgs e)
        {
            // Wired to the form's Resize event. The loop subtracts every column, the message
            // column included, so adding the remainder to that column makes all columns fill the
            // client width less colHeaderBuffer. With the initial widths 40+70+200+95+90+250 = 745
            // and a client width of 760, remainingSpace is 760-3-745 = 12, and the message column
            // grows to 262; a narrower window gives a negative remainder and shrinks it.
            int remainingSpace = listView.ClientSize.Width - colHeaderBuffer;
            foreach (ColumnHeader columnHeader in listView.Columns)
            {
                remainingSpace -= columnHeader.Width;
            }
            colHeaderMsg.Width += remainingSpace;
            // Keeps the wrapping width of the SetErrorStatus text in step with the header table.
            encryptionLabel.MaximumSize = new Size(tableLayoutPanel1.Size.Width, encryptionLabel.MaximumSize.Height);
        }

        private void listView_ItemMouseHover(object sender, ListViewItemMouseHoverEventArgs e)
        {
            TorlerenProcessInfo torlerenProcessInfo = (TorlerenProcessInfo)e.Item.Tag;
            if (torlerenProcessInfo.ProcessRunning)
            {
                // Days and hours are shown only when non-zero, and minutes always are. For a
                // process started 26 h 5 min ago, span.Days is 1; after that day is subtracted,
                // span.Hours is 2 and then minutes are 5, giving the day, hour and minute texts
                // joined by ", ".
                TimeSpan span = DateTime.Now - torlerenProcessInfo.StartTime;
                StringBuilder sb = new StringBuilder();
                if (span.Days > 0)
                {
                    sb.AppendFormat(UIResources.strTimeDay + ", ", span.Days);
                    span -= new TimeSpan(span.Days, 0, 0, 0);
                }

                if (span.Hours > 0)
                {
                    sb.AppendFormat(UIResources.strTimeHour + ", ", span.Hours);
                    span -= new TimeSpan(span.Hours, 0, 0);
                }

                sb.AppendFormat(UIResources.strTimeMinute, span.Minutes);

                string tooltipText = String.Format(UIResources.strRunningFor, sb.ToString());
                toolTipRunningFor.Show(tooltipText, listView);
            }
        }

        private void runtimeManager_NewDeploymentAvailable(DeployRestartMode restartMode, string deployPath)
        {
            string project = string.Empty;
            string version = string.Empty;

            // For example, "area.environment\version" splits into 2 parts, giving project
            // "area.environment" and version "version". With 3 parts only the first two are used,
            // and any other count is logged and shows no balloon.
            if (!string.IsNullOrEmpty(deployPath))
            {
                //project (area.environment\version) or archived project (selective/projectArchiver.zip\version)
                string[] items = deployPath.Split("\\".ToCharArray());

                if (items.Length == 2 || items.Length == 3)
                {
                    project = items[0];
                    version = items[1];
                }
                else
                {
                    Logger.Write("Cannot deploy new project due to incorrect structure of project string.", 0, System.Diagnostics.TraceEventType.Error, "RuntimeManager");
                    return;
                }
            }
            // An empty or null deployPath still shows the balloon, with an empty version and
            // project.
            ShowBalloon(string.Format(UIResources.strNewDeploymentAvailable, version, project), string.Format(UIResources.strNewDeployment), ToolTipIcon.Info);
        }

        private void RuntimeManagerNewDeploymentLoaded()
        {
            // Loading a deployment re-enables the deployment and encryption controls and takes
            // down the deployment balloon through HideBalloon.
            EnableDeploymentAndEncryptionControls();
            HideBalloon();
        }

        private void EnableDeploymentAndEncryptionControls()
        {
            // Restores the encryption label text and shows all three labels before clearing the
            // disable flag.
            encryptionLabel.Text = UIResources.strEncryptionLabel;
            encryptionStatusLabel.Text = securityModeToString(RuntimeManager.Instance.BackEndProxy.ConfiguredSecurityMode);
            encryptionStatusLabel.Visible = true;
            deploymentVersionLabel.Visible = true;
            deployedVersionLabel.Visible = true;
            disableDeploymentAndEncryptionControls = false;
        }

        private void runtimeManager_AllowExitChanged()
        {
            ControlBox = RuntimeManager.Instance.BackEndProxy.AllowExit;
        }
        #endregion

        #region Data Event Processors 

        private void runtimeManager_RunningProjectNameChanged(string projectName)
        {
            torlerenProjectName.Text = projectName;
        }

        private void runtimeManager_ConfiguredSecurityModeChanged(int securityMode)
        {
            // The error status is cleared and the encryption label shown again. Restart All
            // follows AccessShutdown, and btnAll is enabled only when it is in Start All mode.
            ResetErrorStatus();
            if (!disableDeploymentAndEncryptionControls)
            {
                encryptionStatusLabel.Visible = true;
                encryptionStatusLabel.Text = securityModeToString(securityMode);
                encryptionStatusLabel.ForeColor = securityModeToColor(securityMode);
            }
            encryptionLabel.Visible = true;
            btnRestartAll.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessShutdown;
            if (btnAll.Text == UIResources.strBtnStartAllText)
            {
                btnAll.Enabled = true;
            }
        }

        private void runtimeManager_CanStartRuntimeChanged(bool canStartRuntime)
        {
            // Only false acts here; true leaves the buttons for the next manager-state or
            // security-mode event to enable.
            if (!canStartRuntime)
                btnAll.Enabled = btnRestartAll.Enabled = false;
        }
        
        private void runtimeManager_RunningProjectVersionChanged(string projectVersion)
        {
            // A version update re-enables the deployment and encryption controls before showing
            // the version.
            EnableDeploymentAndEncryptionControls();
            deployedVersionLabel.Text = projectVersion;
        }
        
        private void runtimeManager_DeploymentEnabledChanged(bool deploymentEnabled)
        {
            // While the controls are disabled, the visibility of the version labels is left alone;
            // with deployment off, the encryption label and status are restored either way.
            if (!disableDeploymentAndEncryptionControls)
            {
                deploymentVersionLabel.Visible = deploymentEnabled;
                deployedVersionLabel.Visible = deploymentEnabled;
            }

            if (!deploymentEnabled)
            {
                encryptionLabel.Text = UIResources.strEncryptionLabel;
                encryptionStatusLabel.Visible = true;
                encryptionStatusLabel.Text = securityModeToString(RuntimeManager.Instance.BackEndProxy.ConfiguredSecurityMode);
            }
        }

        private void runtimeManager_ManagerStateChanged(InstanceStateEnum state)
        {
            bool startIt = false;

            // The first state other than Disconnected while the timeout task is pending marks the
            // connection coming up. The task is disposed and cleared, and the window is brought
            // forward. startIt then triggers an automatic start if the manager is Stopped, and a
            // display client start after the switch.
            if (connectTimeoutTask != null && state != InstanceStateEnum.Disconnected)
            {
                startIt = true;

                connectTimeoutTask.Dispose();
                connectTimeoutTask = null;

                bringToFront();
            }

            switch (state)
            {
                // Stopped clears cancel-all and is the only state that puts btnAll back into Start
                // All mode.
                case InstanceStateEnum.Stopped:
                    CancellingAll = false;
                    btnRestartAll.Enabled = false;
                    btnAll.Enabled = true;
                    btnAll.Text = UIResources.strBtnStartAllText;
                    if (startIt)
                    {
                        // Start is in progress.
                        AsyncCallback callback = delegate(IAsyncResult asyncResult)
                        {
                            // Start success:  Do nothing on success, since buttons may not be loaded yet
                            //                 and buttons are correctly set in ManagerStateChanged event handler.
                            // Start error:    Reset everything to enabled, so that the user can try again.
                            switch (RuntimeManager.Instance.EndStartCRM(asyncResult))
                            {
                                case StartResult.Success:
                                    break;
                                case StartResult.Client_DebugIniNotFoundDebugLevel:
                                    break;
                                default:
                                    btnAll.Enabled = true;
                                    break;
                            }
                        };
                        // All three flags are false here, unlike a user's Start All. The button is
                        // disabled while the start runs, and the callback re-enables it on any
                        // result other than Success or the debug-ini result.
                        StartResult result = RuntimeManager.Instance.BeginStartCRM(false, false, false, callback);
                        if (result == StartResult.Success)
                        {
                            btnAll.Enabled = false;
                        }
                    }
                    break;

                case InstanceStateEnum.Reloading:
                case InstanceStateEnum.Hanging:
                case InstanceStateEnum.Connecting:
                    btnAll.Enabled = false;
                    btnRestartAll.Enabled = false;
                    break;

                case InstanceStateEnum.Starting:
                    // The configuration is reset with false before AccessCancel is read below.
                    RuntimeManager.Instance.TorlerenConfiguration.ResetConfiguration(false);
                    btnRestartAll.Enabled = false;
                    // btnAll becomes Cancel All and is enabled only if no cancel is already under
                    // way and cancelling is permitted.
                    btnAll.Enabled = (!CancellingAll && RuntimeManager.Instance.TorlerenConfiguration.AccessCancel);
                    btnAll.Text = UIResources.strBtnCancelAll;
                    break;

                case InstanceStateEnum.Running:
                case InstanceStateEnum.Standby:
                case InstanceStateEnum.Degraded:
                    // Button All text will say Shut All when this state occurs      
                    btnAll.Text = UIResources.strBtnShutdownAllText;    
                    btnAll.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessShutdown;
                    //re-enable the restart button if security state is other than "invalid"                   
                    btnRestartAll.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessShutdown && RuntimeManager.Instance.BackEndProxy.ConfiguredSecurityMode >= 0; 
                    break;

                case InstanceStateEnum.Stopping:
                case InstanceStateEnum.Exception:
                    if (state == InstanceStateEnum.Stopping)
                    {
                        // Stopping also brings the window forward; Exception does not.
                        bringToFront();
                    }
                    btnAll.Enabled = false;
                    btnRestartAll.Enabled = false;
                    btnAll.Text = UIResources.strBtnShutdownAllText;
                    break;

                case InstanceStateEnum.Disconnected:
                    // While the timeout task is still pending, ManagerDisconnectedHandler returns
                    // at once, so a Disconnected state during the first connection wait shows
                    // nothing.
                    ManagerDisconnectedHandler();
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The display client start follows whatever the first connected state is, not only
            // Stopped.
            if (startIt)
            {
                // Get the display client started up....
                RuntimeManager.Instance.BeginStartDisplayClient(true, delegate(IAsyncResult result)
                {
                    RuntimeManager.Instance.EndStartDisplayClient(result);
                });
            }
        }

        private void runtimeManager_ProcessListChanged(List<TorlerenProcessInfo> torlerenProcesses)
        {
            // Rebuilds the whole list from scratch. Each process gets one row with CPU, PID, name,
            // type, status and an empty message cell that updateMessage fills; the rows are then
            // sorted and swapped in with one Clear and AddRange.
            int i = 0;
            int processorCount = Environment.ProcessorCount;
            int allProcessorsMask = CPUAffinityHelper.SetBits(processorCount);
            ListViewItem[] items = new ListViewItem[torlerenProcesses.Count];

            foreach (TorlerenProcessInfo torlerenProcessInfo in torlerenProcesses)
            {
                // The CPU cell shows the All text when the process's CPU list maps to the same
                // affinity mask as every processor on this machine; otherwise it shows the CPU
                // list as given.
                int torlerenProcessAffinityMask = CPUAffinityHelper.CPUsToProcessorAffinityMask(torlerenProcessInfo.CPUs);
                string cpu = torlerenProcessAffinityMask == allProcessorsMask ? UIResources.strAll : torlerenProcessInfo.CPUs;

                // The cell order must follow the column order set in InitializeComponent, because
                // the sorter indexes cells by position and the handlers index them by column
                // Index.
                ListViewItem item = new ListViewItem(new[]
                                                         {
                                                             cpu,
                                                             processIdToString(torlerenProcessInfo.ProcessId),
                                                             processComponentsToNameString(torlerenProcessInfo.Components),
                                                             processComponentsToTypeString(torlerenProcessInfo.Components, torlerenProcessInfo.ProcessIs64bit),
                                                             processStateToString(torlerenProcessInfo.State, torlerenProcessInfo.InDemoMode),
                                                             string.Empty
                                                         });

                item.Tag = torlerenProcessInfo;

                updateMessage(item);

                items[i++] = item;
            }

            Array.Sort(items, new ListViewItemSorter());
            listView.Items.Clear();
            listView.Items.AddRange(items);

            // Adjust the size of the ui according to the amount of components ...
            int height = (listView.Groups.Count + 1) * grpHeaderHeight;

            // The height needed is (groups + 1) header allowances, plus the horizontal scrollbar,
            // plus every row's height, and the form grows or shrinks by its difference from the
            // current list height. For example, with no groups, a 17 px scrollbar and three 17 px
            // rows, 45 + 17 + 51 = 113, so a 326 px list makes the form 213 px shorter, limited by
            // MinimumSize.
            height += SystemInformation.HorizontalScrollBarHeight;

            foreach (ListViewItem listViewItem in listView.Items)
            {
                height += listViewItem.Bounds.Height;
            }

            Height = Height + (height - listView.Height);
            // Runs after the resize; outside service mode, a list in which every process is
            // Running hides the window.
            HideManagerIfReady();
        }

        /// <summary>
        /// Orders rows by the Process column text, using String.Compare's culture-sensitive,
        /// case-sensitive comparison.
        /// </summary>
        private class ListViewItemSorter : IComparer<ListViewItem>
        {
            public int Compare(ListViewItem x, ListViewItem y)
            {
                // sort by name which is subitem 2
                return String.Compare(x.SubItems[2].Text, y.SubItems[2].Text);
            }
        }

        /// <summary>
        /// Orders groups by header text with the same comparison.
        /// </summary>
        private class ListViewGroupHeaderSorter : IComparer<ListViewGroup>
        {
            public int Compare(ListViewGroup x, ListViewGroup y)
            {
                // sort by header
                return String.Compare(x.Header, y.Header);
            }
        }
        #endregion

        private string processComponentsToTypeString(TorlerenComponent[] components, bool processIs64bit)
        {
            // An empty array gives an empty string, a single component is mapped by its type, and
            // more than one component gives the Mixed text.
            string type = string.Empty;

            if (components.Length == 1)
            {
                string clientTypeText = RuntimeManager.Instance.TorlerenConfiguration.RunAsService ? UIResources.strSystem : UIResources.strClient;

                switch (components[0].Type)
                {
                    case TorlerenComponentEnum.Alarm:
                        type = UIResources.strAlarm;
                        // Only the alarm type gets the x64 suffix; for example, alarm text A
                        // becomes "A x64".
                        if(processIs64bit)
                            type = String.Format("{0} {1}", type, UIResources.strX64);
                        break;
                    case TorlerenComponentEnum.Cicode:
                        // Labelled System when running as a service and Client otherwise, the same
                        // choice processComponentsToNameString makes for a component named Client.
                        type = clientTypeText;
                        break;
                    case TorlerenComponentEnum.Reports:
                        type = UIResources.strReport;
                        break;
                    case TorlerenComponentEnum.Trends:
                        type = UIResources.strTrend;
                        break;
                    case TorlerenComponentEnum.IOServer:
                        type = UIResources.strIOServer;
                        break;
                    case TorlerenComponentEnum.OpcDaServer:
                        type = UIResources.strOpcDaServer;
                        break;
                    default:
                        // A single component of any other type throws, which aborts the whole list
                        // rebuild in runtimeManager_ProcessListChanged.
                        throw new ArgumentOutOfRangeException();
                }
            }

            if(components.Length > 1)
            {
                type = UIResources.strMixed;
            }
            return type;
        }

        private string processComponentsToNameString(TorlerenComponent[] components)
        {
            StringBuilder name = new StringBuilder();
            foreach(TorlerenComponent component in components)
            {
                // Display names are joined with commas and no spaces. For example, components
                // named "client" and "Alarm1" give the Client text followed by ",Alarm1" outside
                // service mode.
                if(name.Length > 0)
                {
                    name.Append(',');
                }

                string displayName = component.Name;
                if (String.Compare(displayName, "Client", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    displayName = RuntimeManager.Instance.TorlerenConfiguration.RunAsService ? UIResources.strSystem : UIResources.strClient;    
                }
                
                name.Append(displayName);
            }
            return name.ToString();
        }

        private void HideManagerIfReady()
        {
            // Service mode never hides the window here. Otherwise it hides once every row is
            // Running, which includes an empty list.
            if (!RuntimeManager.Instance.TorlerenConfiguration.RunAsService && areAllProcessesInStatus(InstanceStateEnum.Running))
            {
                Hide();
            }
        }

        private string processIdToString(int processId)
        {
            // A process ID of zero shows as a blank PID cell.
            if (processId == 0)
            {
                return string.Empty;    
            }
         
            return processId.ToString();
        }

        private string securityModeToString(int securityMode)
        {
            string securityModeText = string.Empty;
            // Any value outside the three known modes, negative ones included, is shown as
            // invalid.
            switch (securityMode)
            {
                case (int)SecurityMode.Insecure:
                    securityModeText = UIResources.strSecurityConfigurationInsecure;
                    break;
                case (int)SecurityMode.Migration:
                    securityModeText = UIResources.strSecurityConfigurationMigration;
                    break;
                case (int)SecurityMode.Encrypted:
                    securityModeText = UIResources.strSecurityConfigurationEncrypted;
                    break;
                default:
                    securityModeText = UIResources.strSecurityConfigurationInvalid;
                    break;
            }
            return securityModeText;
        }

        private Color securityModeToColor(int securityMode)
        {
            // Insecure and unknown modes are red, Migration is orange-red, and Encrypted uses the
            // normal window text colour.
            Color securityModeColor = Color.Red;
            switch (securityMode)
            {
                case (int)SecurityMode.Insecure:
                    securityModeColor = Color.Red;
                    break;
                case (int)SecurityMode.Migration:
                    securityModeColor = Color.OrangeRed;
                    break;
                case (int)SecurityMode.Encrypted:
                    securityModeColor = SystemColors.WindowText;
                    break;
                default:
                    securityModeColor = Color.Red;
                    break;
            }
            return securityModeColor;
        }

        /// <summary>
        /// Whether the button 'All' is clicked would cause shutting-down or cancel all.
        /// </summary>
        public bool CancellingAll
        {
            // Stored on the runtime manager rather than on the form, so its value lives with the
            // singleton.
            get { return RuntimeManager.Instance.CancellingAll; }
            set { RuntimeManager.Instance.CancellingAll = value; }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposing the container also disposes the two context menus, the tray icon and the
            // tooltip that were created with it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Builds the controls and wires every event handler the form relies on. It leaves btnAll
        /// reading Shutdown All and Restart All disabled until ManagerStateChanged sets them. The
        /// list view's menu is the one that contextMenuStripOnListView_Opening rebuilds, and the
        /// form's Resize event, not the list's, drives listView_Resize.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.pictureBox = new PictureBox();
            this.contextMenuStripOnListView = new ContextMenuStrip(this.components);
            this.startToolStripMenuItem = new ToolStripMenuItem();
            this.stopToolStripMenuItem = new ToolStripMenuItem();
            this.restartToolStripMenuItem = new ToolStripMenuItem();
            this.cancelToolStripMenuItem = new ToolStripMenuItem();
            this.reloadToolStripMenuItem = new ToolStripMenuItem();
            this.tableLayoutPanel2 = new TableLayoutPanel();
            this.btnClose = new Button();
            this.btnHelp = new Button();
            this.btnRestartAll = new Button();
            this.btnAll = new Button();
            this.notifyIcon = new NotifyIcon(this.components);
            this.contextMenuOnNotifyIconRightClick = new ContextMenuStrip(this.components);
            this.showToolStripMenuItem = new ToolStripMenuItem();
            this.toolTipRunningFor = new ToolTip(this.components);
            this.torlerenVersionString = new Label();
            this.kernelToolStripMenuItem = new ToolStripMenuItem();
            this.dumpKernelToolStripMenuItem = new ToolStripMenuItem();
            this.listView = new BufferedListView();
            this.colHeaderCPU = new ColumnHeader();
            this.colHeaderProcessID = new ColumnHeader();
            this.colHeaderProcess = new ColumnHeader();
            this.colHeaderType = new ColumnHeader();
            this.colHeaderStatus = new ColumnHeader();
            this.colHeaderMsg = new ColumnHeader();
            this.torlerenProjectName = new Label();
            this.encryptionStatusLabel = new Label();
            this.deployedVersionLabel = new Label();
            this.encryptionLabel = new Label();
            this.label3 = new Label();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.deploymentVersionLabel = new Label();
            ((ISupportInitialize)(this.pictureBox)).BeginInit();
            this.tableLayoutPanel2.SuspendLayout();
            this.contextMenuOnNotifyIconRightClick.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // pictureBox
            // 
            this.pictureBox.BackColor = Color.White;
            this.pictureBox.Dock = DockStyle.Top;
            this.pictureBox.Image = UIResources.Logo;
            this.pictureBox.Location = new Point(0, 0);
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.Size = new Size(773, 138);
            this.pictureBox.TabIndex = 0;
            this.pictureBox.TabStop = false;
            // 
            // contextMenuStripOnListView
            // 
            this.contextMenuStripOnListView.Name = "contextMenuStripOnListView";
            this.contextMenuStripOnListView.Size = new Size(61, 4);
            this.contextMenuStripOnListView.Opening += new CancelEventHandler(this.contextMenuStripOnListView_Opening);
            // 
            // startToolStripMenuItem
            // 
            this.startToolStripMenuItem.Name = "startToolStripMenuItem";
            this.startToolStripMenuItem.Size = new Size(152, 22);
            this.startToolStripMenuItem.Text = UIResources.strToolStripMenuItemStart;
            this.startToolStripMenuItem.Click += new EventHandler(this.startToolStripMenuItem_Click);
            // 
            // stopToolStripMenuItem
            // 
            this.stopToolStripMenuItem.Name = "stopToolStripMenuItem";
            this.stopToolStripMenuItem.Size = new Size(152, 22);
            this.stopToolStripMenuItem.Text = UIResources.strToolStripMenuItemStop;
            this.stopToolStripMenuItem.Click += new EventHandler(this.stopToolStripMenuItem_Click);
            // 
            // restartToolStripMenuItem
            // 
            this.restartToolStripMenuItem.Name = "restartToolStripMenuItem";
            this.restartToolStripMenuItem.Size = new Size(152, 22);
            this.restartToolStripMenuItem.Text = UIResources.strToolStripMenuItemRestart;
            this.restartToolStripMenuItem.Click += new EventHandler(this.restartToolStripMenuItem_Click);
            // 
            // cancelToolStripMenuItem
            // 
            this.cancelToolStripMenuItem.Name = "cancelToolStripMenuItem";
            this.cancelToolStripMenuItem.Size = new Size(152, 22);
            this.cancelToolStripMenuItem.Text = UIResources.strToolStripMenuItemCancel;
            this.cancelToolStripMenuItem.Click += new EventHandler(this.cancelToolStripMenuItem_Click);
            // 
            // reloadToolStripMenuItem
            // 
            this.reloadToolStripMenuItem.Name = "reloadToolStripMenuItem";
            this.reloadToolStripMenuItem.Size = new Size(152, 22);
            this.reloadToolStripMenuItem.Text = UIResources.strToolStripMenuItemReload;
            this.reloadToolStripMenuItem.Click += new EventHandler(this.reloadToolStripMenuItem_Click);
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 4;
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanel2.Controls.Add(this.btnClose, 2, 0);
            this.tableLayoutPanel2.Controls.Add(this.btnHelp, 3, 0);
            this.tableLayoutPanel2.Controls.Add(this.btnRestartAll, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.btnAll, 1, 0);
            this.tableLayoutPanel2.Dock = DockStyle.Bottom;
            this.tableLayoutPanel2.Location = new Point(0, 464);
            this.tableLayoutPanel2.Margin = new Padding(0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 1;
            this.tableLayoutPanel2.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel2.Size = new Size(773, 38);
            this.tableLayoutPanel2.TabIndex = 9;
            // 
            // btnClose
            // 
            this.btnClose.Anchor = AnchorStyles.None;
            this.btnClose.AutoSize = true;
            this.btnClose.Location = new Point(442, 6);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(80, 25);
            this.btnClose.TabIndex = 3;
            this.btnClose.Text = UIResources.strBtnCloseText;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // btnHelp
            // 
            this.btnHelp.Anchor = AnchorStyles.None;
            this.btnHelp.AutoSize = true;
            this.btnHelp.Location = new Point(636, 6);
            this.btnHelp.Name = "btnHelp";
            this.btnHelp.Size = new Size(80, 25);
            this.btnHelp.TabIndex = 4;
            this.btnHelp.Text = UIResources.strBtnHelpText;
            this.btnHelp.Click += new EventHandler(this.btnHelp_Click);
            // 
            // btnRestartAll
            // 
            this.btnRestartAll.Anchor = AnchorStyles.None;
            this.btnRestartAll.AutoSize = true;
            this.btnRestartAll.Enabled = false;
            this.btnRestartAll.Location = new Point(56, 6);
            this.btnRestartAll.Name = "btnRestartAll";
            this.btnRestartAll.Size = new Size(80, 25);
            this.btnRestartAll.TabIndex = 5;
            this.btnRestartAll.Text = "&Restart All";
            this.btnRestartAll.Click += new EventHandler(this.btnRestartAll_Click);
            // 
            // btnAll
            // 
            this.btnAll.Anchor = AnchorStyles.None;
            this.btnAll.AutoSize = true;
            this.btnAll.Location = new Point(249, 6);
            this.btnAll.Name = "btnAll";
            this.btnAll.Size = new Size(80, 25);
            this.btnAll.TabIndex = 2;
            this.btnAll.Text = UIResources.strBtnShutdownAllText;
            this.btnAll.Click += new EventHandler(this.btnAll_Click);
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenuOnNotifyIconRightClick;
            this.notifyIcon.Icon = UIResources.Torleren;
            this.notifyIcon.Text = "Runtime Manager";
            this.notifyIcon.BalloonTipClicked += new EventHandler(this.notifyIcon_BalloonTipClicked);
            this.notifyIcon.BalloonTipClosed += new EventHandler(this.notifyIcon_BalloonTipClosed);
            this.notifyIcon.MouseClick += new MouseEventHandler(this.notifyIcon_Click);
            // 
            // contextMenuOnNotifyIconRightClick
            // 
            this.contextMenuOnNotifyIconRightClick.Items.AddRange(new ToolStripItem[] {
            this.showToolStripMenuItem});
            this.contextMenuOnNotifyIconRightClick.Name = "contextMenuOnNotifyIconRightClick";
            this.contextMenuOnNotifyIconRightClick.Size = new Size(104, 26);
            // 
            // showToolStripMenuItem
            // 
            this.showToolStripMenuItem.Name = "showToolStripMenuItem";
            this.showToolStripMenuItem.Size = new Size(103, 22);
            this.showToolStripMenuItem.Text = UIResources.strToolStripMenuItemShow;
            this.showToolStripMenuItem.Click += new EventHandler(this.showToolStripMenuItem_Click);
            // 
            // toolTipRunningFor
            // 
            this.toolTipRunningFor.AutomaticDelay = 1000;
            this.toolTipRunningFor.AutoPopDelay = 10000;
            this.toolTipRunningFor.InitialDelay = 1000;
            this.toolTipRunningFor.ReshowDelay = 500;
            // 
            // torlerenVersionString
            // 
            this.torlerenVersionString.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.torlerenVersionString.AutoSize = true;
            this.torlerenVersionString.BackColor = Color.White;
            this.tableLayoutPanel1.SetColumnSpan(this.torlerenVersionString, 2);
            this.torlerenVersionString.Font = new Font("Arial", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.torlerenVersionString.ForeColor = Color.OrangeRed;
            this.torlerenVersionString.Location = new Point(0, 8);
            this.torlerenVersionString.Margin = new Padding(0, 3, 0, 3);
            this.torlerenVersionString.Name = "torlerenVersionString";
            this.torlerenVersionString.Size = new Size(217, 16);
            this.torlerenVersionString.TabIndex = 10;
            this.torlerenVersionString.Text = "ERROR: Version string not set";
            this.torlerenVersionString.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // kernelToolStripMenuItem
            // 
            this.kernelToolStripMenuItem.Name = "kernelToolStripMenuItem";
            this.kernelToolStripMenuItem.Size = new Size(104, 22);
            this.kernelToolStripMenuItem.Text = UIResources.strToolStripMenuItemKernel;
            this.kernelToolStripMenuItem.Click += new EventHandler(this.kernelToolStripMenuItem_Click);
            // 
            // dumpKernelToolStripMenuItem
            // 
            this.dumpKernelToolStripMenuItem.Name = "dumpKernelToolStripMenuItem";
            this.dumpKernelToolStripMenuItem.Size = new Size(104, 22);
            this.dumpKernelToolStripMenuItem.Text = UIResources.strToolStripMenuItemDumpKernel;
            this.dumpKernelToolStripMenuItem.Click += new EventHandler(this.dumpKernelToolStripMenuItem_Click);
            // 
            // listView
            // 
            this.listView.AllowColumnReorder = true;
            this.listView.Columns.AddRange(new ColumnHeader[] {
            this.colHeaderCPU,
            this.colHeaderProcessID,
            this.colHeaderProcess,
            this.colHeaderType,
            this.colHeaderStatus,
            this.colHeaderMsg});
            this.listView.ContextMenuStrip = this.contextMenuStripOnListView;
            this.listView.Dock = DockStyle.Fill;
            this.listView.FullRowSelect = true;
            this.listView.Location = new Point(0, 138);
            this.listView.MultiSelect = false;
            this.listView.Name = "listView";
            this.listView.ShowGroups = false;
            this.listView.Size = new Size(773, 326);
            this.listView.TabIndex = 1;
            this.listView.UseCompatibleStateImageBehavior = false;
            this.listView.View = View.Details;
            this.listView.ItemMouseHover += new ListViewItemMouseHoverEventHandler(this.listView_ItemMouseHover);
            // 
            // colHeaderCPU
            // 
            this.colHeaderCPU.Name = "colHeaderCPU";
            this.colHeaderCPU.Text = UIResources.strCPU;
            this.colHeaderCPU.Width = 40;
            // 
            // colHeaderProcessID
            // 
            this.colHeaderProcessID.Name = "colHeaderProcessID";
            this.colHeaderProcessID.Text = UIResources.strColHeaderProcessIDText;
            this.colHeaderProcessID.Width = 70;
            // 
            // colHeaderProcess
            // 
            this.colHeaderProcess.Name = "colHeaderProcess";
            this.colHeaderProcess.Text = UIResources.strColHeaderProcessText;
            this.colHeaderProcess.Width = 200;
            // 
            // colHeaderType
            // 
            this.colHeaderType.Name = "colHeaderType";
            this.colHeaderType.Text = UIResources.strColHeaderTypeText;
            this.colHeaderType.Width = 95;
            // 
            // colHeaderStatus
            // 
            this.colHeaderStatus.Name = "colHeaderStatus";
            this.colHeaderStatus.Text = UIResources.strColHeaderStatusText;
            this.colHeaderStatus.Width = 90;
            // 
            // colHeaderMsg
            // 
            this.colHeaderMsg.Name = "colHeaderMsg";
            this.colHeaderMsg.Text = UIResources.strColHeaderMsgText;
            this.colHeaderMsg.Width = 250;
            // 
            // torlerenProjectName
            // 
            this.torlerenProjectName.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.torlerenProjectName.AutoSize = true;
            this.torlerenProjectName.BackColor = Color.White;
            this.tableLayoutPanel1.SetColumnSpan(this.torlerenProjectName, 2);
            this.torlerenProjectName.Font = new Font("Arial", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.torlerenProjectName.ForeColor = Color.Black;
            this.torlerenProjectName.Location = new Point(0, 30);
            this.torlerenProjectName.Margin = new Padding(0, 3, 0, 3);
            this.torlerenProjectName.Name = "torlerenProjectName";
            this.torlerenProjectName.Size = new Size(169, 16);
            this.torlerenProjectName.TabIndex = 11;
            this.torlerenProjectName.Text = "ERROR: Project not set";
            this.torlerenProjectName.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // encryptionStatusLabel
            // 
            this.encryptionStatusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.encryptionStatusLabel.AutoSize = true;
            this.encryptionStatusLabel.BackColor = Color.White;
            this.encryptionStatusLabel.Font = new Font("Arial", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.encryptionStatusLabel.ForeColor = Color.Black;
            this.encryptionStatusLabel.Location = new Point(139, 71);
            this.encryptionStatusLabel.Margin = new Padding(0);
            this.encryptionStatusLabel.Name = "encryptionStatusLabel";
            this.encryptionStatusLabel.Size = new Size(161, 22);
            this.encryptionStatusLabel.TabIndex = 12;
            this.encryptionStatusLabel.Text = "Security mode not set";
            this.encryptionStatusLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // deployedVersionLabel
            // 
            this.deployedVersionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.deployedVersionLabel.AutoSize = true;
            this.deployedVersionLabel.BackColor = Color.White;
            this.deployedVersionLabel.Font = new Font("Arial", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.deployedVersionLabel.ForeColor = Color.Black;
            this.deployedVersionLabel.Location = new Point(139, 49);
            this.deployedVersionLabel.Margin = new Padding(0);
            this.deployedVersionLabel.Name = "deployedVersionLabel";
            this.deployedVersionLabel.Size = new Size(205, 22);
            this.deployedVersionLabel.TabIndex = 12;
            this.deployedVersionLabel.Text = "ERROR: Dep version not set";
            this.deployedVersionLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // encryptionLabel
            // 
            this.encryptionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.encryptionLabel.AutoSize = true;
            this.encryptionLabel.BackColor = Color.White;
            this.encryptionLabel.Font = new Font("Arial", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.encryptionLabel.ForeColor = Color.Black;
            this.encryptionLabel.Location = new Point(0, 74);
            this.encryptionLabel.Margin = new Padding(0, 3, 3, 3);
            this.encryptionLabel.Name = "encryptionLabel";
            this.encryptionLabel.Size = new Size(87, 16);
            this.encryptionLabel.TabIndex = 13;
            this.encryptionLabel.Text = "Encryption:";
            this.encryptionLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // label3
            // 
            this.label3.BackColor = Color.White;
            this.label3.Font = new Font("Arial", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label3.ForeColor = SystemColors.WindowText;
            this.label3.Location = new Point(346, 99);
            this.label3.Name = "label3";
            this.label3.Size = new Size(140, 31);
            this.label3.TabIndex = 14;
            this.label3.Text = "Deployed version:";
            this.label3.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.tableLayoutPanel1.BackColor = Color.White;
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.Controls.Add(this.torlerenVersionString, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.torlerenProjectName, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.deploymentVersionLabel, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.deployedVersionLabel, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.encryptionLabel, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.encryptionStatusLabel, 1, 3);
            this.tableLayoutPanel1.Location = new Point(371, 0);
            this.tableLayoutPanel1.Margin = new Padding(0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.Padding = new Padding(0, 5, 5, 5);
            this.tableLayoutPanel1.RowCount = 5;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel1.Size = new Size(402, 138);
            this.tableLayoutPanel1.TabIndex = 15;
            // 
            // deploymentVersionLabel
            // 
            this.deploymentVersionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.deploymentVersionLabel.AutoSize = true;
            this.deploymentVersionLabel.BackColor = Color.White;
            this.deploymentVersionLabel.Font = new Font("Arial", 10F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.deploymentVersionLabel.ForeColor = Color.Black;
            this.deploymentVersionLabel.Location = new Point(0, 52);
            this.deploymentVersionLabel.Margin = new Padding(0, 3, 3, 3);
            this.deploymentVersionLabel.Name = "deploymentVersionLabel";
            this.deploymentVersionLabel.Size = new Size(136, 16);
            this.deploymentVersionLabel.TabIndex = 16;
            this.deploymentVersionLabel.Text = "Deployed version:";
            this.deploymentVersionLabel.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // UserInterface
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(773, 502);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.listView);
            this.Controls.Add(this.pictureBox);
            this.Controls.Add(this.tableLayoutPanel2);
            this.DoubleBuffered = true;
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.Icon = UIResources.Icon;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new Size(422, 250);
            this.Name = "UserInterface";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Runtime Manager";
            this.Activated += new EventHandler(this.UserInterface_Activated);
            this.FormClosing += new FormClosingEventHandler(this.userInterface_FormClosing);
            this.Load += new EventHandler(this.userInterface_Load);
            this.Resize += new EventHandler(this.listView_Resize);
            ((ISupportInitialize)(this.pictureBox)).EndInit();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            this.contextMenuOnNotifyIconRightClick.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// Control.DoubleBuffered is protected, so turning it on for the list view needs this
        /// subclass.
        /// </summary>
        private class BufferedListView : ListView
        {
            public BufferedListView()
            {
                DoubleBuffered = true;
            }
        }

        #region HTML5 help dll

        /// <summary>
        /// P/Invoke bindings to the native help library, with strings marshalled as ANSI. Load
        /// calls Html5HelpInitialize with the default page before btnHelp_Click requests a topic.
        /// </summary>
        public class Techdo32
        {
            // HTML5 Help
            //
            [DllImport(@"Techdo32.dll",
                EntryPoint = "Html5HelpInitialize",
                CharSet = CharSet.Ansi)]
            public static extern void Html5HelpInitialize(string defaultHtmlFilePath);
            [DllImport(@"Techdo32.dll",
                EntryPoint = "Html5HelpTopicAsString",
                CharSet = CharSet.Ansi)]
            public static extern void Html5HelpTopicAsString(string topic);
        }
        #endregion

        private delegate void InitViewDelegate();

        private delegate void InitializeDelegate(bool startProcesses);
    }
}
