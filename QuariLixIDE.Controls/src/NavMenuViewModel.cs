using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using ArchestrA.Visualization.Client.Application.View;
using ArchestrA.Visualization.Controls;
using JaldeMex.Common.Util;
using JaldeMex.ValraRio.Services;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Codes Behind the Data Context of navigation bar.
    /// </summary>
    public class NavMenuViewModel : ViewModelBase
    {
        #region Fields

        private readonly IList<NavMenuItemViewModel> navBarItemViewModels;
        private NavMenuItemViewModel selectedNavMenuItemViewModel;
        private string selectedNavBarItemName;
        private ButtonViewModel previousButtonViewModel;
        private ButtonViewModel nextButtonViewModel;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="NavMenuViewModel"/> class.
        /// </summary>
        /// <param name="view">The view.</param>
        public NavMenuViewModel(FrameworkElement view)
        {
            navBarItemViewModels = new ObservableCollection<NavMenuItemViewModel>();

            View = view;

            // The App, and through it the navigation service, is found from the view, so setup is
            // put off until the view has loaded.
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
        /// Gets the next command.
        /// </summary>
        /// <value>
        /// The next command.
        /// </value>
        public ButtonViewModel NextButtonViewModel =>
            nextButtonViewModel ?? (nextButtonViewModel = new ButtonViewModel(
                new RelayCommand(() => NavigationService.NavigateNext(), () => NavigationService != null && NavigationService.CanNavigateNext), ControlsModule.UIProvider.GetUI("Navigation_Next")));

        /// <summary>
        /// Gets the previous command.
        /// </summary>
        /// <value>
        /// The previous command.
        /// </value>
        public ButtonViewModel PreviousButtonViewModel =>
            previousButtonViewModel ?? (previousButtonViewModel = new ButtonViewModel(
                new RelayCommand(() => NavigationService.NavigatePrevious(), () => NavigationService != null && NavigationService.CanNavigatePrevious), ControlsModule.UIProvider.GetUI("Navigation_Previous")));

        /// <summary>
        /// Gets or sets the name of the selected NavBarItem.
        /// </summary>
        /// <value>
        /// The name of the selected NavBarItem.
        /// </value>
        public string SelectedNavBarItemName
        {
            get => selectedNavBarItemName;
            set => SetProperty(ref selectedNavBarItemName, value);
        }

        /// <summary>
        /// Gets the selected nav bar item view model.
        /// </summary>
        /// <value>
        /// The selected nav bar item view model.
        /// </value>
        public NavMenuItemViewModel SelectedNavMenuItemViewModel
        {
            get => selectedNavMenuItemViewModel;
            set
            {
                // Setting the same item again is ignored, which leaves IsSelected and change
                // notification alone.
                if (selectedNavMenuItemViewModel == value)
                {
                    return;
                }

                if (selectedNavMenuItemViewModel != null)
                {
                    selectedNavMenuItemViewModel.IsSelected = false;
                }

                selectedNavMenuItemViewModel = value;

                // Null is allowed and leaves the menu with nothing selected, for example when the
                // level two location is not a child of the level one location.
                if (selectedNavMenuItemViewModel != null)
                {
                    selectedNavMenuItemViewModel.IsSelected = true;
                }

                OnPropertyChanged("SelectedNavMenuItemViewModel");
            }
        }


        /// <summary>
        /// Gets the navigation service by App Service Provider.
        /// </summary>
        /// <value>
        /// The navigation service.
        /// </value>
        public INavigationService NavigationService => App?.GetService(typeof(INavigationService)) as INavigationService;

        /// <summary>
        /// Gets the navigation bar items.
        /// </summary>
        /// <value>
        /// The navigation bar items.
        /// </value>
        public ICollection<NavMenuItemViewModel> NavBarItemViewModels => navBarItemViewModels;

        private App App => App.GetApp(View);

        #endregion Properties

        #region Methods

        private void ViewOnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // Unsubscribing first makes setup run only once per view model.
            View.Loaded -= ViewOnLoaded;

            Initialize();
        }

        private void Initialize()
        {
            // For level one and level two navigatables
            NavigationService.LocationChanged += (sender, args) =>
            {
                NavigateTo(args);
            };

            // Builds the menu from wherever navigation already is, because locations chosen before
            // this control loaded raised no event it could see.
            InitializeNavigation(NavigationService.GetCurrentLocation(NavigationLevel.L1), NavigationService.GetCurrentLocation(NavigationLevel.L2));
        }

        private void InitializeNavigation(INavigatable level1, INavigatable level2)
        {
            // The whole menu is rebuilt from the level one location's children, so items from the
            // previous area do not remain.
            NavBarItemViewModels.Clear();
            level1.Children
                .Select(rl => new NavMenuItemViewModel(NavigationService, rl))
                .ToList()
                .ForEach(vm => NavBarItemViewModels.Add(vm));

            SelectedNavMenuItemViewModel = NavBarItemViewModels.FirstOrDefault(n => n.Navigation == level2);
            SelectedNavBarItemName = ControlsModule.UIProvider.GetUI(level1.CommandName).Label;
        }

        private void NavigateTo(LocationChangedEventArgs args)
        {
            var location = args.Next;

            // Within the same area only the selection moves; the items are rebuilt only when the
            // level one location changes.
            if (location.GetLocationForLevel(NavigationLevel.L1) == args.Previous.GetLocationForLevel(NavigationLevel.L1))
            {
                SelectedNavMenuItemViewModel = NavBarItemViewModels.FirstOrDefault(n => n.Navigation == location.GetLocationForLevel(NavigationLevel.L2));
            }
            else
            {
                InitializeNavigation(location.GetLocationForLevel(NavigationLevel.L1), location.GetLocationForLevel(NavigationLevel.L2));
            }
        }

        #endregion Methods
    }
}
