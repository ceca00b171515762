/*
 * Code-behind for an equipment editor that pairs a tree of equipment with docked document windows,
 * one per opened equipment view model. The saved dock layout is loaded when the control loads.
 * Open state is kept in step both ways: registering a document marks its view model open and keeps
 * the window title in line with Name and IsDirty, while closing a document removes it from
 * OpenEquipments and clears IsOpen. Keys and double-clicks on tree items open, rename or delete
 * equipment. Drag and drop runs synchronously: a mouse move past the system drag distance starts
 * DoDragDrop, the drop handler records _target, and StartDrag reparents the dragged item once the
 * drop reports Move.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ActiproSoftware.Windows.Controls.Docking;
using JaldeMex.Scada.EquipmentEditor.Shell.Util;
using JaldeMex.Scada.EquipmentEditor.Shell.ViewModels;
using JaldeMex.Scada.EquipmentEditor.Shell.ViewModels.Interfaces;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Views
{
	/// <summary>
	/// Interaction logic for EquipmentEditorView.xaml
	/// </summary>
	public partial class EquipmentEditorView : UserControl, ILayoutSaveable
	{
		private bool _isDragging;
		private Point _startPoint;
		private TreeViewItem _onMouseRightButtonDownTreeViewItem;
		private EquipmentViewModel _draggedItem;
		private int _numOpenContextMenues = 0;
		private TreeItemViewModelBase _target;

		public IDialogProvider DialogProvider { get; set; }

		#region ILayoutSaveable implementation

		private const string layoutFile = @"EquipmentEditor\EquipmentLayout.xml";

		public DockSite LayoutDockSite
		{
			get { return _dockSite; }
		}

		public string LayoutFile
		{
			get { return layoutFile; }
		}

		#endregion
		
		public EquipmentEditorView()
		{
			InitializeComponent();
			Loaded += (sender, args) =>
			{
				LayoutSerialation.LoadLayout(this);
				TreeToolWindow.IsOpen = true;
			};
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			// The handler reads DataContext when the event fires, so it always uses the current
			// editor view model. Only a SelectedEquipment change activates a document.
			if (DataContext != null && e.Property == FrameworkElement.DataContextProperty)
			{
				((EquipmentEditorViewModel)DataContext).PropertyChanged += (sender, args) =>
				{
					if (args.PropertyName.Equals("SelectedEquipment"))
					{
						ActivateEquipmentWindow(((EquipmentEditorViewModel)DataContext).SelectedEquipment);
					}
				};
			}
			base.OnPropertyChanged(e);
		}

		private void ActivateEquipmentWindow(EquipmentViewModel equipmentViewModel)
		{
			// The match is by reference to the view model. If no open document shows this
			// equipment, nothing happens.
			DocumentWindow docWindow = _dockSite.DocumentWindows.FirstOrDefault(w => w.DataContext == equipmentViewModel);

			if (docWindow != null)
			{
				docWindow.ImageSource = equipmentViewModel.Icon;
				docWindow.Activate();
			}
		}

		private void OnDockWindowRegistered(object sender, DockingWindowEventArgs e)
		{
			var dockSite = sender as DockSite;
			if (dockSite == null)
			{
				return;
			}

			DockingWindow win = e.Window;
			// Windows without a Name are treated as generated equipment documents, unlike named
			// windows such as TreeToolWindow.
			if (win != null && win.IsContainerForItem)
			{
				if (string.IsNullOrEmpty(win.Name))
				{
					var vm = win.DataContext as EquipmentViewModel;
					if (vm != null)
					{
						vm.IsOpen = true;
						// For example, Name "Pump1" with IsDirty true gives the title "Pump1*".
						win.Title = vm.Name + (vm.IsDirty ? "*" : "");
						vm.PropertyChanged += (o, args) =>
						{
							if (args.PropertyName == "Name" || args.PropertyName == "IsDirty")
							{
								win.Title = vm.Name + (vm.IsDirty ? "*" : "");
							}
							else if (args.PropertyName == "IsOpen")
							{
								// Setting IsOpen to false from the view model closes the window,
								// which in turn runs OnDockWindowClosed.
								if (!vm.IsOpen)
									win.Close();
							}
						};
					}
				}
				/*Nastaveni aktivniho Windows*/
				win.Activate();
			}
		}

		private void OnDockWindowClosed(object sender, DockingWindowEventArgs e)
		{
			EquipmentViewModel vm = e.Window.DataContext as EquipmentViewModel;
			if (vm != null)
			{
				EquipmentEditorViewModel vmEE = this.DataContext as EquipmentEditorViewModel;
				if (vmEE != null)
				{
					vmEE.OpenEquipments.Remove(vm);
				}
				vm.IsOpen = false;
			}
		}

		private void OnTreeViewKeyUp(object sender, KeyEventArgs e)
		{
			EquipmentEditorViewModel vmEE = this.DataContext as EquipmentEditorViewModel;

			// The handler is attached to each TreeViewItem, so a key event reaches every ancestor
			// item. The IsSelected check limits the action to the selected item.
			TreeViewItem selectedTViewItem = (TreeViewItem)sender;

			if (selectedTViewItem.IsSelected)
			{
				var selectedEquipmentVM = selectedTViewItem.DataContext as EquipmentViewModel;
				if (selectedEquipmentVM != null && vmEE != null)
				{
					if (e.Key == Key.Return)
					{
						vmEE.OpenEquipment(selectedEquipmentVM);
					}
					else if (e.Key == Key.F2)
					{
						selectedEquipmentVM.IsRenaming = true;
					}
					else if (e.Key == Key.Delete && !selectedEquipmentVM.IsRenaming)
					{
						DialogProvider.ShowConfirmDeleteDialog(selectedEquipmentVM);
					}
				}
			}
			// Marking the event handled stops it from bubbling further up the tree after this
			// item.
			e.Handled = true;
		}

		private void OnTreeItemDoubleClick(object sender, MouseButtonEventArgs e)
		{
			EquipmentEditorViewModel vmEE = this.DataContext as EquipmentEditorViewModel;

			TreeViewItem selTViewItem = (TreeViewItem)sender;
			if (selTViewItem.IsSelected)
			{
				var selEquipmentVM = selTViewItem.DataContext as EquipmentViewModel;
				if (selEquipmentVM != null && vmEE != null)
				{
					vmEE.OpenEquipment(selEquipmentVM);
				}
			}
		}

		#region Drag and Drop

		private void OnTreeViewPreviewMouseMove(object sender, MouseEventArgs e)
		{
			// A drag starts only if no drag is already running and _numOpenContextMenues is zero.
			// The context menu handlers below change that counter.
			if (e.LeftButton == MouseButtonState.Pressed && !_isDragging && _numOpenContextMenues == 0)
			{
				// GetPosition(null) uses the same reference as _startPoint, so the two points can
				// be compared directly.
				Point pos = e.GetPosition(null);
				if (Math.Abs(pos.X - _startPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
					 Math.Abs(pos.Y - _startPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
				{
					StartDrag();
				}
			}
		}

		private void OnTreeViewPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			_startPoint = e.GetPosition(null);
		}

		private void OnTreeViewPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			DependencyObject src = e.OriginalSource as DependencyObject;

			// This walks up the visual tree to the nearest TreeViewItem. The result is null when
			// the click lands outside any item.
			while (src != null && src.GetType() != typeof(TreeViewItem))
			{
				src = VisualTreeHelper.GetParent(src);
			}

			_onMouseRightButtonDownTreeViewItem = src as TreeViewItem;
		}

		private void StartDrag()
		{
			// _isDragging blocks the mouse moves made during the blocking DoDragDrop call from
			// starting a second drag.
			_isDragging = true;

			_draggedItem = _equipmentTree.SelectedItem as EquipmentViewModel;

			if (_draggedItem != null)
			{
				// DoDragDrop returns only after the drop finishes, and by then OnTreeViewDrop has
				// set _target.
				DragDropEffects de = DragDrop.DoDragDrop(_equipmentTree, _draggedItem, DragDropEffects.Move);

				if (de == DragDropEffects.Move && _target != null)
					_draggedItem.Reparent(_target);
			}

			_isDragging = false;
		}

		private void OnTreeViewDrop(object sender, DragEventArgs e)
		{
			// This defaults to None, so a drop that cannot name a target reports no move and
			// StartDrag does not reparent.
			e.Effects = DragDropEffects.None;
			e.Handled = true;

			FrameworkElement target = e.OriginalSource as FrameworkElement;
			if (target != null && _draggedItem != null)
			{
				_target = target.DataContext as TreeItemViewModelBase;
				e.Effects = DragDropEffects.Move;
			}
		}

		private void OnTreeViewDragOver(object sender, DragEventArgs e)
		{
			TreeItemViewModelBase targetItem = null;
			FrameworkElement target = e.OriginalSource as FrameworkElement;
			if (target != null)
			{
				targetItem = target.DataContext as TreeItemViewModelBase;
			}

			// Move is shown only while a drag from this tree is running and CanDropHere accepts
			// the item under the pointer.
			e.Effects = _draggedItem != null && CanDropHere(_draggedItem, targetItem) ? DragDropEffects.Move : DragDropEffects.None;

			e.Handled = true;
		}

		private bool CanDropHere(EquipmentViewModel sourceItem, TreeItemViewModelBase targetItem)
		{
			//Nelze zdrojovy element dat na sebe same
			bool c1 = sourceItem != targetItem;
			//Nelze dat element na rodice jehoz je puvodni
			bool c2 = (sourceItem.Parent != targetItem && !(targetItem is EquipmentTreeRoot && sourceItem.Parent == null));
			//Nelze zdrojovy element do jeho detu
			bool c3 = sourceItem.FindChild(targetItem) == null;

			// All three rules must hold: no drop onto the item itself, no drop onto its current
			// parent (the root counts as the parent of a top-level item), and no drop into one of
			// its own descendants.
			return c1 && c2 && c3;
		}
		#endregion

		private void OnSave(object sender, ExecutedRoutedEventArgs e)
		{
			// Only the last active document is saved, and only when it has unsaved changes.
			EquipmentViewModel selectedItem = _dockSite.LastActiveDocument.DataContext as EquipmentViewModel;
			if (selectedItem != null && selectedItem.IsDirty)
			{
				selectedItem.Save();
			}
		}

		private void CanSave(object sender, CanExecuteRoutedEventArgs e)
		{
			if (_dockSite.LastActiveDocument != null)
			{
				var selectedVm = _dockSite.LastActiveDocument.DataContext as EquipmentViewModel;
				// With no active document, CanExecute stays at its default value.
				e.CanExecute = selectedVm != null && selectedVm.IsOpen && selectedVm.IsDirty;
			}
		}

		private void OnDockWindowClosing(object sender, DockingWindowEventArgs args)
		{
			var equipmentVm = args.Window.DataContext as EquipmentViewModel;
			// Closing is cancelled when the dialog returns true. Without a DialogProvider the
			// window always closes.
			args.Cancel = DialogProvider != null && DialogProvider.ShowSaveChangedDialog(equipmentVm);
		}

		private void ContextMenu_OnOpened(object sender, RoutedEventArgs e)
		{
			_numOpenContextMenues--;

			if (_onMouseRightButtonDownTreeViewItem != null)
			{
				var vm = _onMouseRightButtonDownTreeViewItem.DataContext as EquipmentViewModel;

				if (vm != null)
				{
					// This refreshes whether InsertGenieCommand can run for the right-clicked item
					// before the menu is shown.
					var cmd = vm.InsertGenieCommand as DelegateCommand;
					cmd.RaiseCanExecuteChanged();
				}

				// The item is cleared so a later menu does not reuse an old right-click target.
				_onMouseRightButtonDownTreeViewItem = null;
			}
		}

		private void ContextMenu_OnClosed(object sender, RoutedEventArgs e)
		{
			_numOpenContextMenues++;
		}
	}
}
