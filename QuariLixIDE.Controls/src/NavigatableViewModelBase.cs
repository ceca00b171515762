/*
 * Base view model for a page tied to one navigation location. At construction it records the
 * current location's content URI and help topic and resolves the navigation, command, help and
 * event services. When navigation arrives at that URI it reruns initialization; when navigation
 * leaves it, it sends a work-finished event. InitializeAsync proceeds only while navigation is
 * here. It clears the commands and brackets the derived OnInitializeAsync with work-started and
 * work-finished events. Afterwards it has OnRegisterCommands register commands, but only if
 * navigation is still here.
 */
using ArchestrA.Visualization.Controls;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.ValraRio.Controls.Generic.Events;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.EventAggregator;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace JaldeMex.ValraRio.Controls
{
	public abstract class NavigatableViewModelBase : ViewModelBase, IInitializable, IHelpTopicId
	{
		protected NavigatableViewModelBase(IServiceProvider serviceProvider)
		{
			ThrowHelper.ThrowIfArgumentNull(serviceProvider, nameof(serviceProvider));
			// Resolved with as, so a missing or wrongly typed service becomes null and is reported
			// as a null argument.
			NavigationService = serviceProvider.GetService(typeof(INavigationService)) as INavigationService;
			ThrowHelper.ThrowIfArgumentNull(NavigationService, "navigationService");
			// Unlike the navigation and event services, CommandManager and HelpProvider are not
			// checked for null.
			CommandManager = serviceProvider.GetService(typeof(ICommandManager)) as ICommandManager;
			var currentHelpTopicId = NavigationService.CurrentLocation.HelpTopicId;
			// Unspecified gives an empty string; any other topic is stored as the decimal text of
			// its enum value.
			HelpTopicId = currentHelpTopicId == Services.HelpTopicId.Unspecified ? string.Empty : $"{(int) currentHelpTopicId}";
			HelpProvider = serviceProvider.GetService(typeof(ICanHelpService)) as ICanHelpService;
			// The handler reads ContentUri each time the event fires, by which point the
			// assignment below has run. Previous is tested before Next, so a move between two
			// locations with the same URI runs the leaving hook and then the arriving one.
			NavigationService.LocationChanged += (s, args) =>
			{
				if (args.Previous != null && args.Previous.ContentUri == ContentUri)
				{
					OnNavigateFromThisLocation();
				}

				if (args.Next != null && args.Next.ContentUri == ContentUri)
				{
					OnNavigateToThisLocation();
				}
			};
			ContentUri = NavigationService.CurrentLocation.ContentUri;

			EventAggregatorService = serviceProvider.GetService(typeof(IEventAggregatorService)) as IEventAggregatorService;
			ThrowHelper.ThrowIfArgumentNull(EventAggregatorService, "eventAggregatorService");

			// CanExecute only gates the command; a direct call to InitializeAsync does not check
			// IsInitializing.
			InitializeCommand = new AwaitableDelegateCommand(
				async () => await InitializeAsync(),
				() => !IsInitializing
			);
		}

		protected abstract void OnRegisterCommands();

		protected abstract Task<bool> OnInitializeAsync();

		public ICommand InitializeCommand { get; private set; }

		private bool isInitializing;

		public bool IsInitializing
		{
			get => isInitializing;
			private set => SetProperty(ref isInitializing, value);
		}

		private string helpTopicId;

		public string HelpTopicId
		{
			get => helpTopicId;
			set
			{
				helpTopicId = value;
				OnPropertyChanged(nameof(HelpTopicId));
			}
		}

		public ICanHelpService HelpProvider { get; private set; }

		protected ICommandManager CommandManager { get; set; }

		protected INavigationService NavigationService { get; set; }

		protected IEventAggregatorService EventAggregatorService { get; set; }

		protected Uri ContentUri { get; }

		/// <summary>
		/// Uri's == compares values, so two separately built Uri objects for the same address count
		/// as here.
		/// </summary>
		public bool IsNavigationHere()
		{
			return NavigationService.CurrentLocation.ContentUri == ContentUri;
		}

		public async Task<bool> InitializeAsync()
		{
			// When another location is current, it returns false without touching commands or
			// sending events.
			if (!IsNavigationHere())
			{
				return false;
			}
			// Commands are cleared before loading starts, so the previous page's commands are gone
			// while this one initializes.
			CommandManager.ClearCommands();
			IsInitializing = true;
            EventAggregatorService.Send(
                   new WorkStartedEvent()
                   {
                       Sender = this,
                       Scope = WorkScope.Global
                   });            
            // The finished event is sent and IsInitializing is reset even if this throws.
            bool result;
            try
            {
                result = await OnInitializeAsync();
            }
            finally
            {
            EventAggregatorService.Send(
                   new WorkFinishedEvent()
                   {
                       Sender = this,
                       Scope = WorkScope.Global
                   });            
            IsInitializing = false;
			// Navigation may have moved away during the await; if so, registration is skipped and
			// the result is still returned.
			if (IsNavigationHere())
			{
				RegisterCommands();
			}
            }
			return result;
		}

		protected virtual void OnNavigateToThisLocation()
		{
			// The task is handed to Ignore and not awaited, so the LocationChanged handler does
			// not wait for initialization.
			InitializeAsync().Ignore();
		}

		protected virtual void OnNavigateFromThisLocation()
		{
            // If navigation leaves during initialization, this and the finally block in
            // InitializeAsync each send a finished event.
            EventAggregatorService.Send(
                   new WorkFinishedEvent()
                   {
                       Sender = this,
                       Scope = WorkScope.Global
                   });
		}

		private void RegisterCommands()
		{
			// Clearing again here drops any commands added during OnInitializeAsync before the
			// derived class registers its own into a new group.
			CommandManager.ClearCommands().BeginCommandGroup();
			OnRegisterCommands();
		}
	}
}
