/*
 * A card button in a CardGridView that stands for one group. It registers itself in the grid's
 * CardControls and comes up checked when its group key equals the grid's SelectedCard. Once
 * checked, it makes itself the grid's SelectedCardControl.
 */
using System.Windows.Input;
using JaldeMex.ValraRio.Controls.View;
using Telerik.Windows.Data;

namespace JaldeMex.ValraRio.Controls.GridControls
{
    public class CardControl : CardGridSelection
    {
        public IGroup GroupDataContext => DataContext as IGroup;

        protected override void OnUpdateParentSelection()
        {
            OwningCardGridView.SelectedCardControl = this;
        }

        protected override void OnAddingToParent(CardGridView cardGridView)
        {
            if (!OwningCardGridView.CardControls.Contains(this))
            {
                OwningCardGridView.CardControls.Add(this);
            }

            // Setting IsChecked here fires the base change callback while the owner is already
            // set, so SelectedCardControl points at this card again.
            if (Equals(OwningCardGridView.SelectedCard, GroupDataContext.Key))
            {
                IsChecked = true;
            }
        }

        protected override void OnRemovingFromParent(CardGridView cardGridView)
        {
            OwningCardGridView.CardControls.Remove(this);
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);

            // An already checked card does not capture; otherwise the capture lets the release be
            // seen even if the pointer leaves the card.
            if (IsChecked != null && IsChecked.Value)
            {
                return;
            }

            CaptureMouse();
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);

            if (IsChecked == null || !IsChecked.Value)
            {
                ReleaseMouseCapture();
            }

            // Releasing outside the card cancels the click and leaves it unchecked.
            if (!IsMouseOver)
            {
                return;
            }

            // SetCurrentValue checks the card without replacing a binding on IsChecked, and the
            // change callback then updates SelectedCardControl.
            SetCurrentValue(IsCheckedProperty, true);
        }
    }
}
