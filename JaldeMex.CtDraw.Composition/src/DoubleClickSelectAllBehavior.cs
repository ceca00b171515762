/*
 * Makes a double-click on the attached TextBox select all of its text. The handler is hooked on
 * attach and unhooked on detach.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace JaldeMex.CtDraw.Composition
{
    internal class DoubleClickSelectAllBehavior : Behavior<TextBox>
    {
        /// <summary>
        /// On Attached
        /// </summary>
        protected override void OnAttached()
        {
            AssociatedObject.PreviewMouseDoubleClick += AssociatedObjectMouseDoubleClick;
            base.OnAttached();
        }

        /// <summary>
        /// On Detaching
        /// </summary>
        protected override void OnDetaching()
        {
            AssociatedObject.PreviewMouseDoubleClick -= AssociatedObjectMouseDoubleClick;
            base.OnDetaching();
        }

        /// <summary>
        /// Associated Object Mouse Double Click
        /// </summary>
        private void AssociatedObjectMouseDoubleClick(object sender, RoutedEventArgs routedEventArgs)
        {
            // Marking the preview event handled keeps the bubbling MouseDoubleClick from reaching
            // handlers that do not ask for handled events.
            routedEventArgs.Handled = true;
            AssociatedObject.SelectAll();
        }
    }
}
