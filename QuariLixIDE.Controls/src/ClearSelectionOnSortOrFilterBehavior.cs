/*
 * Clears the attached grid's selection whenever it starts filtering or sorting, so no selection is
 * left over after the rows are reordered or filtered. Both handlers are attached when the behavior
 * is attached, and they are removed in reverse order before the base detaching runs.
 */
using System.Windows.Interactivity;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace JaldeMex.ValraRio.Controls
{
    public class ClearSelectionOnSortOrFilterBehavior : Behavior<RadGridView>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Filtering += OnFiltering;
            AssociatedObject.Sorting += OnSorting;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.Sorting -= OnSorting;
            AssociatedObject.Filtering -= OnFiltering;
            base.OnDetaching();
        }

        private void OnFiltering(object sender, GridViewFilteringEventArgs args)
        {
            AssociatedObject.ClearAllSelection();
        }

        private void OnSorting(object sender, GridViewSortingEventArgs args)
        {
            AssociatedObject.ClearAllSelection();
        }
    }
}
