/*
 * Takes over Shift+left-clicks on the body of a CiGridView and extends the grid's current
 * selection block from its last item to the clicked row or cell. Clicks without Shift, and clicks
 * on or above the header row, are left to the grid. For other Shift-clicks, the visual tree is
 * walked up to find the clicked cell or row. The row index comes from the loaded or full item
 * list, and the block is adjusted vertically, then horizontally.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using JaldeMex.ValraRio.Controls.View;

namespace JaldeMex.ValraRio.Controls
{
    public class ShiftMouseDownBehavior : Behavior<CiGridView>
    {
        private bool headerRowSearchDone;
        private GridViewHeaderRow headerRow;
        protected GridViewHeaderRow HeaderRow
        {
            get
            {
                // The search runs only once, and a null result is cached too, so a header row that
                // appears later is never found.
                if (!headerRowSearchDone)
                {
                    headerRow = AssociatedObject.ChildrenOfType<GridViewHeaderRow>().FirstOrDefault();
                    headerRowSearchDone = true;
                }
                return headerRow;
            }
        }
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
            base.OnDetaching();
        }

        private static bool TryGetClickedGridItemParameters(MouseButtonEventArgs args, out object item, out GridViewColumn column)
        {
            item = null;
            column = null;

            var originalSource = args.OriginalSource as DependencyObject;
            if (originalSource == null) return false;

            var cell = GetFirstAncestorOfType<GridViewCell>(originalSource);
            // A cell gives both item and column, while a row alone gives only the item, with
            // column null, so the selection is then extended vertically only.
            if (cell != null) return TryGetCellParameters(cell, out item, out column);

            var row = GetFirstAncestorOfType<GridViewRow>(originalSource);
            return row != null && TryGetRowParameters(row, out item);
        }

        private static bool TryGetCellParameters(GridViewCell cell, out object item, out GridViewColumn column)
        {
            item = null;
            column = null;

            // Cells whose parent row is invalid or has no item are rejected, and the row is not
            // tried instead.
            if (!cell.ParentRowValid || cell.ParentRow.Item == null) return false;

            item = cell.ParentRow.Item;
            column = cell.Column;
            return true;
        }

        private static bool TryGetRowParameters(GridViewRow row, out object item)
        {
            item = row.Item;
            return true;
        }

        private static T GetFirstAncestorOfType<T>(DependencyObject current) where T : DependencyObject
        {
            DependencyObject parent = current;
            // The walk starts from the parent, so the starting element itself is never returned
            // even when it is of type T; the result is null once the root is passed.
            do
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            while (parent != null && !(parent is T));

            return parent as T;
        }

        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift) return;

            var headerRow = HeaderRow;
            if (headerRow != null)
            {
                // Y is at most the header's height for any point on the header or above its top
                // edge, so such clicks keep the grid's own handling.
                if (args.GetPosition(headerRow).Y <= headerRow.ActualHeight) return;
            }

            // Marked handled before the lookups, so any Shift-click below the header suppresses
            // the grid's default handling even when no item is found.
            args.Handled = true;
            object item;
            GridViewColumn column;
            if (!TryGetClickedGridItemParameters(args, out item, out column)) return;

            AssociatedObject.Focus();
            ISelectionBlock currentSelectionBlock;
            if (!AssociatedObject.TryGetCurrentSelectionBlock(out currentSelectionBlock) || !currentSelectionBlock.IsValid) return;

            AdjustSelection(currentSelectionBlock, item, column);
        }

        private void AdjustSelection(ISelectionBlock selectionBlock, object item, GridViewColumn column)
        {
            //If VirtualQueryableEntities then loaded items, else all its items
            var queryableEntities = AssociatedObject.ItemsSource as VirtualQueryableEntities;
            var items = queryableEntities != null
                ? queryableEntities.LoadedItems
                : AssociatedObject.Items;
            var currentRowIndex = items.IndexOf(item);
            if (currentRowIndex == -1) return;

            var horizontalOffset = 0;
            var fromColumn = selectionBlock.GetLastItemColumn();
            if (column != null && fromColumn != null)
            {
                horizontalOffset = AssociatedObject.GetVisibleColumnOffset(fromColumn, column);
            }

            var lastRowIndex = selectionBlock.GetLastItemIndex();
            // If the last selected item is at index 3, a click on index 7 gives +4 and a click on
            // index 1 gives -2. When the vertical adjustment fails, the horizontal one is skipped.
            var verticalOffset = currentRowIndex - lastRowIndex;
            if (verticalOffset != 0 && !selectionBlock.AdjustVerticalSelection(verticalOffset)) return;

            if (horizontalOffset != 0)
            {
                selectionBlock.AdjustHorizontalSelection(horizontalOffset);
            }
        }
    }
}
