/*
 * Helpers for stepping through and selecting in a Telerik grid by column display order and row
 * index. Column stepping rests on GetNextVisibleColumn, which skips hidden columns and returns
 * null past either edge. The offset and column-sequence helpers repeat that step, so hidden
 * columns never add to an offset. The selection helpers set the current cell, per-cell selection
 * state and the selected cell list, and find the first selected cell in row order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace JaldeMex.ValraRio.Controls
{
    public static class RadGridViewExtensions
    {
        public static GridViewColumn GetNextVisibleColumn(this GridViewDataControl gridView, int currentDisplayIndex)
        {
            return GetNextVisibleColumn(gridView, currentDisplayIndex, true);
        }

        public static GridViewColumn GetPreviousVisibleColumn(this GridViewDataControl gridView, int currentDisplayIndex)
        {
            return GetNextVisibleColumn(gridView, currentDisplayIndex, false);
        }

        /// <summary>
        /// Recurses once per hidden column. Example: with display indices 2 and 3 hidden, moving
        /// forward from 1 tries 2 and 3, then returns column 4, or null if the grid throws because
        /// 4 is past the last column.
        /// </summary>
        public static GridViewColumn GetNextVisibleColumn(this GridViewDataControl gridView,
            int currentDisplayIndex, bool forward)
        {
            var indexIncrement = forward ? 1 : -1;
            var nextDisplayIndex = currentDisplayIndex + indexIncrement;

            // Stepping back from display index 0 stops here without asking the grid.
            if (nextDisplayIndex < 0)
            {
                return null;
            }
            
            GridViewColumn nextColumn;

            try
            {
                nextColumn = gridView.ColumnFromDisplayIndex(nextDisplayIndex);
            }

            // This can happen if a user hits ctrl+right while on the last column
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }

            if(!nextColumn.IsVisible)
            {
                return GetNextVisibleColumn(gridView, nextDisplayIndex, forward);
            }
            else
            {
                return nextColumn;
            }
        }

        /// <summary>
        /// Example: with the current column at 1, the destination at 4 and column 3 hidden, the
        /// result is 2; moving left gives negative counts. A hidden destination is stepped over and
        /// never matched, so the loop runs to null and 0 is returned.
        /// </summary>
        public static int GetVisibleColumnOffset(this GridViewDataControl gridView, GridViewColumn currentColumn, GridViewColumn destinationColumn)
        {
            if (currentColumn.DisplayIndex == destinationColumn.DisplayIndex)
            {
                return 0;
            }

            var offset = 0;
            var column = currentColumn;
            var forward = destinationColumn.DisplayIndex > currentColumn.DisplayIndex;

            while (column != null && column.DisplayIndex != destinationColumn.DisplayIndex)
            {
                column = GetNextVisibleColumn(gridView, column.DisplayIndex, forward);
                offset += forward ? 1 : -1;
            }

            if (column != null)
            {
                return offset;
            }

            return 0;
        }

        /// <summary>
        /// Count is re-read on each step, and a start outside the items yields nothing.
        /// </summary>
        public static IEnumerable<int> GetIndexEnumerable(this GridViewDataControl gridView, int startIndex, bool down)
        {
            var increment = down ? 1 : -1;

            while (startIndex >= 0 && startIndex < gridView.Items.Count)
            {
                yield return startIndex;
                startIndex += increment;
            }
        }

        /// <summary>
        /// The start column is yielded even if it is hidden; only the columns after it are visible
        /// ones.
        /// </summary>
        public static IEnumerable<GridViewColumn> GetVisibleColumnEnumerable(this GridViewDataControl gridView, GridViewColumn startColumn, bool right)
        {
            while (startColumn != null)
            {
                yield return startColumn;
                startColumn = GetNextVisibleColumn(gridView, startColumn.DisplayIndex, right);
            }
        }

        public static void ClearAllSelection(this GridViewDataControl gridView)
        {
            gridView.SelectedItem = null;
            gridView.CurrentItem = null;
            gridView.SelectedItems.Clear();
            gridView.SelectedCells.Clear();
        }

        /// <summary>
        /// The assert is checked only in debug builds, so release callers get no check on the cell.
        /// </summary>
        public static void SelectCellAndMakeCurrent(this GridViewDataControl gridView, GridViewCellInfo cell)
        {
            Debug.Assert(cell.IsValid(), "cell must be valid - have a non-null Item and Column");

            gridView.CurrentCellInfo = cell;
            if (gridView.CurrentCell != null)
            {
                gridView.CurrentCell.IsSelected = true;
            }

            // The check avoids a duplicate entry when the cell is already selected.
            if (!gridView.SelectedCells.Contains(cell))
            {
                gridView.SelectedCells.Add(cell);
            }
        }

        /// <summary>
        /// Returns the first row in items that has a selected visible cell, paired with its
        /// lowest-display-index selected cell and the row index, or null if there is none. Grouping
        /// once avoids re-filtering SelectedCells for every row.
        /// </summary>
        public static Tuple<GridViewCellInfo, int> GetTopLeftSelectedCellStartingFromTop(this GridViewDataControl gridView, IList items)
        {
           Debug.Assert(gridView.ItemsSource == items, "must enumerate the grid rows under an enumeration that handles insert/delete, this restricts the need to query the grid to find order");

            var selectedCellGroupsByRow = gridView.SelectedCells.Where(x => x.Column.IsVisible).GroupBy(x => x.Item, x => x).ToList();

           for(int rowIndex=0; rowIndex<items.Count; ++rowIndex)
            {
                var item = items[rowIndex];

                // only check for selection on the selected cell enumeration
                var selectedCells = selectedCellGroupsByRow.FirstOrDefault(x => x.Key == item);

                    if (selectedCells != null)
                    {
                        // we must find the closest displayed column, as it cannot be assumed to be zero, could be a virtualized grid
                        var cell = selectedCells.OrderBy(x => x.Column.DisplayIndex).First();

                        return Tuple.Create(cell, rowIndex);
                    }
            }

            return null;
        }

        /// <summary>
        /// Works only on a realized row container; otherwise nothing changes. Only the cell in the
        /// matching column is touched, and only when its state differs.
        /// </summary>
        public static void SetCellIsSelected(this GridViewDataControl gridView, GridViewCellInfo cellInfo, bool isSelected)
        {
            // only selected the cell we are looking for not the entire row, this would incorrectly set IsSelcted=False for the rest of the row
            var rowItem = gridView.ItemContainerGenerator.ContainerFromItem(cellInfo.Item);
            if (rowItem is GridViewRow row)
            {
                foreach (var cellItem in row.Cells)
                {
                    if (Equals(cellItem.Column, cellInfo.Column))
                    {
                        if (cellItem is GridViewCell gridCell)
                        {
                            if (gridCell.IsSelected != isSelected)
                            {
                                gridCell.IsSelected = isSelected;
                            }
                        }
                    }
                }
            }
        }
    }
}
