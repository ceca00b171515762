namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Threading;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;
    using JaldeMex.Asb.Web.OperateV1;
    using JaldeMex.ValraRio.Controls.Deployment;
    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.Scada.Deployment.Model;
    using DialogService = JaldeMex.Common.DialogService;

    /// <summary>
    /// The view model for DeployOnlineStatusView
    /// </summary>
    public class DeployOnlineStatusViewModel : ViewModelBase
    {
        private const int UpdateCommandIntervalMilliseconds = 1000;

        private readonly DeploymentViewModelBase parentViewModel;
        private Timer timer;
        private string label;
        private DeploymentNodeStatus nodeStatus;
        private OperationStatus operationStatus;
        private bool canCancelCommand;
        private string deployErrorMessage;
        private bool isDeploying;
        private bool isActivating;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeployOnlineStatusViewModel"/> class.
        /// </summary>
        /// <param name="parentViewModel">
        /// The DeploymentViewModelBase object that this DeployOnlineStatusViewModel belongs to
        /// </param>
        /// <param name="deviceId">
        /// The deviceId that this DeployOnlineStatusViewModel will deploy to.
        /// </param>
        /// <param name="nodeStatus">
        /// The current deployment status of the node that this DeployOnlineStatusViewModel is currently deploying
        /// </param>
        public DeployOnlineStatusViewModel(DeploymentViewModelBase parentViewModel, string deviceId, DeploymentNodeStatus nodeStatus)
        {
            ThrowHelper.ThrowIfArgumentNull(parentViewModel, nameof(parentViewModel));
            // The command can execute only while CanCancelCommand is true, and it is set false
            // once polling ends.
            this.OnCancelCommand = new RelayCommand(this.CancelCommand, () => this.CanCancelCommand);

            this.DeviceId = deviceId;
            this.timer = null;
            this.CanCancelCommand = true;
            // Update runs before parentViewModel is assigned; this is harmless only because Update
            // never reads the parent.
            this.Update(nodeStatus);
            this.parentViewModel = parentViewModel;
        }

        /// <summary>
        /// Gets the deviceId that this DeployOnlineStatusViewModel will deploy to
        /// </summary>
        public string DeviceId { get; private set; }

        /// <summary>
        /// Gets or sets the label that this DeployOnlineStatusViewModel will hold
        /// </summary>
        public string Label
        {
            get
            {
                return this.label;
            }

            set
            {
                this.Set(() => this.Label, ref this.label, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the cancel button can be activated
        /// </summary>
        public bool CanCancelCommand
        {
            get
            {
                return this.canCancelCommand;
            }

            set
            {
                this.Set(() => this.CanCancelCommand, ref this.canCancelCommand, value);
            }
        }

        /// <summary>
        /// Gets the OnCancelCommand that this view model will respond
        /// </summary>
        public RelayCommand OnCancelCommand { get; private set; }

        /// <summary>
        /// Gets the OnUpdateCommand that this view model will respond
        /// </summary>
        public RelayCommand OnUpdateCommand
        {
            get
            {
                // This returns a command that refreshes the operation status.
                return new RelayCommand(this.UpdateCommand);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this DeployOnlineStatusViewModel is currently deploying
        /// </summary>
        public bool IsDeploying
        {
            get
            {
                return this.isDeploying;
            }

            set
            {
                this.Set(() => this.IsDeploying, ref this.isDeploying, value);
                // The label is recomputed on every assignment, even when Set reports no change.
                this.UpdateLabel();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this DeployOnlineStatusViewModel is currently activating
        /// </summary>
        public bool IsActivating
        {
            get
            {
                return this.isActivating;
            }

            set
            {
                this.Set(() => this.IsActivating, ref this.isActivating, value);
            }
        }

        /// <summary>
        /// Gets or sets the operationStatus of this DeployOnlineStatusViewModel
        /// </summary>
        public OperationStatus OperationStatus
        {
            get
            {
                return this.operationStatus;
            }

            set
            {
                this.Set(() => this.OperationStatus, ref this.operationStatus, value);
            }
        }

        /// <summary>
        /// Gets or sets the deployErrorMessage of this DeployOnlineStatusViewModel
        /// </summary>
        public string DeployErrorMessage
        {
            get
            {
                return this.deployErrorMessage;
            }

            set
            {
                this.Set(() => this.DeployErrorMessage, ref this.deployErrorMessage, value);
            }
        }

        /// <summary>
        /// Cleans up this DeployOnlineStatusViewModel, stops the operation status timer
        /// </summary>
        public override void Cleanup()
        {
            this.StopOperationStatusTimer();
            base.Cleanup();
        }

        /// <summary>
        /// Starts the operation status timer. Will update the deployment operation status within the next 1000ms
        /// </summary>
        internal void StartOperationStatusTimer()
        {
            // Without an operation status there is nothing to poll, so no timer is created.
            if (this.OperationStatus != null)
            {
                if (this.timer is null)
                {
                    // This is a one-shot timer with period Infinite. Each poll reschedules the
                    // next tick itself, so ticks never overlap while an await is pending.
                    this.timer = new Timer(
                        o =>
                    {
                        this.UpdateCommand();
                    },
                        null,
                        UpdateCommandIntervalMilliseconds,
                        Timeout.Infinite);
                }
                else
                {
                    // This reuses the existing timer and only re-arms a single tick 1000 ms from
                    // now.
                    this.timer.Change(UpdateCommandIntervalMilliseconds, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Updates the deployment status of this DeployOnlineStatusViewModel
        /// </summary>
        /// <param name="status">the latest progress status to be updated to</param>
        internal void Update(DeploymentNodeStatus status)
        {
            // IsDeploying must be assigned after nodeStatus, because its setter builds the label
            // from nodeStatus.
            this.nodeStatus = status;

            switch (this.nodeStatus)
            {
                case DeploymentNodeStatus.DeploymentExecuting:
                    this.IsDeploying = true;
                    this.IsActivating = false;
                    break;
                case DeploymentNodeStatus.ActivationExecuting:
                    this.IsDeploying = false;
                    this.IsActivating = true;
                    break;
                default:
                    this.IsDeploying = false;
                    this.IsActivating = false;
                    break;
            }
        }

        /// <summary>
        /// Starts the operation with the given operation status. Will also start the operation status timer
        /// </summary>
        /// <param name="operationStatus">the operation status to watch on</param>
        internal void StartOperation(OperationStatus operationStatus)
        {
            // nodeStatus is set before IsDeploying so that UpdateLabel sees the executing state.
            this.nodeStatus = DeploymentNodeStatus.DeploymentExecuting;
            this.IsDeploying = true;
            this.DeployErrorMessage = null;
            this.CanCancelCommand = true;
            this.OperationStatus = operationStatus;
            this.StartOperationStatusTimer();
        }

        private void UpdateLabel()
        {
            this.Label = this.IsDeploying ? Resources.Deploying_Label : this.nodeStatus.GetLabelString();
        }

        private void CancelCommand()
        {
            this.parentViewModel.StartTaskWithBusyIndicator(
            async () =>
            {
                // With no operation to cancel this reports Success with Context false, so the
                // completion callback does nothing.
                if (this.OperationStatus == null)
                {
                    return new DialogService.DialogTaskResult<bool>(DialogService.DialogTaskResultCode.Success, null, false);
                }

                var cancelCommandResult = await DeploymentServiceManager.CancelOperationAsync(this.OperationStatus);
                if (!cancelCommandResult.Success)
                {
                    var errorMessage = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(cancelCommandResult, Resources.Deployment_Cancellation);
                    return new DialogService.DialogTaskResult<bool>(DialogService.DialogTaskResultCode.Failure, errorMessage, false);
                }

                return new DialogService.DialogTaskResult<bool>(DialogService.DialogTaskResultCode.Success, null, true);
            },
            Resources.Deployment_Cancellation,
            Resources.Deployment_Server,
            result =>
            {
                // Timer and flags are touched only when the cancel call succeeded, which is
                // signalled by Context being true.
                if (!(result is DialogService.DialogTaskResult<bool> r && r.Context))
                {
                    return;
                }

                if (this.timer != null)
                {
                    // The timer is paused rather than disposed here; Cleanup still disposes it
                    // later.
                    this.timer.Change(Timeout.Infinite, Timeout.Infinite);
                }

                this.IsActivating = false;
                this.IsDeploying = false;
                Messenger.Default.Send(new NotificationMessage<Guid>(this.OperationStatus.Id, DeploymentNodeItemViewModel.RemoveOperationStatusNotification));
            });
        }

        /// <summary>
        /// This is async void because it runs from a timer callback on a thread-pool thread.
        /// Exceptions from the awaits are not observed by any caller.
        /// </summary>
        private async void UpdateCommand()
        {
            if (this.OperationStatus != null)
            {
                // Polling stops unless a successful query shows the deployment still running. A
                // failed query also ends polling.
                bool cancelTimer = true;

                // This status is already complete before querying again, so the timer is disposed
                // and no request is sent.
                if (this.OperationStatus.IsDeploymentCompleted())
                {
                    this.StopOperationStatusTimer();
                    this.IsDeploying = false;
                }
                else
                {
                    var result = await DeploymentServiceManager.GetOperationStatusAsync(this.OperationStatus);
                    if (result.Success)
                    {
                        this.OperationStatus = result.ReturnValue;
                        this.UpdateLabel();

                        if (!this.OperationStatus.IsDeploymentCompleted())
                        {
                            cancelTimer = false;
                        }
                    }
                    else
                    {
                        this.DeployErrorMessage = await DeploymentServiceManager.AnalyzeErrorAndAdjustConnection(result, Resources.Deployment_Deploy);
                    }
                }

                if (cancelTimer)
                {
                    this.CanCancelCommand = false;
                    if (this.OperationStatus != null)
                    {
                        // The status's own error text is used only when no connection error
                        // message was recorded earlier.
                        if (!this.OperationStatus.Success && string.IsNullOrEmpty(this.DeployErrorMessage))
                        {
                            this.DeployErrorMessage = this.OperationStatus.GetDeploymentErrorMessage();
                        }

                        this.IsActivating = false;
                        this.IsDeploying = false;
                        // This notification carries the operation Id, so listeners can drop this
                        // operation's status.
                        Messenger.Default.Send(new NotificationMessage<Guid>(this.OperationStatus.Id, DeploymentNodeItemViewModel.RemoveOperationStatusNotification));
                    }
                }
                else if (this.timer != null)
                {
                    // The next tick is re-armed only after this poll has finished, so the spacing
                    // is 1000 ms plus the request time.
                    this.timer.Change(UpdateCommandIntervalMilliseconds, Timeout.Infinite);
                }
            }
        }

        private void StopOperationStatusTimer()
        {
            if (this.timer != null)
            {
                // The timer is stopped before it is disposed, and the field is nulled so that a
                // later StartOperationStatusTimer creates a fresh timer.
                this.timer.Change(Timeout.Infinite, Timeout.Infinite);
                this.timer.Dispose();
                this.timer = null;
            }
        }
    }
}
