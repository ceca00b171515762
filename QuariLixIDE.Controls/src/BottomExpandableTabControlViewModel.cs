namespace JaldeMex.ValraRio.Controls
{
	#region

	using System;
	using System.ComponentModel.Composition;
	using ArchestrA.Visualization.Client.Application;
	using ArchestrA.Visualization.Client.Application.View;
	using Melnovo.Scada.Cloud.Common;
	using JaldeMex.ValraRio.Controls.CloudUpload.Events;
	using JaldeMex.ValraRio.Services;
	using JaldeMex.ValraRio.Services.DocumentService;
	using JaldeMex.ValraRio.Services.EventAggregator;
	using JaldeMex.ValraRio.Services.Events;
	using JaldeMex.Common.Util;
	using JaldeMex.Common.ThrowHelper;
	using System.Linq;
	#endregion

    /// <summary>
    /// Encapsulates the business logic of displaying and maintaining the bottom expandable tab control panel.
    /// </summary>
    internal class BottomExpandableTabControlViewModel : ExpandableTabControlViewModel, IInitializableExtension
	{
		/// <summary>
		/// Navigation service allows us to decouple the commands from the navigation logic
		/// </summary>
		private readonly INavigationService navigationService;

		/// <summary>
		/// The client manager service
		/// </summary>
		private readonly IAsbClientManager asbClientManager;

		/// <summary>
		/// The event aggregator service
		/// </summary>
		private readonly IEventAggregatorService eventAggregator;

		/// <summary>
		/// The document manager service
		/// </summary>
		private readonly IDocumentManager documentManager;

		/// <summary>
		/// Service to expose help methods
		/// </summary>
		private readonly ICanHelpService helpService;

		/// <summary>
		/// Initializes a new instance of the <see cref="BottomExpandableTabControlViewModel"/> class.
		/// </summary>
		/// <param name="app">The app imported from ArchestrA.Visualization.Client.Application.View.</param>
		/// <param name="clientManager">The client manager.</param>
		/// <param name="navigationService">The navigation service.</param>
		/// <param name="eventAggregator">The event aggregator.</param>
		/// <param name="documentManager">The document manager.</param>
		/// <param name="helpService">The help service.</param>
		/// <exception cref="ArgumentNullException">Any one of the parameters are not defined.</exception>
		[ImportingConstructor]
		public BottomExpandableTabControlViewModel(
			[Import("app")] App app,
			IAsbClientManager clientManager,
			INavigationService navigationService,
			IEventAggregatorService eventAggregator,
			IDocumentManager documentManager,
			ICanHelpService helpService
		)
		{
			ThrowHelper.ThrowIfArgumentNull(app, nameof(app));
			ThrowHelper.ThrowIfArgumentNull(clientManager, nameof(clientManager));
			ThrowHelper.ThrowIfArgumentNull(navigationService, nameof(navigationService));
			ThrowHelper.ThrowIfArgumentNull(eventAggregator, nameof(eventAggregator));
			ThrowHelper.ThrowIfArgumentNull(documentManager, nameof(documentManager));
			ThrowHelper.ThrowIfArgumentNull(helpService, nameof(helpService));

			// Tab items are disposed when the window closes. This handler is never removed, so the
			// app keeps this view model alive.
			app.WindowClosed += this.OnWindowClosing;
			this.asbClientManager = clientManager;
			this.eventAggregator = eventAggregator;
			this.navigationService = navigationService;
			this.documentManager = documentManager;
			this.helpService = helpService;
			// The panel starts collapsed with no upload status, until an upload event shows it.
			this.IsCollapsed = true;
			this.ShowUploadStatus = false;
			this.HighlightUploadStatusBackground = false;
			this.UploadStatus = StepStatus.NotStarted;
		}

		/// <summary>
		/// Gets the extension type name.
		/// </summary>
		public string ExtensionTypeName => nameof(BottomExpandableTabControlViewModel);

		/// <summary>
		/// The initialize.
		/// Registers to events that the BottomExpandableTabControlViewModel class has subscribed to
		/// set up the tabs that appear in the bottom expandable tab control
		/// </summary>
		/// <returns>Whether initialization was successful</returns>
		public bool Initialize()
		{
			// Subscriptions are made in Initialize rather than in the constructor, so no events
			// arrive before the tabs exist.
			this.eventAggregator.Register<ActiveProjectChangedEvent>(this, this.OnActiveProjectChangedEvent);
			this.eventAggregator.Register<CompilerStartMessageEvent>(this, this.HandleCompileStartMessage);
			this.eventAggregator.Register<CloudUploadStatusTextVisibilityEvent>(this, this.OnCloudUploadStatusTextVisibilityEvent);
			this.eventAggregator.Register<Services.Events.CloudUploadStatusChangedEvent>(this, this.OnCloudUploadStatusChangedEvent);

			this.Items.Add(new CompileErrorsViewModel(this.asbClientManager, this.navigationService, this.eventAggregator, this.documentManager, this, this.helpService));
			// Items.First needs at least one item, which the line above provides.
			this.SelectedItem = this.Items.First();
			return true;
		}

		/// <summary>
		/// Hides the upload status and shows the cloud upload progress dialog.
		/// </summary>
		protected override void OnUploadStatus()
		{
			// Opening the progress dialog consumes the status indicator, so it is hidden and
			// unhighlighted.
			this.ShowUploadStatus = false;
			this.HighlightUploadStatusBackground = false;
			this.eventAggregator.Send(new CloudUploadProgressDialogVisibilityEvent(true));
		}

		/// <summary>
		/// Called when active project changed.
		/// </summary>
		/// <param name="args">The <see cref="ActiveProjectChangedEvent"/> instance containing the event data.</param>
		private void OnActiveProjectChangedEvent(ActiveProjectChangedEvent args)
		{
			this.HideUploadStatusText();
		}

		/// <summary>
		/// Called when compiler start message received.
		/// Hide the upload status text if it has not been hidden before.
		/// But if upload is starting at the same time, this upload status text could be shown again.
		/// </summary>
		/// <param name="args">The <see cref="CompilerStartMessageEvent"/> instance containing the event data.</param>
		private void HandleCompileStartMessage(CompilerStartMessageEvent args)
		{
			this.HideUploadStatusText();
		}

		/// <summary>
		/// Called when upload to cloud need to update the text in upload status.
		/// </summary>
		/// <param name="args">The <see cref="CloudUploadStatusTextVisibilityEvent"/> instance containing the event data.</param>
		private void OnCloudUploadStatusTextVisibilityEvent(CloudUploadStatusTextVisibilityEvent args)
		{
			this.ShowUploadStatus = args.ShowStatusText;
			if (this.ShowUploadStatus)
			{
				// Clearing the highlight before setting it again raises a change even when it was
				// already set, so the view can highlight again.
				this.HighlightUploadStatusBackground = false;
				this.UploadStatus = StepStatus.InProgress;
				this.UploadStatusText = Resources.UploadToCloud_StatusText_InProgress;
				this.HighlightUploadStatusBackground = true;
			}
		}

		/// <summary>
		/// Called when upload to cloud changed with status.
		/// </summary>
		/// <param name="args">The <see cref="Services.Events.CloudUploadStatusChangedEvent"/> instance containing the event data.</param>
		private void OnCloudUploadStatusChangedEvent(Services.Events.CloudUploadStatusChangedEvent args)
		{
			// Results are ignored unless the status text is showing.
			if (this.ShowUploadStatus)
			{
				this.HighlightUploadStatusBackground = false;
				// Both Success and UpToDate count as completed; every other result is shown as
				// interrupted.
				if (args.UploadResult == CloudUploadResult.Success || args.UploadResult == CloudUploadResult.UpToDate)
				{
					// if the result is:Success, UpToDate;
					this.UploadStatus = StepStatus.Success;
					this.UploadStatusText = Resources.UploadToCloud_StatusText_Completed;
					this.HighlightUploadStatusBackground = true;
				}
				else
				{
					this.UploadStatus = StepStatus.Failed;
					this.UploadStatusText = Resources.UploadToCloud_StatusText_Interrupted;
					this.HighlightUploadStatusBackground = true;
				}
			}
		}

		/// <summary>
		/// Hide the upload status text if it has not been hidden before.
		/// </summary>
		private void HideUploadStatusText()
		{
			// An upload in progress keeps its status visible through project changes and compiles.
			if (this.UploadStatus != StepStatus.InProgress)
			{
				this.ShowUploadStatus = false;
			}
		}

		/// <summary>
		/// Called when the window closing event fired. Dispose all of the items we have added to this collection.
		/// </summary>
		private void OnWindowClosing(object sender, EventArgs e)
		{
			foreach (var item in this.Items)
			{
				if (item is IDisposable disposable)
				{
					disposable.Dispose();
				}
			}
		}

	}
}
