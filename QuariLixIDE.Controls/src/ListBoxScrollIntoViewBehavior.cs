/*
 * Keeps a ListBox's selected item scrolled into view, both when the list loads and whenever its
 * selection changes. One handler serves both events, and detaching removes it from both.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace JaldeMex.ValraRio.Controls;

[ExcludeFromCodeCoverage]
internal sealed class ListBoxScrollIntoViewBehavior : Behavior<ListBox>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.SelectionChanged += ScrollSelectedItemIntoView;
        AssociatedObject.Loaded           += ScrollSelectedItemIntoView;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.Loaded -= ScrollSelectedItemIntoView;
        AssociatedObject.SelectionChanged -= ScrollSelectedItemIntoView;
        base.OnDetaching();
    }

    /// <summary>
    /// A single handler fits both events because SelectionChangedEventArgs derives from
    /// RoutedEventArgs; the event arguments are ignored and the current SelectedItem is read
    /// instead.
    /// </summary>
    private void ScrollSelectedItemIntoView(object sender, RoutedEventArgs e)
    {
        AssociatedObject.ScrollIntoView(AssociatedObject.SelectedItem);
    }
}
