using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace JaldeMex.Common.Util
{
    /// <summary>
    /// Lets the user drag a rectangle over the adorned element: the rectangle (in content coordinates, through
    /// <see cref="TransformToContent"/>) is reported by <see cref="AreaComplete"/> on mouse up; Escape or losing the
    /// mouse capture raises <see cref="Canceled"/>.
    /// </summary>
    public class RubberBandAdorner : Adorner
    {
        private Point? start;
        private Point end;

        public RubberBandAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            this.Focusable = true;
            this.Pen2 = new Pen(Brushes.Black, 1);
        }

        public event EventHandler<DataEventArgs<Rect>> AreaComplete;

        public event EventHandler Canceled;

        /// <summary>The pen the rectangle is drawn with.</summary>
        public Pen Pen2 { get; set; }

        /// <summary>Maps adorner coordinates to the coordinates the area is reported in.</summary>
        public virtual Transform TransformToContent => Transform.Identity;

        protected virtual Point AdjustEndPoint(Point point) => point;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            this.start = e.GetPosition(this);
            this.end = this.start.Value;
            this.CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (this.start.HasValue)
            {
                this.end = this.AdjustEndPoint(e.GetPosition(this));
                this.InvalidateVisual();
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!this.start.HasValue)
            {
                return;
            }

            this.end = this.AdjustEndPoint(e.GetPosition(this));
            var area = this.TransformToContent.TransformBounds(new Rect(this.start.Value, this.end));
            this.start = null;
            this.ReleaseMouseCapture();
            this.AreaComplete?.Invoke(this, new DataEventArgs<Rect>(area));
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.start = null;
                this.ReleaseMouseCapture();
                this.Canceled?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // A transparent fill makes the whole element hit-testable for the mouse.
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(this.AdornedElement.RenderSize));
            if (this.start.HasValue)
            {
                drawingContext.DrawRectangle(null, this.Pen2, new Rect(this.start.Value, this.end));
            }
        }
    }

    /// <summary>WPF helpers over assembly resources.</summary>
    public static class ReflectionExtensionsWpf
    {
        /// <summary>Loads a cursor that the assembly holds as a WPF resource (path such as "/Resources/Cursors/X.cur").</summary>
        public static Cursor GetCursor(Assembly assembly, string path)
        {
            var uri = new Uri("pack://application:,,,/" + assembly.GetName().Name + ";component" + path, UriKind.Absolute);
            var info = Application.GetResourceStream(uri);
            using (Stream stream = info.Stream)
            {
                return new Cursor(stream);
            }
        }
    }
}
