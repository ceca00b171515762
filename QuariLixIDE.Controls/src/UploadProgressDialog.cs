/*
 * Runs a modal dialog for the two-step cloud upload of the active project (prepare, then upload)
 * and shows each step's status, the progress and the available buttons through property-change
 * notifications. The first OnDialogShown starts PrepareAndUploadAsync, which calls ICloudUploader
 * on a worker thread. When the uploader reports that a step is still in progress, the dialog
 * awaits a TaskCompletionSource that a status event from the event aggregator completes later.
 * UpdateDialogUI maps the final result onto header and body text, step statuses and visible
 * buttons. Each state change clears every flag with SetRequiredProperties, turns on the needed
 * ones, then publishes them all with NotifyPropertyChanges.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;
    using Melnovo.Scada.Cloud.Common;
    using JaldeMex.ValraRio.Controls.CloudUpload.Events;
    using JaldeMex.ValraRio.Services;
    using JaldeMex.ValraRio.Services.EventAggregator;
    using JaldeMex.ValraRio.Services.Events;
    using JaldeMex.Common.DialogService;
    using JaldeMex.Common.ThrowHelper;

    /// <summary>
    /// Represents a dialog for displaying progress and handling the upload process of a project to the cloud.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "Read only members don't want SA1401 violations on them.")]
    internal sealed class UploadProgressDialog : BusyModalDialogBase
    {
        /// <summary>
        /// Kept for the lifetime of the dialog; the other three services are resolved from it once,
        /// in the constructor.
        /// </summary>
        private readonly IServiceProvider serviceProvider;
        private readonly ICloudUploader cloudUploader;
        private readonly IDialogService dialogService;
        private readonly IEventAggregatorService eventAggregatorService;

        /// <summary>
        /// Replaced by PrepareAsync before each call to PrepareForUpload and completed by
        /// OnPrepareUploadStatusChanged; each instance takes only the first result sent to it.
        /// </summary>
        private TaskCompletionSource<CloudUploadResult> prepareUploadTaskCompletionSource;
        /// <summary>
        /// Replaced by UploadAsync before each call to StartUpload and completed by
        /// OnCloudUploadStatusChanged, on the same first-result-only rule as the prepare source.
        /// </summary>
        private TaskCompletionSource<CloudUploadResult> cloudUploadTaskCompletionSource;

        private bool isDialogLaunched;
        /// <summary>
        /// Set when the user confirms an abort; from then on, results that arrive from the prepare
        /// or upload run no longer repaint the dialog.
        /// </summary>
        private bool isAbortConfirmed;
        private string activeProjectName;
        private int progressValue;
        /// <summary>
        /// Each button action sets this and returns it as its result to the DialogResponseButton.
        /// </summary>
        private bool closeDialog;
        private StepStatus prepareStatus;
        private StepStatus uploadStatus;
        private bool showProgressBar;
        private string notificationHeaderText;
        private string notificationBodyText;
        /// <summary>
        /// Exposed through DefaultResponseButtonId. It starts as OkButton and is overwritten by
        /// every SetRequiredProperties call, whose default is an empty id.
        /// </summary>
        private string defaultResponseButtonId;
        /// <summary>
        /// Reason reported with the last consumed prepare status event; UpdateDialogUI reads it
        /// only to choose the PreparationFailed message.
        /// </summary>
        private ErrorReasonCode prepareErrorReasonCode;

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods.", MessageId = "3#", Justification = "Null check is done while obtaining proper instance.")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Disposed by base class")]
        internal UploadProgressDialog(IServiceProvider serviceProvider, string activeProjectName)
            : base(true)
        {
            this.serviceProvider = serviceProvider;
            // The provider is stored before the check, but a null provider still throws here,
            // before any service lookup.
            ThrowHelper.ThrowIfArgumentNull(serviceProvider, nameof(serviceProvider));

            // Each required service is resolved and checked in turn, so a missing service throws
            // from the constructor before any event handler is registered.
            this.cloudUploader = serviceProvider.GetService(typeof(ICloudUploader)) as ICloudUploader;
            ThrowHelper.ThrowIfArgumentNull(this.cloudUploader, nameof(this.cloudUploader));

            this.eventAggregatorService = serviceProvider.GetService(typeof(IEventAggregatorService)) as IEventAggregatorService;
            ThrowHelper.ThrowIfArgumentNull(this.eventAggregatorService, nameof(this.eventAggregatorService));

            this.dialogService = serviceProvider.GetService(typeof(IDialogService)) as IDialogService;
            ThrowHelper.ThrowIfArgumentNull(this.dialogService, nameof(this.dialogService));

            // Handlers are registered with this instance as recipient; the uploader's progress and
            // status reach the dialog only through these events.
            this.eventAggregatorService.Register<CloudUploadProgressEvent>(this, this.OnCloudUploadProgressChanged);
            this.eventAggregatorService.Register<PrepareUploadStatusChangedEvent>(this, this.OnPrepareUploadStatusChanged);
            this.eventAggregatorService.Register<CloudUploadStatusChangedEvent>(this, this.OnCloudUploadStatusChanged);
            this.eventAggregatorService.Register<CloudUploadProgressDialogVisibilityEvent>(this, this.OnCloudUploadProgressDialogVisibilityChanged);
            this.eventAggregatorService.Register<CloudUploadExitRequestEvent>(this, this.OnCloudUploadExitRequestEvent);

            this.activeProjectName = activeProjectName;
            // Initially only Abort is visible; no notification is raised because the view has not
            // yet bound.
            this.ShowAbortButton = true;
            this.defaultResponseButtonId = "OkButton";
        }

        /// <inheritdoc/>
        public override string Title => Resources.UploadToCloudDialog_Title;

        /// <summary>
        /// Gets a value indicating the Preparing step label in cloud dialog.
        /// </summary>
        public string PreparingStep_Label => Resources.UploadToCloudDialog_Preparing_Label;

        /// <summary>
        /// Gets a value indicating the Uploading step label in cloud dialog.
        /// </summary>
        public string UploadingStep_Label => Resources.UploadToCloudDialog_Uploading_Label;

        /// <summary>
        /// Gets a value indicating the Complete label in cloud dialog.
        /// </summary>
        public string CompletedStep_Label => Resources.UploadToCloudDialog_Completed_Label;

        /// <summary>
        /// Gets the name of the project being uploaded.
        /// </summary>
        public string ActiveProjectName => this.activeProjectName;

        /// <summary>
        /// Gets a value indicating whether the Hide button is displayed or not.
        /// </summary>
        public bool ShowHideButton { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the TryAgain button is displayed or not.
        /// </summary>
        public bool ShowTryAgainButton { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the Overwrite button is displayed or not.
        /// </summary>
        public bool ShowOverwriteButton { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the Abort button is displayed or not.
        /// </summary>
        public bool ShowAbortButton { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the Close button is displayed or not.
        /// </summary>
        public bool ShowCloseButton { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the Cancel button is displayed or not.
        /// </summary>
        public bool ShowCancelButton { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the AbortAndExit button is displayed or not.
        /// </summary>
        public bool ShowAbortAndExitButton { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the Confirm button is displayed or not.
        /// </summary>
        public bool ShowConfirmButton { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the Back button is displayed or not.
        /// </summary>
        public bool ShowBackButton { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the exit message is displayed or not.
        /// </summary>
        public bool ShowExitMessage { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the progress bar to track the upload is displayed or not.
        /// </summary>
        public bool ShowProgressBar => this.showProgressBar;

        /// <summary>
        /// Gets a value indicating whether the screen synchronization or checks for any pending editor side changes.
        /// </summary>
        public StepStatus PrepareStatus => this.prepareStatus;

        /// <summary>
        /// Gets a value indicating whether the app synchronization which uses the REST API to sync all the generated changes in the editor to the cloud.
        /// </summary>
        public StepStatus UploadStatus => this.uploadStatus;

        /// <summary>
        /// Gets a value indicating whether upload process is completed successfully.
        /// </summary>
        public bool IsCompleted { get; private set; }

        /// <summary>
        /// Gets a value indicating the upload percent text.
        /// </summary>
        public string ProgressPercentText
        {
            get
            {
                // For a progressValue of 42 the text is "42%".
                return string.Format(string.Format("{0}%", this.progressValue));
            }
        }

        /// <summary>
        /// Gets a value indicating the estimated time label.
        /// </summary>
        public string EstimatedTimeLabel
        {
            get
            {
                // A null resource yields an empty label.
                return string.Format(Resources.UploadToCloudDialog_EstimatedTime_Label ?? string.Empty);
            }
        }

        /// <summary>
        /// Gets a value indicating the notification header text.
        /// </summary>
        public string NotificationHeaderText => this.notificationHeaderText;

        /// <summary>
        /// Gets a value indicating the notification body text.
        /// </summary>
        public string NotificationBodyText => this.notificationBodyText;

        /// <inheritdoc/>
        public override IEnumerable<DialogResponseButton> ResponseButtons => new[]
        {
            new DialogResponseButton(id: "HideButton", clickAction: this.HideAction)
            {
                // Each button's visibility follows the bool property with this name, so the
                // strings must match the Show* properties exactly. The AbortAndExit entry reuses
                // the OkButton id, which is also the constructor's default id.
                IsVisibleProperty = "ShowHideButton",
            },
            new DialogResponseButton(id: "TryAgainButton", clickAction: this.TryAgainAction)
            {
                IsVisibleProperty = "ShowTryAgainButton",
            },
            new DialogResponseButton(id: "OverwriteButton", clickAction: this.OverwriteAction)
            {
                IsVisibleProperty = "ShowOverwriteButton",
            },
            new DialogResponseButton(id: "AbortButton", clickAction: this.AbortAction)
            {
                IsVisibleProperty = "ShowAbortButton",
            },
            new DialogResponseButton(id: "OkButton", clickAction: this.AbortAndExitAction)
            {
                Text = Resources.AbortAndExitButton_Label,
                IsVisibleProperty = "ShowAbortAndExitButton",
            },
            new DialogResponseButton(id: "YesButton", clickAction: this.AbortConfirmAction)
            {
                Text = Resources.ConfirmButton_Label,
                IsVisibleProperty = "ShowConfirmButton",
            },
            new DialogResponseButton(id: "BackButton", clickAction: this.BackAction)
            {
                IsVisibleProperty = "ShowBackButton",
            },
            new DialogResponseButton(id: "CancelButton")
            {
                IsVisibleProperty = "ShowCancelButton",
            },
            new DialogResponseButton(id: "CloseButton")
            {
                IsVisibleProperty = "ShowCloseButton",
            },
        };

        /// <inheritdoc/>
        public override string DefaultResponseButtonId => this.defaultResponseButtonId;

        /// <summary>
        /// Gets the remaining progress value.
        /// </summary>
        public int RemainingProgressValue => 100 - this.progressValue;

        /// <summary>
        /// Gets or sets a value indicating the project uploading progress value.
        /// </summary>
        public int ProgressValue
        {
            get
            {
                return this.progressValue;
            }

            set
            {
                // Unlike SetProgressBarProgressValue, this setter is the public path for changing
                // the value.
                this.progressValue = value;
                this.RaisePropertyChanged("ProgressValue");
            }
        }

        /// <inheritdoc/>
        public override async void OnDialogShown()
        {
            // The dialog can be displayed again by the visibility or exit-request events; this
            // flag keeps the upload from restarting on each showing.
            if (!this.isDialogLaunched)
            {
                this.isDialogLaunched = true;
                await this.PrepareAndUploadAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        private async Task PrepareAndUploadAsync()
        {
            CloudUploadResult uploadResult = await this.PrepareAsync().ConfigureAwait(continueOnCapturedContext: false);

            // Only Prepared moves on to the upload step. Any other preparation result, such as
            // PreparationFailed or NoUploadNeeded, goes straight to UpdateDialogUI.
            if (uploadResult == CloudUploadResult.Prepared)
            {
                // Prepare completed successfully so start the upload
                this.SetProgressBarProgressValue(100);
                // The prepare step is marked done and the bar filled before UploadAsync resets the
                // bar to 0 for the upload step.
                this.prepareStatus = StepStatus.Success;
                this.RaisePropertyChanged("PrepareStatus");
                uploadResult = await this.UploadAsync(isRetry: false).ConfigureAwait(continueOnCapturedContext: false);
            }

            // After a confirmed abort the dialog has already been closed by AbortConfirmAction, so
            // the result is dropped instead of repainting the buttons.
            if (this.isAbortConfirmed == false)
            {
                // Update UI based on upload result.
                this.UpdateDialogUI(uploadResult);
            }
        }

        private async Task<CloudUploadResult> PrepareAsync()
        {
            CloudUploadResult preparationResult = CloudUploadResult.Success;

            // The source is replaced before the uploader is called, so a status event raised while
            // PrepareForUpload runs completes this run's source and not an earlier,
            // already-completed one.
            this.prepareUploadTaskCompletionSource = new TaskCompletionSource<CloudUploadResult>();
            this.prepareStatus = StepStatus.InProgress;
            this.showProgressBar = true;
            this.RaisePropertyChanged("PrepareStatus");
            this.RaisePropertyChanged("ShowProgressBar");
            this.SetProgressBarProgressValue(0);

            this.NotifyPropertyChanges();

            // PrepareForUpload runs on a thread-pool thread, and the code handles both a direct
            // result and PreparationInProgress.
            preparationResult = await Task.Run(() => this.cloudUploader.PrepareForUpload(this.activeProjectName));

            // In the in-progress case the real outcome comes later from
            // OnPrepareUploadStatusChanged through the completion source.
            if (preparationResult == CloudUploadResult.PreparationInProgress)
            {
                // Prepare returned that it is in progress so wait for the prepare process to finish
                preparationResult = await this.prepareUploadTaskCompletionSource.Task;
            }

            return preparationResult;
        }

        private async Task<CloudUploadResult> UploadAsync(bool isRetry)
        {
            CloudUploadResult uploadResult = CloudUploadResult.Success;

            // As in PrepareAsync, the source is created before StartUpload so that an early status
            // event completes this attempt's source.
            this.cloudUploadTaskCompletionSource = new TaskCompletionSource<CloudUploadResult>();

            // Clears all buttons and texts, then shows Hide and Abort with Hide as the default
            // while the upload runs.
            this.SetRequiredProperties(defaultResponseButtonId: "HideButton");
            this.showProgressBar = true;
            this.ShowHideButton = true;
            this.ShowAbortButton = true;
            this.uploadStatus = StepStatus.InProgress;
            this.RaisePropertyChanged("UploadStatus");
            this.SetProgressBarProgressValue(0);
            this.NotifyPropertyChanges();

            // isRetry is passed through unchanged; TryAgainAction is the only caller that sets it
            // to true.
            uploadResult = await Task.Run(() => this.cloudUploader.StartUpload(this.activeProjectName, isRetry));

            // An in-progress answer means the final result will come from
            // OnCloudUploadStatusChanged.
            if (uploadResult == CloudUploadResult.UploadInProgress)
            {
                // Upload returned that it is in progress so wait for the upload process to finish
                uploadResult = await this.cloudUploadTaskCompletionSource.Task;
            }

            return uploadResult;
        }

        /// <summary>
        /// Turns off every Show* flag and the progress bar, sets both notification texts and the
        /// default button id, and raises nothing. Callers then switch on what they need and call
        /// NotifyPropertyChanges.
        /// </summary>
        private void SetRequiredProperties(string notificationHeaderText = "", string notificationBodyText = "", string defaultResponseButtonId = "")
        {
            this.showProgressBar = false;
            this.notificationHeaderText = notificationHeaderText;
            this.notificationBodyText = notificationBodyText;
            this.ShowTryAgainButton = false;
            this.ShowHideButton = false;
            this.ShowAbortButton = false;
            this.ShowCloseButton = false;
            this.ShowOverwriteButton = false;
            this.ShowCancelButton = false;
            this.ShowAbortAndExitButton = false;
            this.ShowConfirmButton = false;
            this.ShowBackButton = false;
            this.ShowExitMessage = false;
            this.defaultResponseButtonId = defaultResponseButtonId;
        }

        /// <summary>
        /// Publishes all view-facing state at once, so the other methods can set backing fields
        /// directly and refresh everything together.
        /// </summary>
        private void NotifyPropertyChanges()
        {
            this.RaisePropertyChanged("ShowHideButton");
            this.RaisePropertyChanged("ShowAbortButton");
            this.RaisePropertyChanged("ShowCancelButton");
            this.RaisePropertyChanged("ShowCloseButton");
            this.RaisePropertyChanged("ShowOverwriteButton");
            this.RaisePropertyChanged("ShowTryAgainButton");
            this.RaisePropertyChanged("ShowAbortAndExitButton");
            this.RaisePropertyChanged("ShowConfirmButton");
            this.RaisePropertyChanged("ShowBackButton");
            this.RaisePropertyChanged("ProgressValue");
            this.RaisePropertyChanged("PrepareStatus");
            this.RaisePropertyChanged("UploadStatus");
            this.RaisePropertyChanged("IsCompleted");
            this.RaisePropertyChanged("ShowExitMessage");
            this.RaisePropertyChanged("ShowProgressBar");
            this.RaisePropertyChanged("NotificationHeaderText");
            this.RaisePropertyChanged("NotificationBodyText");
            this.RaisePropertyChanged("DefaultResponseButtonId");
        }

        /// <summary>
        /// Result values without a case leave the fields as they are, but NotifyPropertyChanges
        /// still runs at the end.
        /// </summary>
        private void UpdateDialogUI(CloudUploadResult cloudUploadResult)
        {
            switch (cloudUploadResult)
            {
                case CloudUploadResult.PreparationFailed:
                    string prepareFailedMessageText = string.Empty;

                    // FileAccessError formats its message with the project name, UnknownError uses
                    // fixed text, and any other reason leaves the body empty.
                    if (this.prepareErrorReasonCode == ErrorReasonCode.FileAccessError)
                    {
                        prepareFailedMessageText = string.Format(Resources.UploadToCloudDialog_PrepareFailed_FileAccessError_MessageText, this.ActiveProjectName, "variable");
                    }
                    else if (this.prepareErrorReasonCode == ErrorReasonCode.UnknownError)
                    {
                        prepareFailedMessageText = Resources.UploadToCloudDialog_PrepareFailed_UnknownError_MessageText;
                    }

                    this.SetRequiredProperties(Resources.UploadToCloudDialog_PrepareFailed_Header, prepareFailedMessageText, defaultResponseButtonId: "TryAgainButton");

                    this.prepareStatus = StepStatus.Failed;
                    this.ShowTryAgainButton = true;
                    this.ShowCancelButton = true;

                    // Only this case and NoUploadNeeded publish the result as a
                    // CloudUploadStatusChangedEvent.
                    this.eventAggregatorService.Send(new CloudUploadStatusChangedEvent(uploadResult: cloudUploadResult));

                    break;
                case CloudUploadResult.NoUploadNeeded:
                    // The message is passed as the header text, so the body stays empty; the bar
                    // is filled and IsCompleted marks the run as done.
                    this.SetRequiredProperties(Resources.UploadToCloudDialog_NoDataToUpload_MessageText, defaultResponseButtonId: "CloseButton");
                    this.ShowCloseButton = true;
                    this.prepareStatus = StepStatus.Success;
                    this.IsCompleted = true;
                    this.SetProgressBarProgressValue(100);

                    this.eventAggregatorService.Send(new CloudUploadStatusChangedEvent(uploadResult: cloudUploadResult));

                    break;
                case CloudUploadResult.UploadCompletedSuccess:
                    this.SetRequiredProperties(Resources.UploadToCloudDialog_Success_Header, Resources.UploadToCloudDialog_Success_Text, defaultResponseButtonId: "CloseButton");
                    this.ShowCloseButton = true;
                    this.uploadStatus = StepStatus.Success;
                    this.IsCompleted = true;
                    this.SetProgressBarProgressValue(100);

                    break;
                case CloudUploadResult.UploadFailed:
                    this.SetRequiredProperties(Resources.UploadToCloudDialog_Failed_Header, Resources.UploadToCloudDialog_Failed_MessageText, defaultResponseButtonId: "TryAgainButton");
                    this.uploadStatus = StepStatus.Failed;
                    this.ShowTryAgainButton = true;
                    this.ShowCloseButton = true;
                    break;
                // A conflict offers Overwrite, the default, and Cancel.
                case CloudUploadResult.UploadConflictError:
                    this.SetRequiredProperties(Resources.UploadToCloudDialog_ConflictError_Header, Resources.UploadToCloudDialog_ConflictError_Text, defaultResponseButtonId: "OverwriteButton");
                    this.ShowOverwriteButton = true;
                    this.ShowCancelButton = true;
                    this.uploadStatus = StepStatus.Failed;
                    break;
                // A temporary failure offers Try again and Abort instead of Close.
                case CloudUploadResult.UploadTemporaryFailure:
                    this.SetRequiredProperties(Resources.UploadToCloudDialog_Failed_Header, Resources.UploadToCloudDialog_NetworkError_Text, defaultResponseButtonId: "TryAgainButton");
                    this.uploadStatus = StepStatus.Failed;
                    this.ShowTryAgainButton = true;
                    this.ShowAbortButton = true;
                    break;
                case CloudUploadResult.UploadCancelled:
                    this.SetRequiredProperties(Resources.UploadToCloudDialog_Failed_Header, Resources.UploadToCloudDialog_Cancelled_MessageText, defaultResponseButtonId: "CloseButton");
                    this.ShowCloseButton = true;
                    this.uploadStatus = StepStatus.Failed;
                    break;
                // NotStarted is shown as a failure of the prepare step, not the upload step.
                case CloudUploadResult.NotStarted:
                    this.SetRequiredProperties(Resources.UploadToCloudDialog_Failed_Header, Resources.UploadToCloudDialog_FailedToStartUploader_MessageText, defaultResponseButtonId: "CloseButton");
                    this.prepareStatus = StepStatus.Failed;
                    this.ShowCloseButton = true;
                    break;
            }

            // A single refresh after the switch publishes whichever flags the chosen case set.
            this.NotifyPropertyChanges();
        }

        /// <summary>
        /// Hide always returns true. While the exit message is showing, it first answers the exit
        /// request with false and restores the Hide and Abort buttons, so a later showing looks
        /// like the running upload again.
        /// </summary>
        private bool HideAction()
        {
            this.closeDialog = true;

            if (this.ShowExitMessage)
            {
                this.eventAggregatorService.Send(new CloudUploadExitResponseEvent(exitResponse: false));
                this.SetRequiredProperties(defaultResponseButtonId: "HideButton");
                this.showProgressBar = true;
                this.ShowHideButton = true;
                this.ShowAbortButton = true;
                this.NotifyPropertyChanges();
            }

            // In both paths the status text outside the dialog is made visible again.
            this.eventAggregatorService.Send(new CloudUploadStatusTextVisibilityEvent(showStatusText: true));

            return this.closeDialog;
        }

        private bool TryAgainAction()
        {
            this.closeDialog = false;
            this.showProgressBar = true;

            this.RaisePropertyChanged("ShowProgressBar");
            this.RaisePropertyChanged("UploadStatus");

            // While preparation has not succeeded and the upload has not started, the whole
            // prepare-and-upload sequence is run again. Otherwise an upload that did not succeed
            // is retried alone with isRetry set to true.
            if (this.prepareStatus != StepStatus.Success && this.uploadStatus == StepStatus.NotStarted)
            {
                this.PrepareAndUploadAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            else if (this.uploadStatus != StepStatus.Success)
            {
                // The continuation runs only when the retry task completes normally, and repaints
                // unless an abort has been confirmed in the meantime.
                this.UploadAsync(isRetry: true).ContinueWith(t => { if (this.isAbortConfirmed == false) { this.UpdateDialogUI(t.Result); } }, TaskContinuationOptions.OnlyOnRanToCompletion);
            }

            return this.closeDialog;
        }

        private bool OverwriteAction()
        {
            this.closeDialog = false;

            return this.closeDialog;
        }

        /// <summary>
        /// Aborts nothing yet: it switches to a confirmation view with Confirm as the default and
        /// Back. With progress at 30, the message shows 100 - 30 = 70.
        /// </summary>
        private bool AbortAction()
        {
            this.closeDialog = false;
            this.SetRequiredProperties(Resources.UploadToCloudDialog_AbortUpload_Header, string.Format(Resources.UploadToCloudDialog_AbortUpload_MessageText, this.RemainingProgressValue), defaultResponseButtonId: "YesButton");
            this.ShowConfirmButton = true;
            this.ShowBackButton = true;
            this.showProgressBar = true;
            this.NotifyPropertyChanges();

            return this.closeDialog;
        }

        private bool AbortConfirmAction()
        {
            // The flag is set before the uploader is stopped, so a result arriving from the
            // aborted run is not painted.
            this.isAbortConfirmed = true;
            this.closeDialog = true;
            this.cloudUploader.AbortUpload();
            // After stopping the uploader, UploadAborted is announced to other listeners and the
            // dialog is closed.
            this.eventAggregatorService.Send(new CloudUploadStatusChangedEvent(uploadResult: CloudUploadResult.UploadAborted));
            this.CloseCommand.Execute(null);

            return this.closeDialog;
        }

        private bool BackAction()
        {
            this.closeDialog = false;
            // Returns from the abort confirmation to the in-progress view with Hide as the default
            // and Abort available.
            this.SetRequiredProperties(defaultResponseButtonId: "HideButton");
            this.showProgressBar = true;
            this.ShowHideButton = true;
            this.ShowAbortButton = true;
            this.NotifyPropertyChanges();

            return this.closeDialog;
        }

        /// <summary>
        /// Answers a pending exit request with true after aborting the upload, then closes the
        /// dialog.
        /// </summary>
        private bool AbortAndExitAction()
        {
            this.closeDialog = true;
            this.cloudUploader.AbortUpload();
            this.eventAggregatorService.Send(new CloudUploadExitResponseEvent(exitResponse: true));
            this.CloseCommand.Execute(null);

            return this.closeDialog;
        }

        private void OnCloudUploadProgressDialogVisibilityChanged(CloudUploadProgressDialogVisibilityEvent args)
        {
            // A hide request carried by this event is ignored; only a show request re-displays the
            // dialog.
            if (args.ShowDialog)
            {
                this.dialogService.DisplayModalDialog(this);
            }
        }

        private void OnPrepareUploadStatusChanged(PrepareUploadStatusChangedEvent args)
        {
            // Only an unfinished prepare source is completed, so repeated events for one run are
            // dropped.
            if (this.prepareUploadTaskCompletionSource != null && !this.prepareUploadTaskCompletionSource.Task.IsCompleted)
            {
                this.prepareUploadTaskCompletionSource.SetResult(args.PrepareResult);
                // The reason is stored only together with a consumed result.
                this.prepareErrorReasonCode = args.ErrorReason;
            }

            // Every prepare status event, consumed or not, answers any exit request with false.
            this.eventAggregatorService.Send(new CloudUploadExitResponseEvent(exitResponse: false));
        }

        private void OnCloudUploadStatusChanged(CloudUploadStatusChangedEvent args)
        {
            // Same rule as for preparation: only an unfinished upload source is completed.
            if (this.cloudUploadTaskCompletionSource != null && !this.cloudUploadTaskCompletionSource.Task.IsCompleted)
            {
                this.cloudUploadTaskCompletionSource.SetResult(args.UploadResult);
            }

            this.eventAggregatorService.Send(new CloudUploadExitResponseEvent(exitResponse: false));
        }

        private void OnCloudUploadProgressChanged(CloudUploadProgressEvent args)
        {
            // An event without CurrentValue sets the bar to 0.
            this.SetProgressBarProgressValue(args.CurrentValue.GetValueOrDefault());
        }

        /// <summary>
        /// Shown when exit is requested during the upload. It offers Hide (answers false) or Abort
        /// and exit (answers true), with the remaining percentage in the text, and hides the
        /// external status text while the question is open.
        /// </summary>
        private void OnCloudUploadExitRequestEvent(CloudUploadExitRequestEvent args)
        {
            this.closeDialog = false;
            this.SetRequiredProperties(Resources.UploadToCloudDialog_Exit_Header, string.Format(Resources.UploadToCloudDialog_Exit_Text, this.RemainingProgressValue), defaultResponseButtonId: "HideButton");
            this.showProgressBar = true;
            this.ShowExitMessage = true;
            this.ShowHideButton = true;
            this.ShowAbortAndExitButton = true;
            this.NotifyPropertyChanges();
            this.eventAggregatorService.Send(new CloudUploadStatusTextVisibilityEvent(showStatusText: false));

            // The dialog is displayed again so the question is visible even after it was hidden.
            this.dialogService.DisplayModalDialog(this);
        }

        /// <summary>
        /// Sets the field and raises only ProgressValue; ProgressPercentText and
        /// RemainingProgressValue refresh only when other code raises their notifications.
        /// </summary>
        private void SetProgressBarProgressValue(int progressValue)
        {
            this.progressValue = progressValue;
            this.RaisePropertyChanged("ProgressValue");
        }
    }
}
