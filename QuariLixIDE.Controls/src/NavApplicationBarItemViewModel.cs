/*
 * Represents one entry in the application bar: either a navigation target, or a divider with no
 * navigation when built through the parameterless constructor.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.ValraRio.Controls
{
    [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance",
        Justification = "ApplicationBarItemViewModel is not a real custom or exposing control, so this rule will be excluded.")]
    public class NavApplicationBarItemViewModel : NavApplicationItemViewModelBase, IApplicationBarItem
    {
        private readonly ApplicationBarViewModel applicationBarViewModel;

        public NavApplicationBarItemViewModel(ApplicationBarViewModel applicationBarViewModel,
            INavigatable navigation) : base(applicationBarViewModel.NavigationService, navigation)
        {
            ThrowHelper.ThrowIfArgumentNull(applicationBarViewModel, "ApplicationBarViewModel");
            this.applicationBarViewModel = applicationBarViewModel;
        }

        /// <summary>
        /// This constructor sets neither the bar view model nor a navigation target; only IsDivider
        /// is set.
        /// </summary>
        public NavApplicationBarItemViewModel()
        {
            this.IsDivider = true;
        }

        public bool IsDivider { get; private set; }

        public Tags Tags
        {
            // Navigation must implement IApplicationItem, otherwise the cast throws
            // InvalidCastException.
            get
            { return ((IApplicationItem)Navigation).Tags; }
        }

        protected override void OnCommand()
        {
            // The entry is marked selected and the popup is closed only when navigation succeeds;
            // a refused navigation leaves the bar unchanged.
            if (!this.NavigationService.NavigateTo(this.Navigation))
            {
                return;
            }

            this.applicationBarViewModel.SelectedApplicationBarItemViewModel = this;
            this.applicationBarViewModel.IsPopupOpen = false;
        }
    }
}
