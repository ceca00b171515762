/*
 * Tracks a rectangular block of selected cells in a Telerik grid, anchored at the grid's current
 * cell, so the selection can be grown or shrunk one row or column at a time. TryBuild reads the
 * current cell, picks a vertical and a horizontal direction from which neighbouring cells are
 * selected, then walks outward from the anchor to collect the block. The block is stored as rows
 * ordered outward from the anchor, each row's cells also ordered outward, so the far edge is
 * always the last row and each row's last cell. The adjust methods add or remove at that far edge
 * and mirror every change into the grid's SelectedCells. Removing a block cell, reordering columns
 * or resetting the items collection discards the block, so TryBuild must run again before it is
 * usable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls;
using ThrowHelper = JaldeMex.Common.ThrowHelper;

namespace JaldeMex.ValraRio.Controls.View
{
    /// <summary>
    /// A class representing a selection block.
    /// </summary>
    internal class SelectedCellBlock : ISelectionBlock
    {
        #region Private Fields

        /// <summary>
        /// The gridView instance.
        /// </summary>
        private readonly GridViewDataControl gridView;

        /// <summary>
        /// The collection of displayed items.
        /// </summary>
        private IList? items;

        /// <summary>
        /// The selected block.
        /// </summary>
        private List<Tuple<int, List<GridViewCellInfo>>>? block;
        /// <summary>
        /// Direction the block grows from the anchor row: with Down, appended rows have rising item
        /// indexes, with Up falling ones.
        /// </summary>
        private VerticalDirection verticalDirection;
        /// <summary>
        /// Direction the block grows from the anchor column, measured in the grid's visible column
        /// order.
        /// </summary>
        private HorizontalDirection horizontalDirection;

        /// <summary>
        /// Throws if the grid is null, then subscribes to the grid events that can make a stored
        /// block stale.
        /// </summary>
        public SelectedCellBlock(GridViewDataControl gridView)
        {
            ThrowHelper.ThrowHelper.ThrowIfArgumentNull(gridView, nameof(gridView));

            this.gridView = gridView;

            this.gridView.SelectedCellsChanged += this.OnSelectedCellsChanged;
            this.gridView.ColumnDisplayIndexChanged += this.OnColumnChanged;
            this.gridView.ColumnReordered += this.OnColumnChanged;

            ((System.Collections.Specialized.INotifyCollectionChanged)this.gridView.Items).CollectionChanged += this.OnItemsCollectionChanged;
        }

        #endregion Private Fields
        #region Public Properties

        /// <inheritdoc/>
        public bool IsValid
        {
            get
            {
                return this.block != null && this.block.Count > 0;
            }

        }
        /// <inheritdoc/>
        public int RowOffset
        {
            get
            {
                // A missing or empty block reports an offset of 0.
                if (!this.IsValid)
                    return 0;

                // Any direction other than Down gives a negative count, e.g. three rows growing Up
                // yield -3.
                if (this.verticalDirection != VerticalDirection.Down)
                {
                    return -this.block!.Count;
                }

                return this.block!.Count;
            }
        }

        /// <inheritdoc/>
        public SelectionMode Mode
        {
            get
            {
                return SelectionMode.Cells;
            }
        }

        /// <inheritdoc/>
        public IEnumerable<Tuple<int, IEnumerable<GridViewCellInfo>>> BlockFromCurrentCell
        {
            // Rows come out in stored order, anchor row first, each row's cells starting at the
            // anchor column.
            get
            {
                if (!this.IsValid)
                {
                    yield break;
                }

                foreach (var tuple in this.block!)
                {
                    var selectedCells = tuple.Item2;

                    yield return Tuple.Create(tuple.Item1, selectedCells.AsEnumerable());
                }
            }
        }

        /// <inheritdoc/>
        public IEnumerable<Tuple<int, IEnumerable<GridViewCellInfo>>> BlockFromTopLeft
        {
            get
            {
                if (!this.IsValid)
                {
                    yield break;
                }

                // Reversing the outward order restores grid order: anchor row 5 growing Up is
                // stored as 5, 4, 3 and yielded as 3, 4, 5; columns growing Left are flipped the
                // same way.
                var verticalReverse = this.verticalDirection == VerticalDirection.Up;
                var horizontalReverse = this.horizontalDirection == HorizontalDirection.Left;

                var blockCopy = verticalReverse ? this.block!.ReverseList() : this.block!;
                foreach (var tuple in blockCopy)
                {
                    var cellCopy = horizontalReverse ? tuple.Item2.ReverseList() : tuple.Item2;

                    yield return Tuple.Create(tuple.Item1, cellCopy.AsEnumerable());
                }
            }
        }
        #endregion Public Properties

        #region Public Methods

        /// <inheritdoc/>
        public void Reset()
        {
            this.block = null;
        }

        /// <inheritdoc/>
        public bool TryBuild(IList items)
        {
            ThrowHelper.ThrowHelper.ThrowIfArgumentNull(items, nameof(items));

            // Clearing first means every early return leaves no block from an earlier build.
            this.Reset();

            this.items = items;

            var startingCell = this.gridView.CurrentCellInfo;
            // False is returned only when there is no valid current cell to anchor on.
            if (startingCell == null || !startingCell.IsValid())
            {
                return false;
            }

            var startingIndex = this.items.IndexOf(startingCell.Item);
            // A current item missing from items returns true but leaves the block null, so IsValid
            // stays false.
            if (startingIndex == -1)
            {
                return true;
            }

            // The direction must be known first, because GetBlock walks rows and columns in that
            // direction.
            this.GetDirection(startingCell, startingIndex);
            this.GetBlock(startingCell, startingIndex);

            return true;
        }

        /// <inheritdoc/>
        public bool AdjustVerticalSelection(int rowOffset)
        {
            if (!this.IsValid)
            {
                return false;
            }

            // Hitting the grid edge stops the loop early, yet the method still returns true; false
            // means only that there was no block.
            var shouldAbort = false;

            var direction = rowOffset < 0 ? VerticalDirection.Up : VerticalDirection.Down;
            var step = rowOffset < 0 ? -1 : 1;

            var currentOffset = 0;
            while (currentOffset != rowOffset && !shouldAbort)
            {
                // Moving toward the growth direction adds a row at the far edge; moving against it
                // removes one, e.g. rows 5, 6, 7 growing Down with offset -2 drop 7 and then 6.
                if (direction == this.verticalDirection)
                {
                    shouldAbort = !this.ExtendOneRow();
                }
                else
                {
                    // Handle the special case for the currently focused cell.
                    if (this.block!.Count == 1)
                    {
                        this.verticalDirection = direction;
                        shouldAbort = !this.ExtendOneRow();
                    }
                    else
                    {
                        this.ReduceOneRow();
                    }
                }

                currentOffset += step;
            }

            return true;
        }

        /// <inheritdoc/>
        public bool AdjustHorizontalSelection(int columnOffset)
        {
            if (!this.IsValid)
            {
                return false;
            }

            var shouldAbort = false;

            var direction = columnOffset < 0 ? HorizontalDirection.Left : HorizontalDirection.Right;
            var step = columnOffset < 0 ? -1 : 1;

            var currentOffset = 0;
            while (currentOffset != columnOffset && !shouldAbort)
            {
                if (direction == this.horizontalDirection)
                {
                    shouldAbort = !this.ExtendOneColumn();
                }
                else
                {
                    // Handle the special case for the currently focused cell.
                    if (this.block![0].Item2.Count == 1)
                    {
                        this.horizontalDirection = direction;
                        shouldAbort = !this.ExtendOneColumn();
                    }
                    else
                    {
                        this.ReduceOneColumn();
                    }
                }

                currentOffset += step;
            }

            return true;
        }

        /// <inheritdoc/>
        public void ScrollIntoView(bool vertically, bool horizontally)
        {
            if (!this.IsValid)
            {
                return;
            }

            if (vertically)
            {
                // Scrolls to the far-edge row, the last one added, so a growing selection stays in
                // view.
                this.gridView.ScrollIndexIntoView(this.GetLastItemIndex());
            }

            if (horizontally)
            {
                // The first row's last cell marks the far-edge column, which every row shares.
                this.gridView.ScrollIntoView(null, this.block![0].Item2.Last().Column);
            }
        }

        /// <inheritdoc/>
        public int GetLastItemIndex()
        {
            if (!this.IsValid)
            {
                // An invalid block yields 0, which cannot be told apart from a real item index of
                // 0.
                return 0;
            }

            return this.block!.Last().Item1;
        }

        /// <inheritdoc/>
        public GridViewColumn? GetLastItemColumn()
        {
            if (!this.IsValid)
            {
                return null;
            }

            return this.block!.Last().Item2.Last().Column;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Removes the last row from the block.
        /// </summary>
        private void ReduceOneRow()
        {
            // Callers only reduce while more than one row exists, so the anchor row stays.
            var removedRow = this.block!.Last();

            // The row leaves the block before its cells leave the grid selection, so if that
            // removal raises SelectedCellsChanged right away, the handler no longer finds them in
            // the block and does not reset it.
            this.block.RemoveAt(this.block.Count - 1);

            foreach (var cell in removedRow.Item2)
            {
                this.gridView.SelectedCells.Remove(cell);
            }
        }

        /// <summary>
        /// Removes the last column from the block.
        /// </summary>
        private void ReduceOneColumn()
        {
            // Each row drops its far cell, keeping all rows the same width; the block is updated
            // before the grid, as in ReduceOneRow.
            foreach (var tuple in this.block!)
            {
                var cellToRemove = tuple.Item2.Last();
                tuple.Item2.RemoveAt(tuple.Item2.Count - 1);

                this.gridView.SelectedCells.Remove(cellToRemove);
            }
        }

        /// <summary>
        /// Add an row to the block.
        /// </summary>
        /// <returns><see langword="true"/>, if last item of the block is not the first or the last item of the gridView, otherwise <see langword="false"/></returns>
        private bool ExtendOneRow()
        {
            // The new row sits one step past the far edge, e.g. last index 7 growing Down gives 8,
            // which fails when items holds 8 entries.
            var newRowIndex = this.GetLastItemIndex() + (this.verticalDirection == VerticalDirection.Down ? 1 : -1);
            if (newRowIndex < 0 || newRowIndex >= this.items!.Count)
            {
                return false;
            }

            var newItem = this.items[newRowIndex];

            var newCells = new List<GridViewCellInfo>();
            // Columns are copied from the first row so the new row lines up with the rest of the
            // rectangle.
            foreach (var column in this.block![0].Item2.Select(x => x.Column))
            {
                var newCell = new GridViewCellInfo(newItem!, column, this.gridView);
                newCells.Add(newCell);
                this.gridView.SelectedCells.Add(newCell);
            }

            this.block.Add(Tuple.Create(newRowIndex, newCells));

            return true;
        }

        /// <summary>
        /// Adds an column to the block.
        /// </summary>
        /// <returns><see langword="true"/>, if there exists a valid column, otherwise <see langword="false"/></returns>
        private bool ExtendOneColumn()
        {
            var lastCell = this.block![0].Item2.Last();
            // The next visible column is searched from the far column's display index in the
            // current growth direction; none there means the grid edge was reached.
            var newColumn = this.gridView.GetNextVisibleColumn(lastCell.Column.DisplayIndex, this.horizontalDirection == HorizontalDirection.Right);

            if (newColumn == null)
            {
                return false;
            }

            foreach (var rowTuple in this.block)
            {
                // Each row's new cell reuses the item of that row's first cell, so the cell lands
                // in the right row.
                var newCell = new GridViewCellInfo(rowTuple.Item2[0].Item, newColumn, this.gridView);
                rowTuple.Item2.Add(newCell);
                this.gridView.SelectedCells.Add(newCell);
            }

            return true;
        }

        /// <summary>
        /// Get the directions in which the block should stretch.
        /// </summary>
        /// <param name="startingCell">The starting block cell.</param>
        /// <param name="startingIndex">The starting data item index.</param>
        private void GetDirection(GridViewCellInfo startingCell, int startingIndex)
        {
            // The first item can only grow Down; the last item can only grow Up.
            if (startingIndex == 0)
            {
                this.verticalDirection = VerticalDirection.Down;
            }
            else
            {
                var nextIndexDown = startingIndex + 1;
                if (nextIndexDown >= this.items!.Count)
                {
                    this.verticalDirection = VerticalDirection.Up;
                }
                else
                {
                    // Otherwise Down is chosen when any selected cell sits on the next item, in
                    // any column, and Up when none does.
                    this.verticalDirection = this.gridView.SelectedCells.Any(x => x.Item == this.items[nextIndexDown]) ? VerticalDirection.Down : VerticalDirection.Up;
                }
            }

            // Display index 0 forces Right; a column with no next visible column forces Left.
            if (startingCell.Column.DisplayIndex == 0)
            {
                this.horizontalDirection = HorizontalDirection.Right;
            }
            else
            {
                var nextColumn = this.gridView.GetNextVisibleColumn(startingCell.Column.DisplayIndex);
                if (nextColumn == null)
                {
                    this.horizontalDirection = HorizontalDirection.Left;
                }
                else
                {
                    // Right is chosen only when the anchor row's cell in the next visible column
                    // is selected.
                    this.horizontalDirection = this.gridView.SelectedCells.Any(x => x.Item == this.items![startingIndex] && x.Column == nextColumn) ? HorizontalDirection.Right : HorizontalDirection.Left;
                }
            }
        }

        /// <summary>
        /// Gets the block from the gridView.
        /// </summary>
        /// <param name="startingCell">The starting block cell.</param>
        /// <param name="startingIndex">The starting data item index.</param>
        private void GetBlock(GridViewCellInfo startingCell, int startingIndex)
        {
            // Rows are collected from the anchor outward until a row has no selected cell or
            // leaves a gap.
            this.block = new List<Tuple<int, List<GridViewCellInfo>>>();

            // Set when the anchor row hits its first unselected column; later rows are then cut
            // off at that same column, so all rows share one width.
            GridViewColumn? abortColumn = null;

            // Group selected cells by item for lookup ("group" being used in a different sense than in filtering).
            var selectedCellsGroups = this.gridView.SelectedCells.GroupBy(x => x.Item, x => x).ToList();

            foreach (var index in this.gridView.GetIndexEnumerable(startingIndex, this.verticalDirection == VerticalDirection.Down))
            {
                var item = this.items![index];

                var group = selectedCellsGroups.FirstOrDefault(x => x.Key == item);
                // A row without any selected cell ends the block.
                if (group == null)
                {
                    break;
                }

                var tuple = Tuple.Create(index, new List<GridViewCellInfo>());
                // Example: anchor row selected in A, B, C but not D sets abortColumn to D; a next
                // row selected in A, B, C joins; a row selected in A and C lacks B, is dropped,
                // and ends the block.
                foreach (var column in this.gridView.GetVisibleColumnEnumerable(startingCell.Column, this.horizontalDirection == HorizontalDirection.Right))
                {
                    // Later rows stop here even if they have selected cells beyond it.
                    if (abortColumn != null && column == abortColumn)
                    {
                        break;
                    }

                    var rowCell = group.FirstOrDefault(x => x.Column == column);
                    if (rowCell == null)
                    {
                        if (index == startingIndex)
                        {
                            // Special case: found a gap in the row in which the focused cell resides,
                            // so the row ends here and the following rows stop at the same column.
                            abortColumn = column;
                            break;
                        }

                        // We have an empty cell in the block, it is not a valid block.
                        tuple = null;
                        break;
                    }

                    tuple!.Item2.Add(rowCell);
                }

                // A dropped row ends the walk, so every stored row is full width.
                if (tuple == null)
                {
                    break;
                }

                this.block.Add(tuple);
            }
        }

        /// <summary>
        /// Handles the <see cref="GridViewDataControl.SelectedCellsChanged"/> event. Reset selection.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The event args.</param>
        private void OnSelectedCellsChanged(object sender, GridViewSelectedCellsChangedEventArgs args)
        {
            if (!this.IsValid)
            {
                return;
            }

            // Only removals of cells that are in the block reset it; additions and removals
            // elsewhere keep it.
            var shouldReset = args.RemovedCells!.Any(removedCell => this.block!.SelectMany(x => x.Item2).Any(blockCell => blockCell.Equals(removedCell)));
            if (shouldReset)
            {
                this.Reset();
            }
        }

        /// <summary>
        /// Handles the <see cref="GridViewDataControl.ColumnReordered"/> and
        /// <see cref="GridViewDataControl.ColumnDisplayIndexChanged"/> events. Reset selection.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The event args.</param>
        private void OnColumnChanged(object sender, GridViewColumnEventArgs args)
        {
            // Stored cells are ordered by display position, so any column move makes the block's
            // order and edges stale.
            this.Reset();
        }

        /// <summary>
        /// Handles the CollectionChanged event of the grid's items. Reset selection when items are reset.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The event args.</param>
        private void OnItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Only a Reset action clears the block; other actions such as Add or Remove leave it
            // in place.
            if (args.Action == NotifyCollectionChangedAction.Reset)
            {
                this.Reset();
            }
        }

        #endregion Private Methods
    }
}
