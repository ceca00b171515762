/*
 * Tracks a contiguous run of selected grid rows that starts at the grid's current item and grows
 * either up or down. TryBuild records the item list, picks a direction from the neighbouring row,
 * and collects selected rows until it reaches the first unselected one. AdjustVerticalSelection
 * then adds or removes rows at the far end of the run and mirrors those changes into the grid's
 * selection. The block is cached between calls. It is dropped when the grid deselects one of its
 * rows or the item collection is reset, and TryBuild must run again after that.
 */
namespace JaldeMex.ValraRio.Controls.View
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using Properties;
    using JaldeMex.Common.ThrowHelper;
    using Telerik.Windows.Controls;
    using Telerik.Windows.Controls.GridView;

    internal class SelectedRowBlock : ISelectionBlock
    {
        private readonly GridViewDataControl gridView;
        /// <summary>
        /// This is the list that stored indices point into; TryBuild sets it, and AddRowToBlock
        /// uses it for bounds checks and item lookup.
        /// </summary>
        private IList items;
        /// <summary>
        /// Each entry pairs an item with its index in items. The first entry is the current row,
        /// and the last is the far end, where rows are added and removed.
        /// </summary>
        private IList<Tuple<object, int>> block;
        /// <summary>
        /// This is the side of the current row that the block extends to; Down means the far end
        /// has the largest index.
        /// </summary>
        private VerticalDirection verticalDirection;

        public SelectedRowBlock(GridViewDataControl gridView)
        {
            ThrowHelper.ThrowIfArgumentNull(gridView, nameof(gridView));

            this.gridView = gridView;
            this.gridView.SelectionChanged += this.OnSelectionChanged;
            ((System.Collections.Specialized.INotifyCollectionChanged)this.gridView.Items).CollectionChanged += this.OnItemsCollectionChanged;
        }

        public bool IsValid => this.block != null && this.block.Count > 0;
        /// <summary>
        /// This is the row count with a sign for direction, so three rows built upward give -3.
        /// </summary>
        public int RowOffset => !this.IsValid ? 0 : (this.verticalDirection == VerticalDirection.Down ? this.block.Count : -this.block.Count);
        public SelectionMode Mode => SelectionMode.Rows;

        public IEnumerable<Tuple<int, IEnumerable<GridViewCellInfo>>> BlockFromCurrentCell
        {
            get
            {
                if (!IsValid)
                    yield break;

                foreach (var row in this.block)
                {
                    // Cells are built lazily, so visible columns and their display order are read
                    // when the caller enumerates them, not when the row is yielded.
                    var cells = this.gridView.Columns.OfType<GridViewColumn>().Where(x => x.IsVisible).OrderBy(x => x.DisplayIndex)
                        .Select(x => new GridViewCellInfo(row.Item1, x, this.gridView));

                    yield return Tuple.Create(row.Item2, cells);
                }
            }
        }

        public IEnumerable<Tuple<int, IEnumerable<GridViewCellInfo>>> BlockFromTopLeft
        {
            get
            {
                if (!IsValid)
                    yield break;

                // An upward block is stored from the current row toward smaller indices, so it is
                // reversed here to yield rows from top to bottom.
                var blockCopy = this.verticalDirection == VerticalDirection.Up ? this.block.ReverseList() : this.block;

                foreach (var row in blockCopy)
                {
                    var cells = this.gridView.Columns.OfType<GridViewColumn>().Where(x => x.IsVisible).OrderBy(x => x.DisplayIndex)
                        .Select(x => new GridViewCellInfo(row.Item1, x, this.gridView));

                    yield return Tuple.Create(row.Item2, cells);
                }
            }
        }

        public void Reset()
        {
            this.block = null;
        }

        public bool TryBuild(IList items)
        {
            ThrowHelper.ThrowIfArgumentNull(items, nameof(items));

            // Any earlier block is dropped first, so TryBuild never leaves a stale block behind.
            this.Reset();
            this.items = items;

            if (this.gridView.CurrentItem == null)
            {
                return false;
            }

            int startingIndex = items.IndexOf(this.gridView.CurrentItem);

            if (startingIndex == -1)
            {
                return true;
            }

            // The direction must be set before GetBlock runs, because GetBlock walks from the
            // current row in that direction.
            this.GetDirection(startingIndex);
            this.GetBlock(startingIndex);

            // This returns false when the current item itself is not selected, because GetBlock
            // then stops before adding anything.
            return this.IsValid;
        }

        public bool AdjustVerticalSelection(int rowOffset)
        {
            if (!this.IsValid)
                return false;

            bool isHittingBoundary = false;
            var newDirection = rowOffset < 0 ? VerticalDirection.Up : VerticalDirection.Down;
            var loopDirection = rowOffset < 0 ? -1 : 1;

            var addedItems = new List<object>();
            var removedItems = new List<object>();

            // Each pass moves the far end one row toward rowOffset, and the loop stops early when
            // no row exists past the first or last item. For example, a downward block of rows 5,
            // 6, 7 with rowOffset -3 removes 7, then removes 6, then with one row left turns Up
            // and adds 4, leaving rows 5 and 4.
            for (int i = 0; i != rowOffset && !isHittingBoundary; i += loopDirection)
            {
                object item = null;

                if (newDirection == this.verticalDirection)
                {
                    if (!this.AddRowToBlock(out item))
                    {
                        isHittingBoundary = true;
                    }
                }
                else
                {
                    // The current row is never removed; a block of one row reverses instead and
                    // grows the other way.
                    if (this.block.Count == 1)
                    {
                        this.verticalDirection = newDirection;

                        if (!this.AddRowToBlock(out item))
                        {
                            isHittingBoundary = true;
                        }
                    }
                    else
                    {
                        // The row leaves the block before Unselect runs, so if the grid reports it
                        // as removed, OnSelectionChanged finds no match and keeps the block.
                        this.RemoveRowFromBlock(out object removedItem);
                        removedItems.Add(removedItem); // need the item itself.
                    }
                }

                if (item != null)
                {
                    addedItems.Add(item);
                }
            }

            // Unselect and Select gridview rows
            // select should never be called if no items were added as it can trigger bugs with the gridview
            if (removedItems.Count > 0)
            {
                this.gridView.Unselect(removedItems);
            }

            if (addedItems.Count > 0)
            {
                this.gridView.Select(addedItems);
            }

            // This returns true even when a boundary cut the movement short or rowOffset was zero.
            return true;
        }

        public bool AdjustHorizontalSelection(int columnOffset)
        {
            // should never be used for row based selection
            return false;
        }

        public void ScrollIntoView(bool vertically, bool horizontally)
        {
            if (!this.IsValid)
            {
                return;
            }

            if (vertically)
            {
                // Only the far end is scrolled into view, and the horizontal flag is ignored.
                this.gridView.ScrollIndexIntoView(this.GetLastItemIndex());
            }
        }

        public int GetLastItemIndex()
        {
            if (!this.IsValid)
            {
                return 0;
            }

            // This is the far end's index, and 0 is returned when there is no block.
            return this.block.Last().Item2;
        }

        public GridViewColumn GetLastItemColumn()
        {
            // not supported in row based selection
            return null;
        }

        private void RemoveRowFromBlock(out object item)
        {
            item = this.block.Last().Item1;
            this.block.RemoveAt(this.block.Count - 1);
        }

        private bool AddRowToBlock(out object item)
        {
            // This is the next index past the far end; for example, a far end of 7 going Up gives
            // 6. The index is rejected when it falls outside 0 to items.Count - 1.
            var index = this.GetLastItemIndex() + (this.verticalDirection == VerticalDirection.Down ? 1 : -1);

            if (index < 0 || index >= this.items.Count)
            {
                item = null;
                return false;
            }

            this.block.Add(Tuple.Create(this.items[index], index));
            item = this.block.Last().Item1;

            return true;
        }

        private void GetDirection(int startingIndex)
        {
            // The first row can only grow downward, and the last row only upward.
            if (startingIndex == 0)
            {
                this.verticalDirection = VerticalDirection.Down;
                return;
            }

            int nextIndexDown = startingIndex + 1;

            // being up is the default
            if (nextIndexDown >= this.items.Count)
            {
                this.verticalDirection = VerticalDirection.Up;
                return;
            }

            // In other cases the block continues downward only if the row just below is already
            // selected. Because the operands are object, == compares references.
            this.verticalDirection =
                this.gridView.SelectedItems.Any(x => x == this.items[nextIndexDown])
                    ? VerticalDirection.Down
                    : VerticalDirection.Up;
        }

        private void GetBlock(int startingIndex)
        {
            this.block = new List<Tuple<object, int>>();

            foreach (var index in this.gridView.GetIndexEnumerable(startingIndex, this.verticalDirection == VerticalDirection.Down))
            {
                var item = this.items[index];

                // Collection stops at the first unselected row, so the block holds only the
                // contiguous selected run.
                if (!this.gridView.SelectedItems.Any(x => x == item))
                {
                    return;
                }

                this.block.Add(Tuple.Create(item, index));
            }
        }

        private void OnSelectionChanged(object sender, SelectionChangeEventArgs args)
        {
            if (!this.IsValid)
            {
                return;
            }

            // If any block row is deselected from outside, the cached block is discarded, so the
            // next lookup rebuilds it.
            var isRemoved = args.RemovedItems.Any(removedItem => this.block.Any(blockItem => blockItem.Item1 == removedItem));

            if (isRemoved)
            {
                this.Reset();
            }
        }

        private void OnItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (args.Action == NotifyCollectionChangedAction.Reset)
            {
                // A reset can reorder or replace items, which would leave the stored indices
                // meaningless.
                this.Reset();
            }
        }
    }
}
