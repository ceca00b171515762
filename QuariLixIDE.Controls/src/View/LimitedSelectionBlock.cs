namespace JaldeMex.ValraRio.Controls.View
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    using JaldeMex.Common.ThrowHelper;
    using Telerik.Windows.Controls;
    using Telerik.Windows.Controls.GridView;

    /// <summary>
    /// Implementation of a grid view selection block which respects limits when selecting items.
    /// </summary>
    internal class LimitedSelectionBlock : ISelectionBlock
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
        /// A call to raise row selection changing events.
        /// </summary>
        private readonly EventHandler<RowSelectionChangingEventArgs> raiseRowSelectionChanging;

        /// <summary>
        /// Initializes a new instance of the <see cref="LimitedSelectionBlock"/> class.
        /// </summary>
        /// <param name="selectionBlock">The wrapped selection block.</param>
        /// <param name="gridView">The view to be used.</param>
        /// <param name="raiseRowSelectionChanging">A call to raise row selection changing events.</param>
        public LimitedSelectionBlock(ISelectionBlock selectionBlock, CiGridView gridView, EventHandler<RowSelectionChangingEventArgs> raiseRowSelectionChanging)
        {
            ThrowHelper.ThrowIfArgumentNull(selectionBlock, nameof(selectionBlock));
            ThrowHelper.ThrowIfArgumentNull(gridView, nameof(gridView));
            ThrowHelper.ThrowIfArgumentNull(raiseRowSelectionChanging, nameof(raiseRowSelectionChanging));

            this.selectionBlock = selectionBlock;
            this.gridView = gridView;
            this.raiseRowSelectionChanging = raiseRowSelectionChanging;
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
            // Refuses the move when the block is invalid or the grid has no rows.
            if (!this.IsValid || this.gridView.Items.Count == 0)
            {
                return false;
            }

            var itemIndex = this.GetLastItemIndex();
            if (rowOffset > 0)
            {
                var maximumForward = this.gridView.Items.Count - 1;
                // Clamps the move to the grid. With 10 items, the last item at index 7 and an
                // offset of +5, the move becomes +2.
                rowOffset = Math.Min(rowOffset, maximumForward - itemIndex);
            }
            else
            {
                rowOffset = Math.Max(rowOffset, -itemIndex);
            }

            // Predicts the selected row count after the move. When the move crosses back past the
            // anchor, 2 is added; for example, a RowOffset of 2 and a move of -5 give |−3| + 2 =
            // 5.
            var newRowCount = (SameSign(this.RowOffset, rowOffset) || Math.Abs(rowOffset) < Math.Abs(this.RowOffset))
                                  ? Math.Abs(this.RowOffset + rowOffset)
                                  : Math.Abs(this.RowOffset + rowOffset) + 2;

            var args = new RowSelectionChangingEventArgs(this.Mode, Math.Abs(this.RowOffset), newRowCount);
            // Handlers can cancel the move, which is how the selection size is capped.
            this.raiseRowSelectionChanging(this, args);

            if (args.Cancel)
            {
                return false;
            }

            return this.selectionBlock.AdjustVerticalSelection(rowOffset);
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
        /// Checks if two numbers are the same sign.
        /// </summary>
        /// <param name="num1">Number to compare.</param>
        /// <param name="num2">Number to compare against.</param>
        /// <returns>true if the numbers are the same sign; false otherwise.</returns>
        private static bool SameSign(int num1, int num2)
        {
            // Zero counts as positive.
            return (num1 >= 0 && num2 >= 0) || (num1 < 0 && num2 < 0);
        }
    }
}
