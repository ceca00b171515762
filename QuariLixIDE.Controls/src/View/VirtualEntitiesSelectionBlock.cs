namespace JaldeMex.ValraRio.Controls.View
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using JaldeMex.Common.Util;
    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.ValraRio.Services;
    using Telerik.Windows.Controls;
    using Telerik.Windows.Controls.GridView;

    /// <summary>
    /// Virtualization-friendly implementation of a grid view selection block.
    /// </summary>
    internal class VirtualEntitiesSelectionBlock : ISelectionBlock
    {
        /// <summary>
        /// The wrapped selection block.
        /// </summary>
        private readonly ISelectionBlock selectionBlock;

        /// <summary>
        /// The view to be used.
        /// </summary>
        private readonly CiGridView gridView;

        /// <summary>
        /// A task to load additional rows.
        /// </summary>
        private Task<bool> loadTask;

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualEntitiesSelectionBlock"/> class.
        /// </summary>
        /// <param name="selectionBlock">The wrapped selection block.</param>
        /// <param name="gridView">The view to be used.</param>
        public VirtualEntitiesSelectionBlock(ISelectionBlock selectionBlock, CiGridView gridView)
        {
            ThrowHelper.ThrowIfArgumentNull(selectionBlock, nameof(selectionBlock));
            ThrowHelper.ThrowIfArgumentNull(gridView, nameof(gridView));

            this.selectionBlock = selectionBlock;
            this.gridView = gridView;
        }

        /// <inheritdoc />
        public bool IsValid => this.selectionBlock.IsValid;

        /// <inheritdoc />
        public int RowOffset => this.selectionBlock.RowOffset;

        /// <inheritdoc />
        public SelectionMode Mode => this.selectionBlock.Mode;

        /// <inheritdoc />
        public IEnumerable<Tuple<int, IEnumerable<GridViewCellInfo>>> BlockFromCurrentCell => this.selectionBlock.BlockFromCurrentCell;

        /// <inheritdoc />
        public IEnumerable<Tuple<int, IEnumerable<GridViewCellInfo>>> BlockFromTopLeft => this.selectionBlock.BlockFromTopLeft;

        /// <inheritdoc />
        public void Reset()
        {
            this.selectionBlock.Reset();
        }

        /// <inheritdoc />
        public bool TryBuild(IList items)
        {
            return this.selectionBlock.TryBuild(items);
        }

        /// <inheritdoc />
        public bool AdjustVerticalSelection(int rowOffset)
        {
            // Only one load can run at a time, and further moves made during a load are refused.
            if (!this.IsValid || this.loadTask != null)
            {
                return false;
            }

            if (!(this.gridView.ItemsSource is VirtualQueryableEntities items))
            {
                return this.selectionBlock.AdjustVerticalSelection(rowOffset);
            }

            // True is returned at once even though the move happens later, after the load, or not
            // at all.
            this.LoadRowsAndAdjustVerticalSelection(items, rowOffset).Ignore();
            return true;
        }

        /// <inheritdoc />
        public bool AdjustHorizontalSelection(int columnOffset)
        {
            return this.selectionBlock.AdjustHorizontalSelection(columnOffset);
        }

        /// <inheritdoc />
        public void ScrollIntoView(bool vertically, bool horizontally)
        {
            this.selectionBlock.ScrollIntoView(vertically, horizontally);
        }

        /// <inheritdoc />
        public int GetLastItemIndex()
        {
            return this.selectionBlock.GetLastItemIndex();
        }

        /// <inheritdoc />
        public GridViewColumn GetLastItemColumn()
        {
            return this.selectionBlock.GetLastItemColumn();
        }

        /// <summary>
        /// Loads additional rows and executes the row adjustment once they've been loaded.
        /// </summary>
        /// <param name="virtualQueryableEntities">The virtual query to load rows for.</param>
        /// <param name="rowOffset">The desired vertical shift, in rows.</param>
        /// <returns>An awaitable task object.</returns>
        private async Task LoadRowsAndAdjustVerticalSelection(VirtualQueryableEntities virtualQueryableEntities, int rowOffset)
        {
            // Prepare an augmented version of the row offset, which will anticipate the incoming updates to the selection block.
            var augmentedRowOffset = rowOffset;
            // The load asks for one extra row in the direction of movement, so an offset of 3
            // loads 4 rows. Extreme values are left as they are so they do not overflow.
            if (augmentedRowOffset > 0 && augmentedRowOffset < int.MaxValue)
            {
                augmentedRowOffset++;
            }
            else if (augmentedRowOffset < 0 && augmentedRowOffset > int.MinValue)
            {
                augmentedRowOffset--;
            }

            var itemIndex = this.GetLastItemIndex();
            this.loadTask = virtualQueryableEntities.LoadItemsAsync(itemIndex, augmentedRowOffset, false);
            bool result;
            try
            {
                result = await this.loadTask;
            }
            finally
            {
                this.loadTask = null;
            }

            // The move is dropped when the load fails, when the block became invalid, or when the
            // selection end changed while it was loading.
            if (!result || !this.IsValid || itemIndex != this.GetLastItemIndex())
            {
                return;
            }

            this.selectionBlock.AdjustVerticalSelection(rowOffset);
        }
    }
}
