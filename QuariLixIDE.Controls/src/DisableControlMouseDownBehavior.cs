using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Adding this behavior to a control which is contained in a RadGridView will prevent
    /// the control from reacting to the control-modifier key during a mouse left-down event,
    /// causing the RadGridView to not detect multi-row selection via control modifier key.
    /// </summary>
    public class DisableControlMouseDownBehavior : Behavior<UIElement>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            this.AssociatedObject.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        }
        
        protected override void OnDetaching()
        {
            // Unsubscribed before base detaching so AssociatedObject is still set.
            this.AssociatedObject.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
            base.OnDetaching();
        }

        private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
        {
            // Control-clicks are marked handled in the preview phase, so the grid never sees them
            // and adds no rows to the selection.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                args.Handled = true;
            }
        }
    }
}
