/*
 * Shared base for deployment view models that handles login state, a busy indicator for background
 * work and a shared application activity monitor. The monitor is static and reference-counted:
 * each instance subscribes to its inactivity events on construction and releases it once on
 * disposal. Login state comes from DeploymentServiceManager's LoginStatusChanged event and from
 * the local logout command, and it gates the buttons through CanUseButtons. Derived classes
 * implement LoginFuncCallback and must be disposed so that the event subscriptions and the monitor
 * count are released.
 */
namespace JaldeMex.ValraRio.Controls;

using System;
using System.Threading.Tasks;
using System.Windows.Input;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using RelayCommand = GalaSoft.MvvmLight.Command.RelayCommand;

using JaldeMex.ValraRio.Controls.Deployment;
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.Common.Util;

public abstract class DeploymentViewModelBase : NavigatableViewModelBase, ILoginContext, IDisposable
{
    /// <summary>
    /// Guards deployDialogueOpen, which is static and so shared by all deployment view models.
    /// </summary>
    private static readonly object deployDialogueOpenLock = new object();
    private static readonly TimeSpan activityMonitorTimeSpan = TimeSpan.FromSeconds(60);
    private static IApplicationActivityMonitor activityMonitor;
    /// <summary>
    /// Number of live instances subscribed to the shared monitor.
    /// </summary>
    private static int activityMonitorUsers;
    /// <summary>
    /// Makes Dispose release the monitor only once per instance, so repeated Dispose calls cannot
    /// drive the count below the real number of users.
    /// </summary>
    private bool activityMonitorReleased;
    private readonly RelayCommand onLogoutCommand;
    private static bool deployDialogueOpen;
    private string userName;
    private string busyMessage;
    private bool isLoginRequired;
    private SecurityViewModel securityViewDataContext;
    private bool isBusy;

    protected DeploymentViewModelBase(IServiceProvider serviceProvider)
        : base(serviceProvider)
    {
        ThrowHelper.ThrowIfArgumentNull(serviceProvider, $"{nameof(serviceProvider)}");
        this.ServiceProvider = serviceProvider;

        this.AsbClientManager = this.ServiceProvider.GetService(typeof(IAsbClientManager)) as IAsbClientManager;
        if (this.AsbClientManager == null)
        {
            // The client manager is required because it provides the activity monitor and is
            // passed to the security view model.
            throw new ArgumentException($"{nameof(this.ServiceProvider)} has no {nameof(IAsbClientManager)}", $"{nameof(serviceProvider)}");
        }

        // Only the first instance starts the shared monitor; later instances reuse it. Every
        // instance receives its inactivity events.
        if (activityMonitor == null)
        {
            activityMonitor = this.AsbClientManager.ActivityMonitor;
            activityMonitor.Start(activityMonitorTimeSpan);
        }

        activityMonitorUsers++;
        activityMonitor.ApplicationInactive += this.OnApplicationInactive;

        this.DialogService = this.ServiceProvider.GetService(typeof(IDialogService)) as IDialogService;
        if (this.DialogService == null)
        {
            throw new ArgumentException($"{nameof(this.ServiceProvider)} has no {nameof(IDialogService)}", $"{nameof(serviceProvider)}");
        }

        this.SecurityViewDataContext = new SecurityViewModel(this.AsbClientManager, this);
        this.onLogoutCommand = new RelayCommand(this.LogoutCommand, this.CanLogout);

        DeploymentServiceManager.LoginStatusChanged += this.OnLoginStatusChanged;
    }

    public string BusyMessage
    {
        get { return this.busyMessage; }
        set { this.SetProperty(ref this.busyMessage, value, nameof(this.BusyMessage)); }
    }

    public bool IsBusy
    {
        get { return this.isBusy; }
        set { this.SetProperty(ref this.isBusy, value, nameof(this.IsBusy)); }
    }

    public bool IsLoginRequired
    {
        get { return this.isLoginRequired; }
        set { this.SetProperty(ref this.isLoginRequired, value, nameof(this.IsLoginRequired)); }
    }

    public bool CanUseButtons => !this.IsLoginRequired && !this.IsBusy;

    public SecurityViewModel SecurityViewDataContext
    {
        get => this.securityViewDataContext;
        set => this.SetProperty(ref this.securityViewDataContext, value, nameof(this.SecurityViewDataContext));
    }

    public string UserName
    {
        get { return this.userName; }
        set { this.SetProperty(ref this.userName, value, nameof(this.UserName)); }
    }

    public ICommand OnLogoutCommand => this.onLogoutCommand;

    protected IServiceProvider ServiceProvider { get; }

    protected IAsbClientManager AsbClientManager { get; }

    protected IDialogService DialogService { get; }

