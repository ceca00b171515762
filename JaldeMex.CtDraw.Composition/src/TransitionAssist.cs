/*
 * Defines an attached boolean flag, false by default, that inherits down the element tree; setting
 * it on a container applies it to every descendant that does not set its own value.
 */
using System.Windows;

namespace JaldeMex.CtDraw.Composition
{
    public static class TransitionAssist
    {
        public static readonly DependencyProperty DisableTransitionsProperty =
            DependencyProperty.RegisterAttached("DisableTransitions", typeof(bool), typeof(TransitionAssist),
                                        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits)
                );

        public static void SetDisableTransitions(DependencyObject element, bool value)
        {
            element.SetValue(DisableTransitionsProperty, value);
        }

        public static bool GetDisableTransitions(DependencyObject element)
        {
            return (bool) element.GetValue(DisableTransitionsProperty);
        }
    }
}
