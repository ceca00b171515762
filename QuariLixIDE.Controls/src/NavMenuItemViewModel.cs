using JaldeMex.ValraRio.Services;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Code behind for the navigation bar items.
    /// </summary>
    public class NavMenuItemViewModel : NavApplicationItemViewModelBase
    {
        /// <summary>
        /// Adds nothing to its base, so the menu can hold its own item type.
        /// </summary>
        public NavMenuItemViewModel(INavigationService navigationService, INavigatable navigation)
            : base(navigationService, navigation)
        {
        }
    }
}
