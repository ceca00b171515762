/*
 * A content control that lists the children of the navigation service's current L2 location as
 * menu items and keeps SelectedIndex on the item matching the current L3 location. On load it
 * takes the navigation service from the first app, subscribes to LocationChanged and rebuilds the
 * list. On unload it unsubscribes and re-arms its Loaded handler, so a later reload repeats this.
 * Setting SelectedIndex from outside runs that item's command. The control's own index updates are
 * flagged by IsSynchronizingSelection so they don't run a command.
 */
using ArchestrA.Visualization.Client.Application.View;
using JaldeMex.ValraRio.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
	public class InEditorMenu : ContentControl
	{
		public InEditorMenu()
		{
			this.Loaded += OnLoaded;
			this.Unloaded += OnUnloaded;
		}

		/// <summary>
		/// RefreshItems clears and refills whatever list this returns in place, so a binding to the
		/// ObservableCollection sees each change.
		/// </summary>
		public static readonly DependencyProperty ItemsProperty =
					DependencyProperty.Register(
					"Items",
					typeof(IList<NavInEditorItemViewModel>),
					typeof(InEditorMenu),
					new PropertyMetadata(new ObservableCollection<NavInEditorItemViewModel>())
			);

		/// <summary>
		/// -1 means nothing is selected; every change goes through OnSelectedIndexChanged, which
		/// may run the chosen item's command.
		/// </summary>
		public static readonly DependencyProperty SelectedIndexProperty =
					DependencyProperty.Register(
					"SelectedIndex",
					typeof(int),
					typeof(InEditorMenu),
					new PropertyMetadata(-1, OnSelectedIndexChanged)
			);

		private INavigationService navigationService;

		public IList<NavInEditorItemViewModel> Items
		{
			get => (IList<NavInEditorItemViewModel>)GetValue(ItemsProperty);
		}

		public int SelectedIndex
		{
			get => (int)GetValue(SelectedIndexProperty);
			set => SetValue(SelectedIndexProperty, value);
		}

		protected bool IsSynchronizingSelection { get; private set; }

		private static void OnSelectedIndexChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
		{
			InEditorMenu inEditorMenu = dependencyObject as InEditorMenu;
			if (inEditorMenu == null)
			{
				return;
			}
			if (args.OldValue == args.NewValue)
			{
				return;
			}
			// SynchronizeSelectedIndex also changes the index; this flag keeps those changes from
			// running a command.
			if (inEditorMenu.IsSynchronizingSelection)
			{
				return;
			}
			var items = inEditorMenu.Items;
			var selectedIndex = inEditorMenu.SelectedIndex;
			// Out-of-range values, -1 included, select nothing and run nothing.
			if (selectedIndex < 0 || selectedIndex >= items.Count)
			{
				return;
			}
			items.Skip(inEditorMenu.SelectedIndex).First().Command.Execute(null);
			// After the command runs, the index is recomputed from the actual L3 location, so the
			// selection ends on whichever item now matches, or on -1 if none does.
			inEditorMenu.SynchronizeSelectedIndex();
		}

		private void OnLoaded(object sender, RoutedEventArgs args)
		{
			// Taken off first so a second Loaded doesn't subscribe to LocationChanged again;
			// OnUnloaded adds it back.
			this.Loaded -= OnLoaded;
			this.navigationService = (INavigationService)App.Apps.First().GetService(typeof(INavigationService));
			this.navigationService.LocationChanged += OnLocationChanged;
			RefreshItems();
		}

		private void OnUnloaded(object sender, RoutedEventArgs args)
		{
			if (this.navigationService != null)
			{
				this.navigationService.LocationChanged -= OnLocationChanged;
			}
			// Remove-then-add leaves exactly one Loaded subscription, however many times the
			// control is unloaded.
			this.Loaded -= OnLoaded;
			this.Loaded += OnLoaded;
		}

		private void OnLocationChanged(object sender, EventArgs eventArgs)
		{
			RefreshItems();
		}

		private void RefreshItems()
		{
			var items = Items;
			items.Clear();
			var parent = navigationService.GetCurrentLocation(NavigationLevel.L2);
			if (parent != null)
			{
				var navInEditorItemViewModels = parent.Children.ToList();
				navInEditorItemViewModels.ForEach((INavigatable child) => 
					{
						items.Add(new NavInEditorItemViewModel(this.navigationService, child));
					});
			}
			SynchronizeSelectedIndex();
		}

		private void SynchronizeSelectedIndex()
		{
			// Queued on the dispatcher, so it runs after the current event handling has finished;
			// the guard flag is set only while the queued work runs.
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				var items = Items;
				IsSynchronizingSelection = true;
				var currentLocation = this.navigationService.GetCurrentLocation(NavigationLevel.L3);
				// Matches the L3 location by reference; when none of the L2 children is current,
				// the index becomes -1.
				var foundItem = items.FirstOrDefault(item => item.Navigation == currentLocation);
				if (foundItem == null)
				{
					SelectedIndex = -1;
				}
				else
				{
					SelectedIndex = items.IndexOf(foundItem);
				}
				IsSynchronizingSelection = false;
			}));
		}
	}
}
