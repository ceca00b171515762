using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ArchestrA.Visualization.Client.Application.View;
using ArchestrA.Visualization.Controls;
using JaldeMex.Common.Util;
using JaldeMex.ValraRio.Services;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Codes Behind the Data Context of navigation bar.
    /// </summary>
    public class ApplicationBarViewModel : ViewModelBase
    {
        #region Fields

        private readonly IList<IApplicationBarItem> topGroupApplicationBarViewModels;
        private readonly IList<IApplicationBarItem> bottomGroupApplicationBarViewModels;
        private ICommand onDropDownOpeningCommand;
        private ICommand onMenuItemClickCommand;
        private bool isPopupOpen;
        private IApplicationBarItem selectedApplicationBarItemViewModel;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationBarViewModel"/> class.
        /// </summary>
        /// <param name="view">The view.</param>
        public ApplicationBarViewModel(FrameworkElement view)
        {
            // ObservableCollection so that inserts made after loading, such as dividers and
            // command items, reach the bound view.
            topGroupApplicationBarViewModels = new ObservableCollection<IApplicationBarItem>();
            bottomGroupApplicationBarViewModels = new ObservableCollection<IApplicationBarItem>();

            View = view;

            // The application services are reached through the view, so setup waits until the view
            // is loaded; a view that is already loaded is set up at once.
            if (!View.IsLoaded)
            {
                View.Loaded += ViewOnLoaded;
            }
            else
            {
                Initialize();
            }
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets the view.
        /// </summary>
        /// <value>
        /// The view.
        /// </value>
        public FrameworkElement View { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is popup open.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is popup open; otherwise, <c>false</c>.
        /// </value>
        public bool IsPopupOpen
        {
            get => isPopupOpen;
            set => SetProperty(ref isPopupOpen, value);
        }

        /// <summary>
        /// Gets the selected application bar item view model.
        /// </summary>
        /// <value>
        /// The selected application bar item view model.
        /// </value>
        public IApplicationBarItem SelectedApplicationBarItemViewModel
        {
            get => selectedApplicationBarItemViewModel;
            set
            {
                // Setting the same item again is ignored, so no change notification fires and
                // IsSelected is left as it is.
                if (selectedApplicationBarItemViewModel == value)
                {
                    return;
                }

                // Only one item is selected at a time: the old item is cleared before the new one
                // is marked. Null clears the selection, for example when the current location has
                // no bar item.
                if (selectedApplicationBarItemViewModel != null)
                {
                    selectedApplicationBarItemViewModel.IsSelected = false;
                }

                selectedApplicationBarItemViewModel = value;

                if (selectedApplicationBarItemViewModel != null)
                {
                    selectedApplicationBarItemViewModel.IsSelected = true;
                }

                OnPropertyChanged("SelectedApplicationBarItemViewModel");
            }
        }

        /// <summary>
        /// Gets the navigation bar items.
        /// </summary>
        /// <value>
        /// The navigation bar items.
        /// </value>
        public ICollection<IApplicationBarItem> TopGroupApplicationBarViewModels => topGroupApplicationBarViewModels;

        /// <summary>
        /// Gets the navigation bar items.
        /// </summary>
        /// <value>
        /// The navigation bar items.
        /// </value>
        public ICollection<IApplicationBarItem> BottomGroupApplicationBarViewModels => bottomGroupApplicationBarViewModels;

        /// <summary>
        /// Gets the popup height.
        /// </summary>
        /// <value>
        /// The height.
        /// </value>
        public double Height => View.ActualHeight;

        /// <summary>
        /// Gets the drop down opening command.
        /// </summary>
        /// <value>
        /// The drop down opening command.
        /// </value>
        public ICommand OnDropDownOpeningCommand => RelayCommand.Create(
            ref onDropDownOpeningCommand,
            () =>
                {
                    // ActualHeight is only known after layout, so Height is re-announced each time
                    // the drop down opens rather than read once.
                    OnPropertyChanged(() => Height);
                });

        /// <summary>
        /// Gets the menu item select command.
        /// </summary>
        /// <value>
        /// The menu item select command.
        /// </value>
        public ICommand OnMenuItemClickCommand => RelayCommand.Create(
            ref onMenuItemClickCommand,
            () =>
                {
                    // Choosing a menu item closes the popup.
                    IsPopupOpen = false;
                });

        /// <summary>
        /// Gets the navigation service by App Service Provider.
        /// </summary>
        /// <value>
        /// The navigation service.
        /// </value>
        public INavigationService NavigationService => (INavigationService)App.GetService(typeof(INavigationService));

        public IAsbClientManager AsbClientManager => (IAsbClientManager)App.GetService(typeof(IAsbClientManager));

        private App App => App.GetApp(View);

        #endregion Properties

        #region Methods

        private void ViewOnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // Unsubscribing first makes Initialize run only once, even if the view is loaded
            // again.
            View.Loaded -= ViewOnLoaded;

            Initialize();
        }

        private void Initialize()
        {
            // Keeps the highlighted bar item in step with the level one location. The top group is
            // searched first, so an item present in both groups is matched in the top group.
            NavigationService.LocationChanged += (sender, args) =>
            {
                var currentLocationCommandUi = ControlsModule.UIProvider.GetUI(NavigationService.GetCurrentLocation(NavigationLevel.L1).CommandName);
                var appBarItem = topGroupApplicationBarViewModels.FirstOrDefault(n => n.CommandUI == currentLocationCommandUi);
                if (appBarItem == null)
                {
                    appBarItem = bottomGroupApplicationBarViewModels.FirstOrDefault(n => n.CommandUI == currentLocationCommandUi);
                }

                SelectedApplicationBarItemViewModel = appBarItem;
            };

            // An item is added to each group whose tag it carries, so a location tagged for both
            // groups shows up twice.
            NavigationService.RootLocations
                .Where(rl => rl.Tags.HasFlag(Tags.Primary))
                .Select(rl => new NavApplicationBarItemViewModel(this, rl))
                .ToList()
                .ForEach(vm => topGroupApplicationBarViewModels.Add(vm));
            NavigationService.RootLocations
                .Where(rl => rl.Tags.HasFlag(Tags.Secondary))
                .Select(rl => new NavApplicationBarItemViewModel(this, rl))
                .ToList()
                .ForEach(vm => bottomGroupApplicationBarViewModels.Add(vm));

            // Each of these tags marks the start of a section that gets a divider in front of it,
            // once the command items have been added.
            var tags = new List<Tags> { Tags.Group2, Tags.Group3, Tags.Group4 };

            View.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, OnHelpExecuted));

            // Commands are added before the dividers are placed, so a divider sits in front of the
            // first item of its section, command or location.
            AddCommands();

            foreach (var tagGroup in tags)
            {
                // Divider items are skipped, so a section that already has one leading divider
                // does not get a second.
                var viewModel = topGroupApplicationBarViewModels.FirstOrDefault(i => !i.IsDivider && i.Tags.HasFlag(tagGroup));

                if (viewModel != null)
                {
                    topGroupApplicationBarViewModels.Insert(topGroupApplicationBarViewModels.IndexOf(viewModel), new NavApplicationBarItemViewModel());
                }
            }

            foreach (var tagGroup in tags)
            {
                // No divider goes in front of a section that opens the bottom group. First()
                // throws on an empty bottom group, which needs at least one location tagged
                // Secondary.
                if (!bottomGroupApplicationBarViewModels.First().Tags.HasFlag(tagGroup))
                {
                    var viewModel = bottomGroupApplicationBarViewModels.FirstOrDefault(i => !i.IsDivider && i.Tags.HasFlag(tagGroup));

                    if (viewModel != null)
                    {
                        bottomGroupApplicationBarViewModels.Insert(bottomGroupApplicationBarViewModels.IndexOf(viewModel), new NavApplicationBarItemViewModel());
                    }
                }
            }

            // Navigating to the first root location sets the starting page and fires
            // LocationChanged, which selects the matching bar item.
            NavigationService.NavigateTo(NavigationService.RootLocations.First());
        }

        private void AddCommands()
        {
            // First() throws unless a top group location carries Group2 (the Deploy location). The
            // two inserts at the same index leave Compile ahead of Run, for example [.., Compile,
            // Run, Deploy, ..].
            var compileIdx = topGroupApplicationBarViewModels.IndexOf(topGroupApplicationBarViewModels.First(n => n.Tags.HasFlag(Tags.Group2)));
            // Each command runs through OperationContextHelper, which is handed this provider,
            // named for work done in its own context.
            var serviceProvider = new AppToIServiceProviderAdapter(App);

            var canHelpService = serviceProvider.GetService(typeof(ICanHelpService)) as ICanHelpService;

            topGroupApplicationBarViewModels.Insert(compileIdx, new CommandApplicationBarItemViewModel(
                new ApplicationCommand(
                    "Global_RunTorleren32",
                    Tags.Group2,
                    async () => await OperationContextHelper.RunTask(serviceProvider, "Config.Run")
                        .ConfigureAwait(false)), this));

            topGroupApplicationBarViewModels.Insert(compileIdx, new CommandApplicationBarItemViewModel(
                new ApplicationCommand(
                    "Global_CompileProject",
                    Tags.Group2,
                    async () => await OperationContextHelper.RunTask(serviceProvider, "Config.Compile")
                        .ConfigureAwait(false)), this));

            topGroupApplicationBarViewModels.Add(new CommandApplicationBarItemViewModel(
                new ApplicationCommand(
                    "Miscellaneous_LaunchGraphicsBuilder",
                    Tags.Group3,
                    async () => await OperationContextHelper.RunTask(serviceProvider, "Config.GraphicsBuilder")
                        .ConfigureAwait(false)), this));

            // The one-line configuration tool is only offered when both checks pass.
            if (PowerScadaUtilities.IsPowerScadaInstalled() && PowerScadaUtilities.IsOneLineConfigInstalled())
            {
                topGroupApplicationBarViewModels.Add(new CommandApplicationBarItemViewModel(
                    new ApplicationCommand(
                        "PowerSCADA_OneLineConfig",
                        Tags.Group3,
                        async () => await OperationContextHelper.RunTask(serviceProvider, "PowerSCADA.OneLineConfigUtility")
                            .ConfigureAwait(false)), this));
            }

            topGroupApplicationBarViewModels.Add(new CommandApplicationBarItemViewModel(
                new ApplicationCommand(
                    "Miscellaneous_LaunchCicodeEditor",
                    Tags.Group3,
                    async () => await OperationContextHelper.RunTask(serviceProvider, "Config.CicodeEditor")
                        .ConfigureAwait(false)), this));

            // First() throws unless the bottom group has an item tagged Group3 (the License
            // location). Find and Replace goes in front of that item, with Options right after it.
            var index = bottomGroupApplicationBarViewModels.IndexOf(bottomGroupApplicationBarViewModels.First(n => n.Tags.HasFlag(Tags.Group3)));
            bottomGroupApplicationBarViewModels.Insert(index, new CommandApplicationBarItemViewModel(
                new ApplicationCommand(
                    "Global_FindAndReplace",
                    Tags.Group3,
                    async () => await OperationContextHelper.RunTask(serviceProvider, "Config.FindAndReplace", new List<object> { "Find", NavigationService.CurrentEntityView })), this));

            bottomGroupApplicationBarViewModels.Insert(index + 1, new CommandApplicationBarItemViewModel(
                new ApplicationCommand(
                    "Miscellaneous_Options",
                    Tags.Group3,
                    async () => await OperationContextHelper.RunTask(serviceProvider, "Config.Options")
                        .ConfigureAwait(false)), this));

            // Help goes last in the bottom group, after the License location, in the same Group3
            // section.
            bottomGroupApplicationBarViewModels.Add(new CommandApplicationBarItemViewModel(
                new ApplicationCommand(
                    "Global_Help",
                    Tags.Group3,
                    () => canHelpService.ShowHelp(HelpTopicId.Introduction)), this));
        }

        /// <summary>
        /// Handles ApplicationCommands.Help, bound on the view during setup. It opens a different
        /// topic than the Help bar item does.
        /// </summary>
        private void OnHelpExecuted(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
        {
            var serviceProvider = new AppToIServiceProviderAdapter(App);
            var canHelpService = serviceProvider.GetService(typeof(ICanHelpService)) as ICanHelpService;

            canHelpService.ShowHelp(HelpTopicId.ChangingYourLanguage);
        }
        #endregion Methods
    }
}
