/*
 * Extension helpers for WPF controls that walk the visual tree up to the nearest ancestor of a
 * type, or depth-first down to the first matching descendant. They also test whether one element's
 * bounds overlap or spill past another's, and read mouse button state and position. Both overlap
 * tests share GetBounds, which maps the element's render rectangle into the other element's
 * coordinates, so each compares against a rectangle whose origin is (0,0).
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>The axis along which two elements are compared.</summary>
    internal enum Direction
    {
        Horizontal,
        Vertical
    }

    /// <summary>
    /// Visual tree and input helpers of the controls: finding ancestors and children, overlap tests and mouse state.
    /// </summary>
    internal static class VisualTreeExtensions
    {
        public static T FindVisualAncestor<T>(this DependencyObject element)
            where T : DependencyObject
        {
            // The search starts at the parent, so the element itself is never returned even when
            // it is a T, and a null element gives null.
            var current = element == null ? null : VisualTreeHelper.GetParent(element);
            while (current != null && !(current is T))
            {
                current = VisualTreeHelper.GetParent(current);
            }

            return current as T;
        }

        public static T FindVisualChild<T>(this DependencyObject element, Func<T, bool> predicate = null)
            where T : DependencyObject
        {
            // The search is depth-first and pre-order: each child is tested before its own
            // subtree, so the first match in that order wins.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T match && (predicate == null || predicate(match)))
                {
                    return match;
                }

                var found = FindVisualChild(child, predicate);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>True when the element's bounds overlap the other element's (both in the other's coordinates).</summary>
        public static bool IsOverlapping(this FrameworkElement element, FrameworkElement other)
        {
            // For example, a 50x20 element placed at (90,0) inside a 100x100 other gives bounds
            // (90,0,50,20), which intersect (0,0,100,100), so the result is true.
            return GetBounds(element, other).IntersectsWith(new Rect(other.RenderSize));
        }

        /// <summary>True when the element reaches past the other element's bounds along the direction.</summary>
        public static bool IsOverlapping(this FrameworkElement element, FrameworkElement other, Direction direction)
        {
            var bounds = GetBounds(element, other);
            // With those same bounds, Right is 140, which exceeds 100, so the horizontal test is
            // true; the vertical test is false because Top 0 and Bottom 20 lie inside 0..100.
            return direction == Direction.Horizontal
                ? bounds.Left < 0 || bounds.Right > other.ActualWidth
                : bounds.Top < 0 || bounds.Bottom > other.ActualHeight;
        }

        public static MouseButtonState GetButtonState(this MouseEventArgs e, MouseButton button)
        {
            switch (button)
            {
                case MouseButton.Left:
                    return e.LeftButton;
                case MouseButton.Right:
                    return e.RightButton;
                case MouseButton.Middle:
                    return e.MiddleButton;
                case MouseButton.XButton1:
                    return e.XButton1;
                // XButton2 and any value outside the named cases both land here.
                default:
                    return e.XButton2;
            }
        }

        /// <summary>The mouse position relative to the element.</summary>
        public static Point GetMousePosition(this IInputElement element)
        {
            return Mouse.GetPosition(element);
        }

        private static Rect GetBounds(FrameworkElement element, FrameworkElement other)
        {
            // TransformToVisual needs both elements to share a visual tree and throws otherwise.
            return element.TransformToVisual(other).TransformBounds(new Rect(element.RenderSize));
        }
    }
}
