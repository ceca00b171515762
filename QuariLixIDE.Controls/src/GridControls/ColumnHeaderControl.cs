/*
 * Column-header counterpart of CardControl: it registers in the grid's ColumnHeaderControls and
 * comes up checked when its DisplayName equals SelectedHeader. Once checked, it becomes the grid's
 * SelectedColumnHeaderControl. It adds no mouse handling of its own.
 */
using JaldeMex.ValraRio.Controls.View;

namespace JaldeMex.ValraRio.Controls.GridControls
{
    public class ColumnHeaderControl : CardGridSelection
    {
        public CardGridView.HeaderContent HeaderContent => DataContext as CardGridView.HeaderContent;

        protected override void OnUpdateParentSelection()
        {
            OwningCardGridView.SelectedColumnHeaderControl = this;
        }

        protected override void OnAddingToParent(CardGridView cardGridView)
        {
            if (!OwningCardGridView.ColumnHeaderControls.Contains(this))
            {
                OwningCardGridView.ColumnHeaderControls.Add(this);
            }

            // The selection is matched by DisplayName text, not by the header object.
            if (Equals(OwningCardGridView.SelectedHeader, HeaderContent.DisplayName))
            {
                IsChecked = true;
            }
        }

        protected override void OnRemovingFromParent(CardGridView cardGridView)
        {
            OwningCardGridView.ColumnHeaderControls.Remove(this);
        }
    }
}
