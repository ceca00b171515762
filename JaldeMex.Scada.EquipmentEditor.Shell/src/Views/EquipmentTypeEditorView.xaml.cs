/*
 * Code-behind for the equipment type editor: a dock site with a type tree and one document window
 * for each open equipment type. On load it restores the saved dock layout and opens the tree
 * window. Double-click or Return on a tree item asks the view model to open that type, and each
 * registered document window is then bound to its type, so the title follows the name and dirty
 * state and the window closes when the type's IsOpen turns false. Closing a window removes the
 * type from the view model's open list, and Save acts only on the last active document when it has
 * unsaved changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ActiproSoftware.Windows;
using ActiproSoftware.Windows.Controls.Docking;
using JaldeMex.Scada.EquipmentEditor.Shell.Util;
using JaldeMex.Scada.EquipmentEditor.Shell.ViewModels;
using JaldeMex.Scada.EquipmentEditor.Shell.ViewModels.Interfaces;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Views
{
	/// <summary>
	/// Interaction logic for EquipmentTypeEditorView.xaml
	/// </summary>
	public partial class EquipmentTypeEditorView : ILayoutSaveable
	{
		/// <summary>
		/// Relative path of the stored dock layout, exposed to the layout loader through
		/// LayoutFile.
		/// </summary>
		private const string layoutFile = "EquipmentEditor\\EquipmentTypesLayout.xml";

		#region Constructors

		public EquipmentTypeEditorView()
		{
			InitializeComponent();
			Loaded += OnLoaded;
		}

		#endregion

		private void OnLoaded(object sender, RoutedEventArgs args)
		{
			LayoutSerialation.LoadLayout(this);
			TreeToolWindow.IsOpen = true;
		}

		#region ILayoutSavable implementation

		public DockSite LayoutDockSite { get { return _dockSite; } }
		public string LayoutFile { get { return layoutFile; } }
		#endregion

		public IDialogProvider DialogProvider { get; set; }

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			if (DataContext != null)
			{
				// Only a change of DataContext itself attaches the handler; from then on, changing
				// SelectedType brings that type's document window forward.
				if (e.Property == DataContextProperty)
				{
					((EquipmentTypeEditorViewModel)DataContext).PropertyChanged += (sender, args) =>
					{
						if (args.PropertyName.Equals("SelectedType"))
						{
							ActivateEquipmentWindow(((EquipmentTypeEditorViewModel)DataContext).SelectedType);
						}
					};
				}
			}

			base.OnPropertyChanged(e);
		}

		#region Event Handlers

		private void OnDockWindowClosing(object sender, DockingWindowEventArgs args)
		{
			var id = ((FrameworkElement)args.Window).DataContext as EquipmentTypeViewModel;
			// The close is cancelled whenever the save-changes dialog returns true; with no dialog
			// provider the window always closes.
			args.Cancel = DialogProvider != null && DialogProvider.ShowSaveChangedDialog(id);

		}

		private void ActivateEquipmentWindow(EquipmentTypeViewModel typeViewModel)
		{
			// Windows are matched by reference equality of their DataContext, and a type with no
			// open window is left alone, so selecting it does not open one.
			var existingWindow = _dockSite.DocumentWindows.FirstOrDefault(w => w.DataContext == typeViewModel);

			if (existingWindow != null)
			{
				existingWindow.ImageSource = typeViewModel.Icon;
				existingWindow.Activate();
			}
		}

		private void OnTypeTreeItemDoubleClick(object sender, MouseButtonEventArgs e)
		{
			var viewModel = DataContext as EquipmentTypeEditorViewModel;
			var treeViewItem = (TreeViewItem)sender;
			var model = treeViewItem.DataContext as EquipmentTypeViewModel;

			if (model != null && viewModel != null)
			{
				viewModel.OpenType(model, true);
			}
		}


		private void OnDockWindowRegistered(object sender, DockingWindowEventArgs e)
		{
			var dockSite = sender as DockSite;
			if (dockSite == null)
			{
				return;
			}
			var dockingWindow = e.Window;
			// Only windows generated as item containers are handled.
			if (dockingWindow == null || !dockingWindow.IsContainerForItem)
			{
				return;
			}
			// Unnamed container windows belong to open types: they mark the type open and keep the
			// title in sync, so a type named Pump with unsaved changes shows as "Pump*".
			if (string.IsNullOrEmpty(((FrameworkElement)dockingWindow).Name))
			{
				var equipmentTypeViewModel = ((FrameworkElement)dockingWindow).DataContext as EquipmentTypeViewModel;
				if (equipmentTypeViewModel != null)
				{
					equipmentTypeViewModel.IsOpen = true;
					dockingWindow.Title = equipmentTypeViewModel.Name + (equipmentTypeViewModel.IsDirty ? "*" : "");
					equipmentTypeViewModel.PropertyChanged += (o, args) =>
					{
						if (args.PropertyName == "Name" || args.PropertyName == "IsDirty")
						{
							dockingWindow.Title = equipmentTypeViewModel.Name + (equipmentTypeViewModel.IsDirty ? "*" : "");
						}
						else if (args.PropertyName == "IsOpen")
						{
							// Setting the type's IsOpen to false from the model side closes its
							// window.
							if (!equipmentTypeViewModel.IsOpen)
							{
								dockingWindow.Close();
							}
						}
					};
				}
			}
			// Every container window is activated, including named ones that skipped the title
			// binding.
			dockingWindow.Activate();
		}

		// When the user presses Return on the tree do the same as double click.
		private void OnTreeViewKeyUp(object sender, KeyEventArgs e)
		{
			var viewModel = DataContext as EquipmentTypeEditorViewModel;
			var treeViewItem = (TreeViewItem)sender;
			var model = treeViewItem.DataContext as EquipmentTypeViewModel;

			if (model != null && viewModel != null)
			{
				// Return behaves like double-click. Delete asks for confirmation only when the
				// type is not being renamed, can be deleted and a dialog provider is set, so
				// Delete pressed during renaming does nothing here.
				if (e.Key == Key.Return)
				{
					viewModel.OpenType(model, true);
				}
				else if(e.Key == Key.Delete && !model.IsRenaming && model.CanDelete && DialogProvider != null)
				{
					// Do the delete
					DialogProvider.ShowConfirmDeleteDialog(model);
				}
			}
		}

		private void OnDockWindowClosed(object sender, DockingWindowEventArgs e)
		{
			var model = ((FrameworkElement)e.Window).DataContext as EquipmentTypeViewModel;
			if (model != null)
			{
				// Remove type model the open type model collection
				var viewModel = this.DataContext as EquipmentTypeEditorViewModel;
				if (viewModel != null)
				{
					// Removing the type from the open list and clearing IsOpen keeps the model in
					// step with the closed window.
					viewModel.OpenTypes.Remove(model);					
				}
				model.IsOpen = false;
			}
		}

		private void OnSave(object sender, ExecutedRoutedEventArgs e)
		{
			var dc = ((FrameworkElement)_dockSite.LastActiveDocument).DataContext as EquipmentTypeViewModel;
			if (dc != null && dc.IsDirty)
			{
				dc.Save();
			}
		}

		private void CanSave(object sender, CanExecuteRoutedEventArgs e)
		{
			// With no last active document, CanExecute keeps its default of false, so Save stays
			// unavailable.
			if (_dockSite.LastActiveDocument != null)
			{
				var vm = ((FrameworkElement) _dockSite.LastActiveDocument).DataContext as EquipmentTypeViewModel;
				e.CanExecute = vm != null && vm.IsOpen && vm.IsDirty;
			}

		}

		#endregion
	}
}
