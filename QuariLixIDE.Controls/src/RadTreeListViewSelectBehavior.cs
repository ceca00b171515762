/*
 * Keeps the tree list view from losing its selection and brings the newly selected row into view
 * once its row exists. On each selection change the item is first scrolled into view. If its row
 * is not generated yet, a RowLoaded handler waits for the selected item's row. A row that is not
 * yet loaded waits for its Loaded event. Each of these handlers removes itself after use.
 */
using System.Windows;
using System.Windows.Interactivity;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls.TreeListView;

namespace JaldeMex.ValraRio.Controls
{
    public class RadTreeListViewSelectBehavior : Behavior<RadTreeListView>
    {
        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.SelectionChanging += OnSelectionChanging;
            AssociatedObject.SelectionChanged += OnSelectionChanged;
        }

        /// <summary>
        /// Cancels any change that only removes one item, for example deselecting the single
        /// selected row, or ctrl-clicking one row out of several selected.
        /// </summary>
        private static void OnSelectionChanging(object sender, SelectionChangingEventArgs e)
        {
            if (e.RemovedItems.Count == 1 && e.AddedItems.Count == 0)
            {
                e.Cancel = true;
            }
        }

        private void OnSelectionChanged(object sender, SelectionChangeEventArgs selectionChangeEventArgs)
        {
            AssociatedObject.ScrollIntoView(AssociatedObject.SelectedItem);
            var row = AssociatedObject.GetRowForItem(AssociatedObject.SelectedItem);
            if (row != null)
            {
                if (!row.IsLoaded)
                {
                    row.Loaded += OnRowFrameworkElementLoaded;
                }
            }
            else
            {
                AssociatedObject.RowLoaded += OnRowLoaded;
            }
        }

        private void OnRowLoaded(object sender, RowLoadedEventArgs rowLoadedEventArgs)
        {
            // Rows that load in the meantime are ignored; the handler stays subscribed until the
            // selected item's row appears.
            if (rowLoadedEventArgs.DataElement == AssociatedObject.SelectedItem)
            {
                AssociatedObject.RowLoaded -= OnRowLoaded;
                if (!rowLoadedEventArgs.Row.IsLoaded)
                {
                    rowLoadedEventArgs.Row.Loaded += OnRowFrameworkElementLoaded;
                }
                else
                {
                    rowLoadedEventArgs.Row.BringIntoView();
                }
            }
        }

        private void OnRowFrameworkElementLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var frameworkElement = sender as FrameworkElement;
            if (frameworkElement == null)
            {
                return;
            }
            frameworkElement.Loaded -= OnRowFrameworkElementLoaded;
            frameworkElement.BringIntoView();
        }
    }
}
