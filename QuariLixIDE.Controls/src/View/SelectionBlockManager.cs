/*
 * Chooses which selection block, rows or cells, describes the grid's current selection. Both
 * blocks are created once, each wrapped in VirtualEntitiesSelectionBlock and
 * LimitedSelectionBlock. TryGetCurrentSelectionBlock first reuses a block that is still valid, and
 * otherwise tries to build each one in turn against the grid's item list.
 */
namespace JaldeMex.ValraRio.Controls.View
{
    using System;
    using System.Linq;
    using Properties;
    using JaldeMex.Common.ThrowHelper;
    using Telerik.Windows.Controls;
    using Telerik.Windows.Controls.GridView;

    internal class SelectionBlockManager
    {
        private readonly GridViewDataControl gridView;
        private readonly ISelectionBlock[] selectionBlocks;

        public SelectionBlockManager(CiGridView gridView, EventHandler<RowSelectionChangingEventArgs> raiseRowSelectionChanging)
        {
            ThrowHelper.ThrowIfArgumentNull(gridView, nameof(gridView));
            ThrowHelper.ThrowIfArgumentNull(raiseRowSelectionChanging, nameof(raiseRowSelectionChanging));

            this.gridView = gridView;

            // The array order sets priority, so the row block is checked and built before the cell
            // block.
            this.selectionBlocks = new ISelectionBlock[]
            {
                new LimitedSelectionBlock(new VirtualEntitiesSelectionBlock(new SelectedRowBlock(gridView), gridView), gridView, raiseRowSelectionChanging),
                new LimitedSelectionBlock(new VirtualEntitiesSelectionBlock(new SelectedCellBlock(gridView), gridView), gridView, raiseRowSelectionChanging),
            };
        }

        public bool TryGetCurrentSelectionBlock(out ISelectionBlock currentSelectionBlock)
        {
            var virtualEntities = this.gridView.ItemsSource as VirtualQueryableEntities;
            // With a VirtualQueryableEntities source, only the loaded items are passed to
            // TryBuild, so any indices a block keeps refer to that list rather than to
            // gridView.Items.
            var items = virtualEntities != null ? virtualEntities.LoadedItems : this.gridView.Items;

            // this basically caches the existing selection block
            // if Rows or Cells is selected we do not want to lose the block
            // between events
            var currentBlock = this.selectionBlocks.FirstOrDefault(x => x.IsValid);

            if (currentBlock != null)
            {
                currentSelectionBlock = currentBlock;
                return true;
            }

            // The first block whose TryBuild succeeds is returned, and later blocks are not tried.
            foreach (var block in this.selectionBlocks)
            {
                if (block.TryBuild(items))
                {
                    currentSelectionBlock = block;
                    return true;
                }
            }

            currentSelectionBlock = null;
            return false;
        }
    }
}
