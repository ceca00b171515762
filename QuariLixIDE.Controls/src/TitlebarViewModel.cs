/*
 * Drives the main window's title bar: window-state and close commands, shortcuts that run named
 * Config tasks, the active project title, a dirty-document flag and Melnovo Connect sign-in.
 * Services and the hosting window are unset until InitializeAsync has run on the UI dispatcher
 * after the view is loaded. InitializeAsync also subscribes to document, window, project and
 * uploader events. Closing runs a staged shutdown in OnWindowClosing (documents, Draw, graphics
 * editors, cloud uploader, then the system), and any refusal cancels it. The isClosed flag stops
 * that sequence from repeating.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ArchestrA.Visualization.Client.Application.View;
using ArchestrA.Visualization.Controls;
using ArchestrA.Visualization.Layout.Model;
using Melnovo.Scada.Cloud.AuthenticationProvider;
using sp = JaldeMex.ValraRio.Services;
using JaldeMex.Common.DialogService;
using JaldeMex.ValraRio.Controls.CloudUpload.Events;
using JaldeMex.ValraRio.Controls.Generic.Events;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.DocumentService;
using JaldeMex.ValraRio.Services.EventAggregator;
using JaldeMex.ValraRio.Services.Events;
using JaldeMex.Common.IniFile;
using JaldeMex.Common.Util;
using JaldeMex.SCADASystem;
using Application = System.Windows.Application;

namespace JaldeMex.ValraRio.Controls
{
	public class TitlebarViewModel : ViewModelBase
	{
		public const string TaskbarTitlePropertyName = "TaskbarTitle";

		#region Properties

        private ICommand maximizeCommand;

        private ICommand restoreCommand;

        private ICommand minimizeCommand;

        private ICommand closeCommand;

        private ICommand dataFolderCommand;

        private ICommand logsFolderCommand;

        private ICommand configFolderCommand;

        private ICommand runtimeManagerCommand;

        private ICommand aboutBoxCommand;

        /// <summary>
        /// The window hosting View, which stays null until InitializeAsync finds it. Maximize and
        /// Restore check it for null in their can-execute.
        /// </summary>
        private AcfWindow acfWindow;

        /// <summary>
        /// Set once the close sequence finishes. A later Closing or SessionEnding call into
        /// OnWindowClosing then returns at once instead of prompting again.
        /// </summary>
        private bool isClosed;

		private bool hasDirtyDocument;

		private IEntity activeProject;

		private string taskbarTitle;

		private string activeProjectLabel;

		private string userEmail;

        private string userName;

        private string userAvatar;

        private string userAccountName;

        private bool userSignedIn;

        private bool featureDevStudio;

        /// <summary>
        /// CloseCloudUploader creates this for each pending-upload request, and
        /// OnCloudUploadExitResponseEvent completes it with the uploader's answer.
        /// </summary>
        private TaskCompletionSource<bool> uploaderExitResponseTaskCompletionSource;

        /// <summary>
        /// This and the service fields below are filled in by InitializeAsync from the App through
        /// the service adapter.
        /// </summary>
        private IDialogService dialogService;

        private IDocumentManager documentManager;

        private IAsbClientManager asbClientManager;

        private IServiceProvider serviceProvider;

        private sp.IWindowMessageService windowMessageService;

        private IEventAggregatorService eventAggregatorService;

        /// <summary>
        /// Created only when the FeatureDevStudio INI setting reads true.
        /// </summary>
        private IMelnovoConnectProvider melnovoConnectAuthProvider;

        private sp.ICanHelpService canHelpService;

		public FrameworkElement View { get; private set; }

		public string TaskbarTitle
		{
			get { return taskbarTitle; }
			private set
			{
				this.SetProperty(ref taskbarTitle, value, TaskbarTitlePropertyName);
			}
		}

		public string ActiveProjectLabel
		{
			get { return activeProjectLabel; }
			private set
			{
				this.SetProperty(ref activeProjectLabel, value, "ActiveProjectLabel");
			}
		}

		public string UserEmail
		{
			get { return userEmail; }
			set {this.SetProperty(ref userEmail, value, "UserEmail"); }
		}

        public string UserName
        {
            get
            {
                return userName;
            }
            set
            {
                this.SetProperty(ref userName, value, "UserName");
            }
        }

        public string UserAccountName
        {
            get { return userAccountName; }
            set
            {
                // Show the "no account" label if the account is empty.
                if (String.IsNullOrWhiteSpace(value))
                {
                    value = Resources.MelnovoConnect_NoAccount_Label;
                }

                this.SetProperty(ref userAccountName, value, "UserAccountName");
                // The tooltip is built from the account name, so its change is raised here as
                // well.
                OnPropertyChanged("UserSignedInToolTip");
            }
        }

        public string UserAvatar
        {
            get { return userAvatar; }
            set { this.SetProperty(ref userAvatar, value, "UserAvatar"); }
        }

        public string UserSignedInToolTip
        {
            // Three lines: email, name, then account name. A blank account shows the no-account
            // label because the setter stores that label instead.
            get { return userEmail + Environment.NewLine + userName + Environment.NewLine + UserAccountName; }
        }

        public bool UserSignedIn
		{
			get
			{
				return userSignedIn;
			}
			set
			{
				this.SetProperty(ref userSignedIn, value, "UserSignedIn");
				// Sent on every assignment, whether or not SetProperty saw a changed value, so
				// listeners can receive the same state twice.
				eventAggregatorService.Send(new MelnovoConnectSignInEvent(userSignedIn));
			}
        }

        public bool FeatureDevStudio
        {
            get
            {
                return featureDevStudio;
            }
            set
            {
                this.SetProperty(ref featureDevStudio, value, "FeatureDevStudio");
            }
        }

        public string EngineeringEnvironmentLabel
        {
	        get
	        {
		        // The PowerSCADA label is used only when PowerScadaUtilities reports it installed;
		        // otherwise the Torleren label is used. The same choice recurs below wherever a
		        // product name is shown.
		        return !PowerScadaUtilities.IsPowerScadaInstalled()
			        ? Resources.TorlerenEngineeringEnvironment_Label
			        : Resources.PowerSCADAEngineeringEnvironment_Label;
			}
        }
        #endregion Properties

        public bool HasDirtyDocument
		{
			get
			{
				return hasDirtyDocument;
			}
			set
			{
				this.SetProperty(ref hasDirtyDocument, value, "HasDirtyDocument");
			}
		}

		private App App
		{
			get
			{
				// Resolved from View on each read. InitializeAsync reads it once to build the
				// service adapter.
				return App.GetApp(View);
			}
		}

		/// <summary>
		/// Write-only: assigning it rebuilds ActiveProjectLabel and TaskbarTitle. For a project
		/// named Plant1 and product label P, the title becomes "Plant1 - P" and the label becomes
		/// "Plant1 " followed by the active-project text. Null clears the label and leaves the
		/// title as just P.
		/// </summary>
		private IEntity ActiveProject
		{
			set
			{
				string product = PowerScadaUtilities.IsPowerScadaInstalled()
					? Resources.PowerSCADAEngineeringEnvironment_Label
					: Resources.TorlerenEngineeringEnvironment_Label;

				activeProject = value;
				if (activeProject == null)
				{
					ActiveProjectLabel = string.Empty;
					TaskbarTitle = product;
				}
				else
				{
					string activeProjectName = activeProject.GetProjectName();
					ActiveProjectLabel =
						string.Format(CultureInfo.CurrentCulture, "{0} {1}", activeProjectName, Resources.ActiveProject_Label);
					TaskbarTitle = string.Format(CultureInfo.CurrentCulture, "{0} - {1}", activeProjectName, product);
				}
			}
		}

		/// <summary>
		/// Initializes a new instance of the TitlebarViewModel class.
		/// </summary>
		public TitlebarViewModel(FrameworkElement view)
		{
			View = view;

            isClosed = false;

            // An already loaded view needs no wait, so initialization is queued on the UI
            // dispatcher straight away. Otherwise ViewOnLoaded starts it.
            if (!View.IsLoaded)
			{
				// Wait until the view is loaded
				View.Loaded += ViewOnLoaded;
			}
			else
			{
				DispatcherHelper.CheckBeginInvokeOnUIAsync(async () => await InitializeAsync());
			}
		}

		/// <summary>
		/// Handles command to maximize Studio window
		/// </summary>
		public ICommand MaximizeCommand
		{
			get
			{
				// Enabled only once the window is known and not already maximized. OnStateChanged
				// forces this to be re-evaluated when the window state changes.
				return RelayCommand.Create(
					ref maximizeCommand,
					() => { acfWindow.SetWindowState(LayoutState.Maximized); },
					() => (acfWindow != null) && acfWindow.WindowState != WindowState.Maximized);
			}
		}

        /// <summary>
        /// Handles command to restore Studio window from maximized state
        /// </summary>
        public ICommand RestoreCommand
        {
            get
            {
                // Restores to the previous layout state. Enabled whenever the window exists and is
                // not in the Normal state, which covers both maximized and minimized.
                return RelayCommand.Create(
                    ref restoreCommand,
                    () => { acfWindow.SetWindowState(LayoutState.Previous); },
					() => (acfWindow != null) && acfWindow.WindowState != WindowState.Normal);
            }
        }

        /// <summary>
        /// Handles command to minimize Studio window
        /// </summary>
        public ICommand MinimizeCommand
		{
			get
			{
				return RelayCommand.Create(
					ref minimizeCommand,
					() => { acfWindow.SetWindowState(LayoutState.Minimized); });
			}
		}

		/// <summary>
		/// Opens the data folder.
		/// </summary>
		public ICommand DataFolderCommand
		{
			get
			{
				// Created on first read and then cached, like the other folder commands. The task
				// name is handed to OperationContextHelper.RunTask together with the service
				// provider built in InitializeAsync.
				return dataFolderCommand ?? (dataFolderCommand = new AwaitableDelegateCommand(async () =>
				{
					await OperationContextHelper.RunTask(serviceProvider, @"Config.OpenDataFolder");
				}));
			}
		} 

		/// <summary>
		/// Opens the Logs folder.
		/// </summary>
		public ICommand LogsFolderCommand
        {
            get
            {
                return logsFolderCommand ?? (logsFolderCommand = new AwaitableDelegateCommand(async () =>
                {
                    await OperationContextHelper.RunTask(serviceProvider, @"Config.OpenLogsFolder");
                }));
            }
        }

		/// <summary>
		/// Opens the Runtime Manager.
		/// </summary>
		public ICommand RuntimeManagerCommand
		{
			get
			{
				return runtimeManagerCommand ?? (runtimeManagerCommand = new AwaitableDelegateCommand(async () =>
				{
					await OperationContextHelper.RunTask(serviceProvider,  @"Config.RuntimeManager");
				}));
			}
		}

        public ICommand ConfigFolderCommand
        {
	        get
	        {
		        return configFolderCommand ?? (configFolderCommand = new AwaitableDelegateCommand(async () =>
		        {
			        await OperationContextHelper.RunTask(serviceProvider, @"Config.OpenConfigFolder");
		        }));
	        }
        }

		/// <summary>
		/// Opens the about box dialog.
		/// </summary>
		public ICommand AboutBoxCommand
		{
			get
			{
				return aboutBoxCommand ??
				       (aboutBoxCommand = new AwaitableDelegateCommand(async () =>
				       {
					       await OperationContextHelper.RunTask(serviceProvider, @"Config.ShowAboutDialog");
				       }));
			}
		}


		/// <summary>
		/// Handles command to close Studio window
		/// </summary>
		public ICommand CloseCommand
		{
			get
			{
				// Close raises the window's Closing event, which runs OnWindowClosing and can
				// still cancel the close.
				return RelayCommand.Create(ref closeCommand, () => { acfWindow.Close(); });
			}
		}

        public ICommand UserSignInCommand
        {
            get
            {
                // Toggles the sign-in state: when signed in this signs out, otherwise it signs in.
                // Any exception in either path is shown to the user and logged.
                return new RelayCommand(async () =>
                {
                    try
                    {
                        if (UserSignedIn)
                        {
                            bool isSuccess = await melnovoConnectAuthProvider.Logout();
                            // A failed logout leaves UserSignedIn true and only shows the sign-out
                            // error.
                            if (isSuccess)
                            {
                                UserSignedIn = false;
                            }
                            else
                            {
                                NotificationHelper.DisplayNotificationDialog(dialogService, Resources.MelnovoConnect_FailedToSignOut_ErrorMessage, Resources.MelnovoConnect_SignOut_Title);
                            }
                        }
                        else
                        {
                            UserDetails userDetails = await melnovoConnectAuthProvider.Login();
                            // Null details mean the login failed. Details with a blank email or
                            // name change nothing and show no message.
                            if (userDetails != null)
                            {
                                if (!string.IsNullOrWhiteSpace(userDetails.Email) && !string.IsNullOrWhiteSpace(userDetails.Name))
                                {
                                    UserSignedIn = true;
                                    UserEmail = userDetails.Email;
                                    UserName = userDetails.Name;
                                    UserAvatar = userDetails.Avatar;
                                    // Assigned last, so the tooltip change raised by this setter
                                    // reflects the email and name already set.
                                    UserAccountName = userDetails.AccountName;
                                }
                            }
                            else
                            {
                                UserSignedIn = false;
                                NotificationHelper.DisplayNotificationDialog(dialogService, Resources.MelnovoConnect_FailedToSignIn_ErrorMessage,
                                    Resources.MelnovoConnect_SignIn_Title);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string product = PowerScadaUtilities.IsPowerScadaInstalled() ? Resources.PowerSCADAEngineeringEnvironment_Label : Resources.TorlerenEngineeringEnvironment_Label;
                        // The message depends on the sign-in state when the exception occurred:
                        // sign-out text if signed in, sign-in text otherwise. Each has the
                        // exception message appended.
                        string message = userSignedIn ? string.Format(Resources.MelnovoConnect_UnknownException_SignOut_ErrorMessage + ex.Message) : string.Format(Resources.MelnovoConnect_UnknownException_SignIn_ErrorMessage + ex.Message);
                        NotificationHelper.DisplayNotificationDialog(dialogService, message, product);
                        Torleren.Platform.Logging.Logger.Write(string.Format("Exception occrred during MELNOVO Connect login. Message: {0}", ex), 0, TraceEventType.Error, "MELNOVO Connect");
                    }
                });
            }
        }

        public ICommand LearnMoreCommand
        {
	        get
	        {
		        return new RelayCommand(() =>
			        {
				        canHelpService.ShowHelp(HelpTopicId.SecurityUserAccessControl);
			        }
			    );
		    }

        }

        #region Private Methods
		private async Task InitializeAsync()
		{
			// View must be a UserControl for this cast to succeed, and it must sit inside an
			// AcfWindow, or initialization throws.
			System.Windows.Controls.UserControl userControl = (System.Windows.Controls.UserControl)View;
			acfWindow = (AcfWindow)Window.GetWindow(userControl);
			if (acfWindow == null)
			{
				throw new InvalidOperationException("AcfWindow not found in the content tree");
			}
			serviceProvider = new AppToIServiceProviderAdapter(App);
			documentManager = (IDocumentManager)serviceProvider.GetService(typeof(IDocumentManager));
			dialogService = (IDialogService)serviceProvider.GetService(typeof(IDialogService));
			asbClientManager = (IAsbClientManager)serviceProvider.GetService(typeof(IAsbClientManager));
			windowMessageService = (sp.IWindowMessageService)serviceProvider.GetService(typeof(sp.IWindowMessageService));
			eventAggregatorService =
				(IEventAggregatorService)serviceProvider.GetService(typeof(IEventAggregatorService));
			canHelpService = (sp.ICanHelpService)serviceProvider.GetService(typeof(sp.ICanHelpService));

			documentManager.IsDirtyChanged += OnIsDirtyChanged;
			acfWindow.StateChanged += OnStateChanged;
			acfWindow.Closing += OnWindowClosing;

            await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Handles the session ending. If all the applications don't respond, the win32 API will
                    // automatically force the application to close the main window. To make the shutdown
                    // protocol work, a close is needed to begin the shutdown process with all changes
                    // confirmed. 
                    Application.Current.SessionEnding += (sender, args) =>
                    {
                        // User logging off or shutting down; the session is already ending.
                        DispatcherHelper.UIDispatcher.Invoke(delegate { OnWindowClosing(sender, args); });
                    };
                });

            // Events are registered before the active project is read, so the title starts from
            // the current project and then follows later changes.
            IProjectManager projectManager = await asbClientManager.GetProjectManager();
			eventAggregatorService.Register<ActiveProjectChangedEvent>(this, OnActiveProjectChanged);
			eventAggregatorService.Register<CloudUploadExitResponseEvent>(this, OnCloudUploadExitResponseEvent);

			ActiveProject = await projectManager.GetActiveProjectAsync();
			// A missing INI key defaults to false, which leaves melnovoConnectAuthProvider unset.
			FeatureDevStudio = asbClientManager.IniFile.GetBoolean("General", "FeatureDevStudio", false);
			if (FeatureDevStudio)
			{
				string signInUrl = asbClientManager.IniFile.GetString("General", "MelnovoConnectSignInUrl",
					"https://connect.melnovo.com");
				// The sign-in URL comes from the same General section and has a default when the
				// key is absent.
				melnovoConnectAuthProvider = new MelnovoConnectProvider(signInUrl);
			}
		}

		private void OnActiveProjectChanged(ActiveProjectChangedEvent args)
		{
			// Unloaded events are ignored, so the labels keep showing the last project until an
			// event names another one.
			if (args.EventType == ProjectChangedEventType.Unloaded)
				return;

			// The setter raises property changes for the title and label, so it is marshalled onto
			// the UI dispatcher.
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				ActiveProject = args.Project;
			});
		}

		private void OnCloudUploadExitResponseEvent(CloudUploadExitResponseEvent args)
		{
			// Only a pending, uncompleted request is answered. An unsolicited or repeated response
			// is dropped, because SetResult on an already completed source throws.
			if (uploaderExitResponseTaskCompletionSource != null
			    && !uploaderExitResponseTaskCompletionSource.Task.IsCompleted)
			{
				uploaderExitResponseTaskCompletionSource.SetResult(args.ExitResponse);
			}
		}

		private void ViewOnLoaded(object sender, RoutedEventArgs routedEventArgs)
		{
			// Unsubscribing first stops a later Loaded event from starting initialization a second
			// time.
			View.Loaded -= ViewOnLoaded;
			DispatcherHelper.CheckBeginInvokeOnUIAsync(async () => await InitializeAsync());
		}

		/// <summary>
		/// Provide indication of modifications to documents
		/// </summary>
		private void OnIsDirtyChanged(object sender, IsDirtyChangedEventArgs args)
		{
			HasDirtyDocument = args.IsDirty;
		}

		private static void OnStateChanged(object sender, EventArgs eventArgs)
		{
			// Forces WPF to re-query can-execute, so Maximize and Restore enable or disable to
			// match the new window state.
			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// Handle request to close window
		/// </summary>
		private void OnWindowClosing(object sender, CancelEventArgs args)
		{
			//If system is already stopped just close application
			if (isClosed) return;

			// Inform other plugins that we are about to close
			eventAggregatorService.Send(new WindowClosingEvent());

			// Check if any documents need saving
			if (!documentManager.PromptToSaveDocuments(true))
			{
				// The user declined the save prompt, so no later stage runs.
				args.Cancel = true;
				return;
			}

			//Check if Draw task is open. It is asked before the graphics editors and the uploader are
			// exited, so a refusal leaves them running.
			try
			{
				// Blocks on Draw's reply. A nonzero answer means Draw refused, and the close is
				// cancelled with a message naming the product.
				int result = windowMessageService
					.SendMessageAsync(AppWindowType.Draw, windowMessageService.CanCloseDrawMessage, 0, 0).Result;
				if (result != 0)
				{
					string product = PowerScadaUtilities.IsPowerScadaInstalled()
						? Resources.PowerSCADAEngineeringEnvironment_Label
						: Resources.TorlerenEngineeringEnvironment_Label;

					string dirtyMessage = string.Format(Resources.ClosingApplication_GraphicsBuilderDirtyMessage, product);

					NotificationHelper.DisplayNotificationDialog(dialogService, dirtyMessage, product);

					args.Cancel = true;
					return;
				}
			}
			catch (AggregateException ex)
			{
				Exception innerException = ex.InnerExceptions.First();
				// Only the first inner exception is checked. Either of these two types lets
				// closing continue as if Draw had agreed.
				if (!(innerException is WindowHandleNotFoundException || innerException is SendMessageFailedException))
				{
					// Got an exception that is not because Draw task is not active, so rethrow this exception
					throw;
				}
			}

			// Check if any graphics editors need saving
			if (!CloseGraphicEditors())
			{
				// Editors declined, so the uploader and Draw are left running.
				args.Cancel = true;
				return;
			}

			// Check if any uploading in progress
			Task<bool> closeUploaderTask = CloseCloudUploader();
			// A nested dispatcher frame keeps the UI thread processing messages while
			// CloseCloudUploader waits. Its awaits resume on this thread, and the uploader's
			// answer arrives by event, so blocking on Result alone could not finish. The
			// continuation ends the frame when the task completes, and Result then returns at
			// once.
			System.Windows.Threading.DispatcherFrame uploaderFrame = new System.Windows.Threading.DispatcherFrame();
			closeUploaderTask.ContinueWith(t => uploaderFrame.Continue = false, System.Threading.Tasks.TaskScheduler.Default);
			System.Windows.Threading.Dispatcher.PushFrame(uploaderFrame);
			if (!closeUploaderTask.Result)
			{
				((IGraphicsEditor)serviceProvider.GetService(typeof(IGraphicsEditor))).AllowNewEditors();
				args.Cancel = true;
				return;
			}

			// Reached only after every check has passed. Errors caused by a missing Draw window
			// are tolerated the same way as above.
			try
			{
				//Close the draw task. The page editors in draw will have all the
				// dirty changes prompted when the call comes back
				windowMessageService
					.SendMessageAsync(AppWindowType.Draw, windowMessageService.ShutdownDrawMessage, 0, 0)
					.Wait();
			}
			catch (AggregateException ex)
			{
				Exception innerException = ex.InnerExceptions.First();
				if (!(innerException is WindowHandleNotFoundException || innerException is SendMessageFailedException))
				{
					// Got an exception that is not because Draw task is not active, so rethrow this exception
					throw;
				}
			}

		    string title = PowerScadaUtilities.IsPowerScadaInstalled() ? Resources.PowerSCADAEngineeringEnvironment_Label : Resources.TorlerenEngineeringEnvironment_Label;
            // The system is stopped behind a busy dialog that shows the closing message. isClosed
            // is set only after this call, so any Closing event raised afterwards passes straight
            // through.
            dialogService.ShowIfBusyDialog(
                async () => (await StopSystem()).ConvertToInteractionTaskResult(),
                Resources.ClosingApplication_BusyMessage,
                string.Empty,
                title,
                false);
            isClosed = true;
		}

		/// <summary>
		/// Ask user if the graphic editor changes should be saved, the answer could be saveAll, discard or cancel, if cancel 
		/// is selected, the whole close operation is cancelled
		/// </summary>
		private bool CloseGraphicEditors()
		{
			IGraphicsEditor graphicsEditor = (IGraphicsEditor)serviceProvider.GetService(typeof(IGraphicsEditor));
			string[] dirtyEditors = null;
			// Dirty editor names are fetched on a pool thread under a busy dialog. If dirtyEditors
			// is still null afterwards, it is treated the same as having no dirty editors.
			dialogService.ShowIfBusyDialog(
				async () =>
				{
					dirtyEditors = await System.Threading.Tasks.Task.Run(() => graphicsEditor.GetDirtyEditors(new string[0]));
					return new DialogTaskResult();
				},
				Resources.DirtyEditor_BusyMessage,
				string.Empty,
		        string.Empty,
				false);

			if (dirtyEditors != null && dirtyEditors.Any())
			{
				SaveGraphicsChangesDialog dialog = new SaveGraphicsChangesDialog(graphicsEditor, asbClientManager.GalaxyRepositoryFactory, dirtyEditors);
				string buttonSelected = dialogService.DisplayModalDialog(dialog);

				// Cancelling or closing the dialog aborts the whole close; any other button goes
				// on to exit the editors.
				if (buttonSelected == "CancelButton" || buttonSelected == "CloseButton")
				{
					graphicsEditor.AllowNewEditors();
					return false;
				}
			}

			// Reached when there are no dirty editors or after the user picked a non-cancel
			// answer.
			graphicsEditor.Exit();

			return true;
		}

		/// <summary>
		/// Ask user if the graphic uploader transfer should be prompted to cancel, the answer could be Yes, No 
		/// </summary>
		private async Task<bool> CloseCloudUploader()
		{
			// Check that cloud uploader is not uploading, then call exit
			ICloudUploader cloudUploader = (ICloudUploader)serviceProvider.GetService(typeof(ICloudUploader));
		    // Filled in by the busy-dialog lambda, which checks for a pending upload on a pool
		    // thread.
		    bool uploadIsInProgress = false;
            bool cancelOperations = false;
            dialogService.ShowIfBusyDialog(
		        async () =>
		        {
		            uploadIsInProgress = await System.Threading.Tasks.Task.Run(() => cloudUploader.CheckUploadingIsPending());
		            return new DialogTaskResult();
		        },
		        Resources.ClosingUploader_BusyMessage,
		        string.Empty,
		        string.Empty,
		        false);

			if (uploadIsInProgress)
			{
				// Request a Yes/No exit response from the graphics uploader.
				uploaderExitResponseTaskCompletionSource = new TaskCompletionSource<bool>();
				// The completion source is created before the request is sent, so even an
				// immediate response finds something to complete.
				eventAggregatorService.Send(new CloudUploadExitRequestEvent());

				// Wait for the uploader exit response.
				cancelOperations = await uploaderExitResponseTaskCompletionSource.Task;
			}
			
			// For example, an upload in progress with an answer of false skips Exit and returns
			// false, which cancels the close. With no upload, or an answer of true, the uploader
			// exits and closing continues.
			if (!uploadIsInProgress || cancelOperations)
			{
				cloudUploader.Exit();
			}

			return !uploadIsInProgress || cancelOperations;
		}

        /// <summary>
        /// Stop the system dialog task
        /// </summary>
        /// <returns>The result of stopping the system</returns>
        private async System.Threading.Tasks.Task<IError> StopSystem()
        {
            ISystem system = await asbClientManager.GetSystem();
            // Dispose runs on a pool thread, off the UI thread. The returned TorlerenError is what
            // the busy dialog gets.
            await System.Threading.Tasks.Task.Run(() => system.Dispose()).ConfigureAwait(false);
            return new TorlerenError();
        }
		#endregion Private Methods
	}
}
