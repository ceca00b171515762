/*
 * Replaces the grid's default key handling for Up, Down and Delete, and keeps the default commands
 * for all other keys. Up and Down move the selection to the nearest row in that direction whose
 * project view model is visible. Delete runs the remove command from the grid's ProjectsViewModel
 * data context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using JaldeMex.Common.ThrowHelper;
using Telerik.Windows.Controls.GridView;

namespace JaldeMex.ValraRio.Controls
{
	/// <summary>
	/// provides custom key handling for the project dialog tree view
	/// </summary>
	internal class ProjectsKeyboardCommandProvider : DefaultKeyboardCommandProvider
	{
		private readonly GridViewDataControl parentGrid;

		public ProjectsKeyboardCommandProvider(GridViewDataControl grid)
			: base(grid)
		{ 
			parentGrid = grid;
		}

		public override IEnumerable<ICommand> ProvideCommandsForKey(Key key)
		{
			var result = base.ProvideCommandsForKey(key).ToList();

			switch (key)
			{
				case Key.Up:
					// Clearing the default commands makes the custom one the only command that
					// runs.
					result.Clear();
					result.Add(new ProjectsUpDownRowSelectCommand(parentGrid, true));
					break;
				case Key.Down:
					result.Clear();
					result.Add(new ProjectsUpDownRowSelectCommand(parentGrid, false));
					break;
				case Key.Delete:
					result.Clear();
					var viewModel = parentGrid.DataContext as ProjectsViewModel;
					// With no ProjectsViewModel or a null command, an empty list is returned and
					// the key does nothing.
					if (viewModel?.RemoveProjectCommand != null)
					{
						result.Add(viewModel.RemoveProjectCommand);
					}
					break;
				default:
					break;
			}

			return result;
		}

		private sealed class ProjectsUpDownRowSelectCommand : ICommand
		{
			private readonly bool moveUp;
			private readonly GridViewDataControl dataControl;

			public ProjectsUpDownRowSelectCommand(GridViewDataControl dataControl, bool moveUp)
			{
				ThrowHelper.ThrowIfArgumentNull(dataControl, "dataControl");

				this.dataControl = dataControl;
				this.moveUp = moveUp;
			}

			#region ICommand Members
			/// <summary>
			/// Empty accessors are enough because CanExecute is always true.
			/// </summary>
			public event System.EventHandler CanExecuteChanged { add { } remove { } }

			public bool CanExecute(object parameter)
			{
				return true;
			}

			public void Execute(object parameter)
			{
				// Nothing happens unless the selected item is a ProjectTreeViewModel.
				var selectedItem = this.dataControl.SelectedItem as ProjectTreeViewModel;
				if (selectedItem == null)
				{
					return;
				}
				var index = this.dataControl.Items.IndexOf(selectedItem);
				if (!TryMoveSelectionIndex(ref index))
				{
					return;
				}
				var newSelectedItem = this.dataControl.Items[index] as ProjectTreeViewModel;

				// Skips hidden rows in the chosen direction, and leaves the selection unchanged if
				// the edge is reached first; for example, with rows 0 to 3 and row 2 hidden, Down
				// from row 1 selects row 3.
				while (newSelectedItem != null && !newSelectedItem.IsVisible)
				{
					if (!TryMoveSelectionIndex(ref index))
					{
						return;
					}
					newSelectedItem = this.dataControl.Items[index] as ProjectTreeViewModel;
				}

				this.dataControl.SelectedItem = newSelectedItem;
			}

			private bool TryMoveSelectionIndex(ref int index)
			{
				// Returns false and leaves index unchanged when the step would fall outside 0 to
				// Count minus 1.
				var newIndex = this.moveUp ? index - 1 : index + 1;
				if (newIndex < 0 || newIndex >= this.dataControl.Items.Count)
				{
					return false;
				}
				index = newIndex;

				return true;
			}
			#endregion
		}
	}
}
