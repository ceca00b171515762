/*
 * A rubber-band adorner for picking a zoom rectangle. It shows a dedicated cursor and a dashed
 * two-pixel pen, maps points through the viewport's TransformToContent, and keeps the dragged end
 * point inside the adorned element's rendered area.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using JaldeMex.Common.Util;

namespace JaldeMex.ValraRio.Controls
{
    [ExcludeFromCodeCoverage]
    internal sealed class ZoomBoxAdorner : RubberBandAdorner
    {
        /// <summary>
        /// Loaded once, on first use, and shared by all instances.
        /// </summary>
        private static readonly Lazy<Cursor> zoomCursor = new(() => ReflectionExtensionsWpf.GetCursor(typeof(ZoomBoxAdorner).Assembly, "/Resources/Cursors/ZoomBox.cur"));

        private static readonly Pen pen = new(new SolidColorBrush(Color.FromRgb(0, 149, 48)), 2)
        {
            DashStyle = new DashStyle(new[] { 3d, 3d }, 0),
        };

        static ZoomBoxAdorner()
        {
            // Freezing makes the shared pen unmodifiable, so every instance can use the same
            // object.
            pen.Freeze();
        }

        public ZoomBoxAdorner(UIElement adornedElement, IScrollableViewport viewport)
            : base(adornedElement)
        {
            Viewport = viewport;

            Cursor = zoomCursor.Value;

            Pen2 = pen;
        }

        public IScrollableViewport Viewport { get; private set; }

        public override Transform TransformToContent => Viewport.TransformToContent;

        protected override Point AdjustEndPoint(Point point)
        {
            // Example: on a 300×200 element, the point (350, −10) becomes (300, 0).
            AdjustToBounds(ref point, new Rect(AdornedElement.RenderSize));

            return point;
        }

        private static void AdjustToBounds(ref Point endPoint, Rect bounds)
        {
            if (endPoint.Y < bounds.Top)
            {
                endPoint.Y = bounds.Top;
            }

            if (endPoint.Y > bounds.Bottom)
            {
                endPoint.Y = bounds.Bottom;
            }

            if (endPoint.X < bounds.Left)
            {
                endPoint.X = bounds.Left;
            }

            if (endPoint.X > bounds.Right)
            {
                endPoint.X = bounds.Right;
            }
        }
    }
}
