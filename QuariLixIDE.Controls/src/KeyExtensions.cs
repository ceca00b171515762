/*
 * Sorts keyboard keys into horizontal and vertical moves for grid navigation. The vertical check
 * also reads the current modifier state, so End and Home change meaning depending on whether
 * Control is held.
 */
using System.Windows.Input;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Classifies navigation keys by the direction they move in.
    /// </summary>
    internal static class KeyExtensions
    {
        public static bool IsHorizontalMove(this Key key)
        {
            switch (key)
            {
                case Key.End:
                case Key.Home:
                case Key.Left:
                case Key.Right:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsVerticalMove(this Key key)
        {
            switch (key)
            {
                case Key.Prior:
                case Key.Next:
                case Key.Up:
                case Key.Down:
                    return true;
                // End and Home count as vertical only with Control alone, or with any modifier mix
                // that includes both Control and Shift. Because IsHorizontalMove ignores
                // modifiers, Control+End is reported as both horizontal and vertical.
                case Key.End:
                case Key.Home:
                    return Keyboard.Modifiers == ModifierKeys.Control ||
                           (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
                default:
                    return false;
            }
        }
    }
}
