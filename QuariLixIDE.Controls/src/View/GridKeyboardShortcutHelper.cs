namespace JaldeMex.ValraRio.Controls.View
{
    using System;
    using System.Linq;
    using System.Windows.Input;

    using JaldeMex.Common.ThrowHelper;
    using Telerik.Windows.Controls; // do not remove the Extension Methods
    using Telerik.Windows.Controls.GridView;

    /// <summary>
    /// Encapsulates keyboard shortcut helper methods for a <see cref="CiGridView"/>.
    /// </summary>
    public class GridKeyboardShortcutHelper
    {
        /// <summary>
        /// Default grid view page size.
        /// </summary>
        private static readonly int defaultPageSize = 40;

        /// <summary>
        /// The gridView to be used.
        /// </summary>
        private readonly CiGridView gridView;

        /// <summary>
        /// The grid's scroll viewer.
        /// </summary>
        private readonly Lazy<GridViewScrollViewer> scrollViewer;

        /// <summary>
        /// Initializes a new instance of the <see cref="GridKeyboardShortcutHelper"/> class.
        /// </summary>
        /// <param name="gridView">The grid view to be used; cannot be null.</param>
        public GridKeyboardShortcutHelper(CiGridView gridView)
        {
            ThrowHelper.ThrowIfArgumentNull(gridView, nameof(gridView));

            this.gridView = gridView;
            // The scroll viewer exists only once the template is applied, so the lookup is
            // deferred until the first page move.
            this.scrollViewer = new Lazy<GridViewScrollViewer>(() => this.gridView.ChildrenOfType<GridViewScrollViewer>().FirstOrDefault());
        }

        /// <summary>
        /// Try to get movement parameters from the given key combination, if any.
        /// </summary>
        /// <param name="modifierKeys">The modifier keys pressed.</param>
        /// <param name="key">The key pressed.</param>
        /// <param name="rowOffset">The row offset to be used, if the result is true.</param>
        /// <param name="columnOffset">The column offset to be used, if the result is true.</param>
        /// <returns>true if there are movement parameters for the given keys; false otherwise.</returns>
        public bool TryGetMoveParameters(ModifierKeys modifierKeys, Key key, out int rowOffset, out int columnOffset)
        {
            rowOffset = 0;
            columnOffset = 0;
            if (modifierKeys == ModifierKeys.None)
            {
                switch (key)
                {
                    case Key.Down:
                        rowOffset = +1;
                        return true;

                    case Key.Next:
                        rowOffset = this.GetPageSize();
                        return true;

                    case Key.Up:
                        rowOffset = -1;
                        return true;

                    case Key.Prior:
                        rowOffset = -this.GetPageSize();
                        return true;

                    case Key.Right:
                        columnOffset = +1;
                        return true;

                    case Key.Left:
                        columnOffset = -1;
                        return true;

                    case Key.End:
                        // int.MaxValue and int.MinValue mean "to the last" and "to the first", and
                        // consumers are expected to clamp them. End and Home move by column, not
                        // by row.
                        columnOffset = int.MaxValue;
                        return true;

                    case Key.Home:
                        columnOffset = int.MinValue;
                        return true;
                }
            }
            else if (modifierKeys == ModifierKeys.Control)
            {
                switch (key)
                {
                    // With Control held, Page Down and Down both jump to the last row, and Page Up
                    // and Up both jump to the first.
                    case Key.Next:
                    case Key.Down:
                        rowOffset = int.MaxValue;
                        return true;

                    case Key.Prior:
                    case Key.Up:
                        rowOffset = int.MinValue;
                        return true;

                    case Key.Right:
                        columnOffset = int.MaxValue;
                        return true;

                    case Key.Left:
                        columnOffset = int.MinValue;
                        return true;

                    // Control+End and Control+Home move both row and column to the extreme corner.
                    case Key.End:
                        columnOffset = int.MaxValue;
                        rowOffset = int.MaxValue;
                        return true;

                    case Key.Home:
                        columnOffset = int.MinValue;
                        rowOffset = int.MinValue;
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Try to get selection adjust parameters from the given key combination, if any.
        /// </summary>
        /// <param name="modifierKeys">The modifier keys.</param>
        /// <param name="key">The key.</param>
        /// <param name="rowOffset">The row offset to be used, if the result is true.</param>
        /// <param name="columnOffset">The column offset to be used, if the result is true.</param>
        /// <returns>true if there are selection adjust parameters for the given keys; false otherwise.</returns>
        public bool TryGetSelectionAdjustParameters(ModifierKeys modifierKeys, Key key, out int rowOffset, out int columnOffset)
        {
            rowOffset = 0;
            columnOffset = 0;
            // Shift alone extends the selection with the same offsets that plain navigation uses.
            if (modifierKeys == ModifierKeys.Shift)
            {
                switch (key)
                {
                    case Key.Down:
                        rowOffset = +1;
                        return true;

                    case Key.Next:
                        rowOffset = this.GetPageSize();
                        return true;

                    case Key.Up:
                        rowOffset = -1;
                        return true;

                    case Key.Prior:
                        rowOffset = -this.GetPageSize();
                        return true;

                    case Key.Right:
                        columnOffset = +1;
                        return true;

                    case Key.Left:
                        columnOffset = -1;
                        return true;

                    case Key.End:
                        columnOffset = int.MaxValue;
                        return true;

                    case Key.Home:
                        columnOffset = int.MinValue;
                        return true;
                }
            }
            else if (modifierKeys.HasFlag(ModifierKeys.Control) && modifierKeys.HasFlag(ModifierKeys.Shift))
            {
                switch (key)
                {
                    case Key.Left:
                        columnOffset = int.MinValue;
                        return true;

                    case Key.Right:
                        columnOffset = +int.MaxValue;
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Try to get the grid view's page size.
        /// </summary>
        /// <returns>The page size measured in rows.</returns>
        private int GetPageSize()
        {
            if (this.scrollViewer.Value != null)
            {
                // For example, a viewport of 600 pixels with 24-pixel rows gives 25 rows per page.
                // A viewport smaller than one row gives 0.
                return (int)(this.scrollViewer.Value.ActualHeight / this.gridView.RowHeight);
            }

            // Falls back to 40 rows when no scroll viewer is found.
            return defaultPageSize;
        }
    }
}
