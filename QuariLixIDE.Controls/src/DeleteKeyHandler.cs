/*
 * Clears cell values in the grid when plain Delete is pressed, for the cells of the current
 * selection block in cell mode. The boolean result tells the caller whether the key was consumed:
 * false for other keys and for row-mode selections, true otherwise, even when nothing could be
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using ArchestrA.Visualization.Client.Common;
using JaldeMex.ValraRio.Controls.View;
using JaldeMex.ValraRio.Services;

namespace JaldeMex.ValraRio.Controls
{
    public class DeleteKeyHandler
    {
        private readonly CiGridView gridView;
        
        public DeleteKeyHandler(CiGridView gridView)
        {
            ThrowHelper.ThrowIfArgumentNull(gridView, nameof(gridView));
            this.gridView = gridView;
        }

        public bool TryHandleKeyDown(ModifierKeys modifierKeys, Key key)
        {
            if (!IsKeySupported(modifierKeys, key)) return false;

            ISelectionBlock currentSelectionBlock;
            // A missing or invalid block still returns true, so the Delete key is swallowed with
            // no effect.
            if (!gridView.TryGetCurrentSelectionBlock(out currentSelectionBlock) || !currentSelectionBlock.IsValid) return true;
            
            if(currentSelectionBlock.Mode == SelectionMode.Rows) return false;

            foreach (Tuple<int, IEnumerable<Telerik.Windows.Controls.GridViewCellInfo>> row in currentSelectionBlock.BlockFromCurrentCell)
            {
                foreach (var cell in row.Item2)
                {
                    var entity = cell.Item as IClientEntity;
                    var entityFieldColumn = cell.Column as EntityFieldColumn;
                    // Only cells that are valid, hold an IClientEntity and sit in an
                    // EntityFieldColumn are cleared; other cells in the block are left unchanged.
                    if (cell.IsValid() && entity != null && entityFieldColumn != null)
                    {
                        entityFieldColumn.DeleteValueForItem(entity);
                    }
                }
            }
            return true;
        }

        private static bool IsKeySupported(ModifierKeys modifierKeys, Key key)
        {
            // Any modifier, such as Shift+Delete, makes the key unsupported.
            return modifierKeys == ModifierKeys.None && key == Key.Delete;
        }
    }
}
