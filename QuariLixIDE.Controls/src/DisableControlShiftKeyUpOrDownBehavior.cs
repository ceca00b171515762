/*
 * Swallows Ctrl+Shift combined with Up, Down, Home, End, Page Up or Page Down before the attached
 * element can handle them. It does this by marking the tunneling PreviewKeyDown as handled, so the
 * matching KeyDown never reaches ordinary handlers.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace JaldeMex.ValraRio.Controls
{
    public class DisableControlShiftKeyUpOrDownBehavior : Behavior<UIElement>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.PreviewKeyDown += OnPreviewKeyDown;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.PreviewKeyDown -= OnPreviewKeyDown;
            base.OnDetaching();
        }

        private static void OnPreviewKeyDown(object sender, KeyEventArgs args)
        {
            // HasFlag only requires Control and Shift to be present, so Ctrl+Shift+Alt+Up is
            // blocked too.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) 
                && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                && IsKeyUpOrDown(args.Key))
            {
                args.Handled = true;
            }
        }

        private static bool IsKeyUpOrDown(Key key)
        {
            switch (key)
            {
                // Prior and Next are the Page Up and Page Down keys.
                case Key.Prior:
                case Key.Next:
                case Key.End:
                case Key.Home:
                case Key.Up:
                case Key.Down:
                    return true;
                default:
                    return false;
            }
        }

    }
}
