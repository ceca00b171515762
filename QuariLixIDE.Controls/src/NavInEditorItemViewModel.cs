/*
 * A sealed navigation item that adds nothing to its base; InEditorMenu makes one for each child of
 * the current L2 location.
 */
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.ValraRio.Controls
{
	public sealed class NavInEditorItemViewModel : NavApplicationItemViewModelBase
	{
		public NavInEditorItemViewModel(INavigationService navigationService, INavigatable navigation) : base(navigationService, navigation)
		{
		}
	}
}
