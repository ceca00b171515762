/*
 * Base for menu items that navigate. The item takes its display name from an INavigatable, and
 * when its command runs it asks the navigation service to go to that target.
 */
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.ThrowHelper;
using System;

namespace JaldeMex.ValraRio.Controls
{
	public abstract class NavApplicationItemViewModelBase : ApplicationItemViewModelBase
	{
		/// <summary>
		/// navigation is dereferenced for its name before the service check runs, and navigation
		/// itself is never null-checked.
		/// </summary>
		protected NavApplicationItemViewModelBase(INavigationService navigationService, INavigatable navigation) : base(navigation.CommandName)
		{
			ThrowHelper.ThrowIfArgumentNull(navigationService, nameof(navigationService));
			NavigationService = navigationService;
			Navigation = navigation;
		}

		/// <summary>
		/// This form leaves NavigationService and Navigation null and uses an empty name.
		/// </summary>
		protected NavApplicationItemViewModelBase() : base(String.Empty)
		{
		}

		internal INavigatable Navigation { get; private set; }

		protected INavigationService NavigationService
		{
			get;
			private set;
		}

		protected override void OnCommand()
		{
			NavigationService.NavigateTo(Navigation);
		}
	}
}