    public void StartTaskWithBusyIndicator(
        Func<Task<IDialogTaskResult>> work,
        string busyMessage,
        string notificationTitle,
        Action<IDialogTaskResult> followupUIAction)
    {
        // The work runs on a thread-pool thread and is waited on synchronously there, so the
        // caller is not blocked; any exception becomes an Error result carrying its display
        // message.
        Task<IDialogTaskResult> task = Task.Run(() =>
        {
            this.BusyMessage = busyMessage;
            this.IsBusy = true;
            IDialogTaskResult result;
            try
            {
                result = work().Result;
            }
            catch (Exception e)
            {
                result = new DialogTaskResult(DialogTaskResultCode.Error, e.GetDisplayMessage());
            }

            // Because every exception is caught above, IsBusy is reset on both the success and the
            // failure path.
            this.IsBusy = false;
            return result;
        });

        // The continuation is scheduled on the caller's synchronization context, so this method
        // must be called from a thread that has one, normally the UI thread; otherwise
        // TaskScheduler.FromCurrentSynchronizationContext throws.
        task.ContinueWith(
            t =>
            {
                // Any result other than Success shows the result's error message in a dialog under
                // the given title.
                if (t.Result.ResultCode != DialogTaskResultCode.Success)
                {
                    lock (deployDialogueOpenLock)
                    {
                        if (!deployDialogueOpen)
                        {
                            deployDialogueOpen = true;

                            NotificationHelper.DisplayNotificationDialog(
                                this.DialogService,
                                t.Result.ErrorMessage,
                                notificationTitle);
                        }

                        deployDialogueOpen = false;
                    }
                }

                if (followupUIAction == null)
                {
                    return;
                }

                // The follow-up action also runs for failed results; an exception it throws is
                // shown as a dialog instead of being rethrown.
                try
                {
                    followupUIAction(t.Result);
                }
                catch (Exception e)
                {
                    NotificationHelper.DisplayNotificationDialog(
                        this.DialogService,
                        e,
                        notificationTitle);
                }
            },
            TaskScheduler.FromCurrentSynchronizationContext());
    }

    public IDialogService GetLoginInteractionService()
    {
        return this.DialogService;
    }

    public bool LoginIsRequired()
    {
        return this.IsLoginRequired; // either login doesnt work or user doesnt know hes needs to login
    }

    public abstract void LoginFuncCallback(IDialogTaskResult dialogTaskResult);

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected override async Task<bool> OnInitializeAsync()
    {
        // Initializes the shared deployment service manager first, then copies its logged-in user
        // name and lets the security view model load the active server.
        await DeploymentServiceManager.Initialize(this.ServiceProvider);
        this.UserName = DeploymentServiceManager.LoggedUserName;
        await this.SecurityViewDataContext.UpdateActiveServer(this.AsbClientManager);
        return true;
    }

    protected virtual void Dispose(bool disposing)
    {
        // Unsubscribed first so that a disposed instance no longer updates its login state.
        DeploymentServiceManager.LoginStatusChanged -= this.OnLoginStatusChanged;

        // Disposing the last instance stops the shared monitor and clears it, so the next
        // instance created starts a new one.
        if (activityMonitor != null && !this.activityMonitorReleased)
        {
            this.activityMonitorReleased = true;
            activityMonitor.ApplicationInactive -= this.OnApplicationInactive;
            if (--activityMonitorUsers == 0)
            {
                activityMonitor.Stop();
                activityMonitor = null;
            }
        }
    }

    private void OnLoginStatusChanged(DeploymentServiceManager.LoginStatusChangedEventArgs loginStatusChangedEventArgs)
    {
        this.IsLoginRequired = loginStatusChangedEventArgs.IsLoginRequired;
        this.UserName = loginStatusChangedEventArgs.LoggedUserName;
    }

    private void LogoutCommand()
    {
        this.UserName = string.Empty;
        DeploymentServiceManager.Logout();
        // The local state is updated directly through the same handler used for
        // LoginStatusChanged, marking login as required with an empty user name.
        this.OnLoginStatusChanged(new DeploymentServiceManager.LoginStatusChangedEventArgs() { IsLoginRequired = true, LoggedUserName = string.Empty });
    }

    private async void OnApplicationInactive(object sender, DataEventArgs<TimeSpan> args)
    {
        // Sends a no-op access call only when the reported inactivity is under 58 seconds (the
        // 60-second monitor span minus 2) and no login is required; for example, 30 seconds
        // triggers the call and 59 seconds does not.
        if (args.Data < activityMonitorTimeSpan.Subtract(TimeSpan.FromSeconds(2)) && !this.IsLoginRequired)
        {
            await DeploymentServiceManager.UserAccessNoOpAsync();
        }
    }

    private bool CanLogout()
    {
        // Logout is possible only while logged in and not busy.
        return this.CanUseButtons && !this.IsLoginRequired;
    }
}
