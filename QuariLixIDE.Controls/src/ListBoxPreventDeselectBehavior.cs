using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace JaldeMex.ValraRio.Controls;

/// <summary>
/// An ListBox does not have a native way to prevent deselecting the selected item. Selected items is
/// one of the best mechanism to implement the 'radio button' concept of mutually exclusive choices.
///
/// We just have to set the SelectedItem back to the element being removed if it still exists in the ListBox items.
/// <br />
///
/// </summary>
[ExcludeFromCodeCoverage]
internal sealed class ListBoxPreventDeselectBehavior : Behavior<ListBox>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.SelectionChanged += OnSelectionChanged;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.SelectionChanged -= OnSelectionChanged;
        base.OnDetaching();
    }

    private static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var listbox = (ListBox)sender;

        // Acts only when the change left nothing selected. The first removed item is restored only
        // if it is still in Items, so removing the selected item from the collection still clears
        // the selection. Setting SelectedItem raises SelectionChanged again, and that second call
        // stops because SelectedItem is now non-null.
        if (listbox.SelectedItem == null && e.RemovedItems.Count > 0)
        {
            var removedItem = e.RemovedItems[0];
            if (listbox.Items.Contains(removedItem))
            {
                listbox.SelectedItem = removedItem;
            }
        }
    }
}
