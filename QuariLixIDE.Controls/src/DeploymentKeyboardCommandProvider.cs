using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.ValraRio.Controls.Properties;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Replaces the grid's default arrow-key handling so that Up and Down skip padding rows, while
    /// Left and Right do nothing.
    /// </summary>
    public class DeploymentKeyboardCommandProvider : DefaultKeyboardCommandProvider
    {

        private readonly GridViewDataControl dataControl;

        public DeploymentKeyboardCommandProvider(GridViewDataControl dataControl) : base(dataControl)
        {
            this.dataControl = dataControl;
        }

        public override IEnumerable<ICommand> ProvideCommandsForKey(Key key)
        {
            // Materialised into a list so individual keys can clear or replace the default
            // commands before returning.
            var commands = base.ProvideCommandsForKey(key).ToList();

            switch (key)
            {
                case Key.Left:
                case Key.Right:
                {
                        // Clearing with no replacement means horizontal arrows have no effect in
                        // this grid.
                        commands.Clear();
                        break;
                }

                case Key.Down:
                {
                        commands.Clear();
                        commands.Add(new CardViewUpDownRowSelectCommand(dataControl, false));
                        break;
                }

                case Key.Up:
                {
                        commands.Clear();
                        commands.Add(new CardViewUpDownRowSelectCommand(dataControl, true));
                        break;
                }

                default:
                    break;
            }
            // Intentionally return the commands at end rather than in the case statements.
            // This allows us to allow the key to fall-through to the KeyEntryCommand if necessary.
            return commands;
        }

        /// <summary>
        /// Moves the selection one row up or down, passing over rows whose BuildPackageViewModel is
        /// marked as padding.
        /// </summary>
        private sealed class CardViewUpDownRowSelectCommand : ICommand
        {
            public CardViewUpDownRowSelectCommand(GridViewDataControl dataControl, bool moveUp)
            {
                ThrowHelper.ThrowIfArgumentNull(dataControl, nameof(dataControl));
                this.dataControl = dataControl;
                this.moveUp = moveUp;
            }


            private readonly bool moveUp;
            private readonly GridViewDataControl dataControl;

            /// <summary>
            /// CanExecute never changes, so subscriptions are ignored.
            /// </summary>
            public event EventHandler CanExecuteChanged {add { } remove { } }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                // Nothing happens unless the current selection is a BuildPackageViewModel.
                if (!(dataControl.SelectedItem is BuildPackageViewModel selectedBuildPackageViewModel))
                {
                    return;
                }

                var itemIndex = dataControl.Items.IndexOf(selectedBuildPackageViewModel);

                if (!TryMoveSelectionIndex(ref itemIndex))
                {
                    return;
                }

                // skip over any padding 
                var previousSelectedItem = dataControl.Items[itemIndex] as BuildPackageViewModel;

                // A row that is not a BuildPackageViewModel ends the skip and is selected as is.
                // If only padding remains before the edge, the selection stays where it was.
                while (previousSelectedItem != null && previousSelectedItem.IsPadding)
                {
                    if (!TryMoveSelectionIndex(ref itemIndex))
                    {
                        return;
                    }

                    previousSelectedItem = dataControl.Items[itemIndex] as BuildPackageViewModel;
                }

                // Because the default behaviour will first scroll the current item into view before changing the selection, we need to wait for the selection to change (bringing the item into veiw) then scroll to the next selected item to compensate;
                dataControl.SelectionChanged += OnSelectionChanged;
                dataControl.SelectedItem = previousSelectedItem;
            }

            /// <summary>
            /// Index changes only when the neighbouring row exists; from index 0 moving up, for
            /// example, it returns false and leaves the index at 0.
            /// </summary>
            private bool TryMoveSelectionIndex(ref int index)
            {
                int newIndex = moveUp ? index - 1 : index + 1;

                if (newIndex < 0 || newIndex >= dataControl.Items.Count)
                {
                    // don't change selection
                    return false;
                }

                index = newIndex;
                return true;
            }

            private void OnSelectionChanged(object sender, Telerik.Windows.Controls.SelectionChangeEventArgs selectionChangeEventArgs)
            {
                // Unsubscribes first so the handler runs once per key press, not on later
                // selection changes.
                dataControl.SelectionChanged -= OnSelectionChanged;
                // Because the default behaviour will first scroll the current item into view before changing the selection, we need to wait for the selction to change (bringing the item into veiw) then scroll to the next selected item to compensate;
                var selectedItemContainer = dataControl.GetRowForItem(dataControl.SelectedItem);

                // The row container can be null when the row is virtualised and not generated.
                if (selectedItemContainer != null)
                {
                    selectedItemContainer.BringIntoView();
                }
            }
        }
    }
}
