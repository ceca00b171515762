/*
 * Draws a 70% opaque copy of a dragged item over the adorned element, which hit tests pass
 * through. The constructor adds it to the given layer. SetPosition stores an offset and asks the
 * layer to update, and GetDesiredTransform appends that offset as a translation, so the presenter
 * moves without a new layout. Detach takes it off the layer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Shows a data template for a dragged item in an adorner layer and follows the position it is given.
    /// </summary>
    internal sealed class DragAdorner : Adorner
    {
        private readonly ContentPresenter presenter;
        private readonly AdornerLayer layer;
        private Point position;

        public DragAdorner(object data, DataTemplate template, UIElement adornedElement, AdornerLayer layer)
            : base(adornedElement)
        {
            this.layer = layer;
            presenter = new ContentPresenter { Content = data, ContentTemplate = template, Opacity = 0.7 };
            // Hit tests pass through to the elements beneath the dragged image.
            IsHitTestVisible = false;
            layer.Add(this);
        }

        public void SetPosition(Point point)
        {
            position = point;
            // Update makes the layer ask GetDesiredTransform again, which picks up the new
            // position.
            layer.Update(AdornedElement);
        }

        public void Detach()
        {
            layer.Remove(this);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => presenter;

        protected override Size MeasureOverride(Size constraint)
        {
            presenter.Measure(constraint);
            return presenter.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Arranged at its desired size from the origin; the offset comes only from the
            // transform.
            presenter.Arrange(new Rect(presenter.DesiredSize));
            return finalSize;
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            var result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            // Applied after the base transform, so a position of (40,25) shifts the template 40
            // right and 25 down in the layer.
            result.Children.Add(new TranslateTransform(position.X, position.Y));
            return result;
        }
    }
}
