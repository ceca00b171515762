/*
 * Moves the grid's current cell by keyboard. TryHandleKeyDown turns a key into row and column
 * offsets. LoadRowsAndMove then finds the target column and row index and, for a
 * VirtualQueryableEntities source, awaits loading of that row. Finally DoMove selects the target
 * cell, makes it current and scrolls to it. The pending load task is shared state that blocks
 * further moves, and the last item and index moved to are cached so the next move can usually skip
 * an IndexOf scan.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using JaldeMex.ValraRio.Controls.View;
using JaldeMex.ValraRio.Services;
using Telerik.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Moves the current cell of the grid by keyboard, loading virtual entities before moving onto them.
    /// </summary>
    public class KeyboardMoveHandler
    {
        private readonly CiGridView gridView;
        private readonly GridKeyboardShortcutHelper gridKeyboardShortcutHelper;
        private Task<bool> loadTask;
        private Tuple<object, int> lastItemAndIndex;

        public KeyboardMoveHandler(CiGridView gridView)
        {
            this.gridView = gridView;
            gridKeyboardShortcutHelper = new GridKeyboardShortcutHelper(gridView);
        }

        public bool TryHandleKeyDown(ModifierKeys modifierKeys, Key key)
        {
            if (!gridKeyboardShortcutHelper.TryGetMoveParameters(modifierKeys, key, out var rowOffset, out var columnOffset))
            {
                return false;
            }

            // While a row load is still pending, the key is reported as handled but no move is
            // made for it.
            if (this.loadTask != null)
            {
                return true;
            }

            // The move is started without being awaited, so the key counts as handled whether or
            // not the move finishes.
            this.LoadRowsAndMove(rowOffset, columnOffset).Ignore();
            return true;
        }

        private async Task LoadRowsAndMove(int rowOffset, int columnOffset)
        {
            var currentCell = this.gridView.CurrentCellInfo;
            if (currentCell == null || !GridViewCellInfoExtensions.IsValid(currentCell))
            {
                return;
            }

            // For a virtual source, row indexes are taken in LoadedItems; otherwise they are taken
            // in the grid's Items.
            var virtualEntities = this.gridView.ItemsSource as VirtualQueryableEntities;
            IList items;
            if (virtualEntities != null)
            {
                items = virtualEntities.LoadedItems;
            }
            else
            {
                items = this.gridView.Items;
            }

            if (items.Count == 0)
            {
                return;
            }

            var moveToColumn = currentCell.Column;
            // A value of -1 means the row stays the same, which makes DoMove skip the vertical
            // scroll and the index cache.
            var moveToIndex = -1;
            if (columnOffset != 0)
            {
                moveToColumn = this.GetColumn(currentCell.Column, columnOffset);
            }

            if (rowOffset != 0)
            {
                moveToIndex = this.GetItemIndex(items, currentCell.Item, rowOffset);
                if (virtualEntities != null)
                {
                    // Only the single target row is loaded, with retryOnReset set. Storing the
                    // task is what makes TryHandleKeyDown drop keys meanwhile, and the finally
                    // block clears it even when loading throws.
                    this.loadTask = virtualEntities.LoadItemsAsync(moveToIndex, 1, true);
                    bool loaded;
                    try
                    {
                        loaded = await this.loadTask;
                    }
                    finally
                    {
                        this.loadTask = null;
                    }

                    // The move is abandoned if loading failed or if the current cell was replaced
                    // by another instance during the await.
                    if (!loaded || currentCell != this.gridView.CurrentCellInfo)
                    {
                        return;
                    }
                }
            }

            // The item is read only after the load, so a virtual source yields the loaded entity
            // at that index.
            var moveToItem = moveToIndex == -1 ? currentCell.Item : items[moveToIndex];
            this.DoMove(new GridViewCellInfo(moveToItem, moveToColumn, this.gridView), moveToIndex);
        }

        private void DoMove(GridViewCellInfo moveToCell, int moveToIndex)
        {
            this.gridView.ClearAllSelection();
            this.gridView.SelectedCells.Add(moveToCell);
            this.gridView.CurrentCellInfo = moveToCell;
            if (moveToIndex != -1)
            {
                // This cache is what GetItemIndex checks before it falls back to IndexOf.
                this.lastItemAndIndex = Tuple.Create(moveToCell.Item, moveToIndex);
                this.gridView.ScrollIndexIntoViewAsync(
                    moveToIndex,
                    x => this.gridView.CurrentCell?.BringIntoView(),
                    () => { });
            }

            // Scrolls horizontally to the target column without changing the vertical position.
            this.gridView.ScrollIntoView(null, moveToCell.Column);
        }

        private GridViewColumn GetColumn(GridViewColumn currentColumn, int columnOffset)
        {
            switch (columnOffset)
            {
                // The extreme offsets are sentinels: int.MinValue jumps to the first visible
                // column and int.MaxValue to the visible column with the highest DisplayIndex.
                case int.MinValue:
                    return this.gridView.GetNextVisibleColumn(-1);
                case int.MaxValue:
                    return this.gridView.Columns
                        .OfType<GridViewColumn>()
                        .Where(x => x.IsVisible)
                        .OrderBy(x => x.DisplayIndex)
                        .Reverse()
                        .FirstOrDefault();
                case 0:
                    return null;
            }

            var column = currentColumn;
            var step = columnOffset < 0 ? -1 : 1;
            // Steps one visible column at a time and stops at the edge. For example, an offset of
            // +3 with only one visible column to the right lands on that column.
            for (var moved = 0; moved != columnOffset; moved += step)
            {
                var nextColumn = this.gridView.GetNextVisibleColumn(column == null ? 0 : column.DisplayIndex, step > 0);
                if (nextColumn == null)
                {
                    break;
                }

                column = nextColumn;
            }

            return column;
        }

        private int GetItemIndex(IList items, object currentItem, int rowOffset)
        {
            switch (rowOffset)
            {
                case int.MinValue:
                    return 0;
                case int.MaxValue:
                    return items.Count - 1;
                case 0:
                    return -1;
            }

            // The cache is used only if it holds the same item reference and that item still sits
            // at the cached index; otherwise the index is found by a linear IndexOf.
            var currentIndex = this.lastItemAndIndex != null && this.lastItemAndIndex.Item1 == currentItem
                && this.lastItemAndIndex.Item2 < items.Count && items[this.lastItemAndIndex.Item2] == currentItem
                ? this.lastItemAndIndex.Item2
                : items.IndexOf(currentItem);
            // The result is clamped to the list. With 8 items and current index 5, an offset of
            // +10 gives 15, which becomes 7, and -10 gives -5, which becomes 0.
            var newIndex = currentIndex + rowOffset;
            if (newIndex < 0)
            {
                return 0;
            }

            return newIndex < items.Count ? newIndex : items.Count - 1;
        }
    }
}
