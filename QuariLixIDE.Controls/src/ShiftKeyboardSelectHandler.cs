using JaldeMex.ValraRio.Controls.View;
using System.Windows.Input;
using ArchestrA.Visualization.Client.Common;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// This classs implements keyboard selection adjustment using SHIFT and Arrow buttons around the current item.
    /// unfortunately, many of these simple operations are hidden in internal or private methods in GridView adapter
    /// so we have to write something that uses only public calls.  We also must handle scrolling virtual entities.
    /// </summary>
    public class ShiftKeyboardSelectHandler
    {
        private readonly CiGridView gridView;
        private readonly GridKeyboardShortcutHelper gridKeyboardShortcutHelper;

        public ShiftKeyboardSelectHandler(CiGridView gridView)
        {
            ThrowHelper.ThrowIfArgumentNull(gridView, nameof(gridView));
            this.gridView = gridView;
            gridKeyboardShortcutHelper = new GridKeyboardShortcutHelper(gridView);
        }

        public bool TryHandleKeyDown(ModifierKeys modifierKeys, Key key)
        {
            if (!gridKeyboardShortcutHelper.TryGetSelectionAdjustParameters(modifierKeys, key, out var rowOffset, out var columnOffset))
            {
                return false;
            }

            // With no valid selection block the key is still consumed so the grid does not apply
            // its own Shift handling.
            if (!this.gridView.TryGetCurrentSelectionBlock(out var selectionMorph) || !selectionMorph.IsValid)
            {
                return true;
            }
            // If the rows cannot be extended, the column change and scrolling are skipped too.
            if (rowOffset != 0 && !selectionMorph.AdjustVerticalSelection(rowOffset))
            {
                return true;
            }
            if (columnOffset != 0)
            {
                selectionMorph.AdjustHorizontalSelection(columnOffset);
            }
            // Scrolls only along the axes that changed.
            selectionMorph.ScrollIntoView(rowOffset != 0, columnOffset != 0);
            return true;
        }
    }
}
