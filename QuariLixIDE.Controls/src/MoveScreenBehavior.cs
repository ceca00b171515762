using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Media;

namespace JaldeMex.ValraRio.Controls;

/// <summary>
/// This behavior uses an Adorner to show the image it is dragging around until the mouse is released.
/// The adorner follows the mouse and is removed when the move is resolved.
/// </summary>
public sealed class MoveScreenBehavior : Behavior<ListBoxItem>
{
    private DragAdorner?        dragAdorner;
    private FrameworkElement?   parent;

    private Point?              moveStartPoint; // Screen relative point of where the mouse went down (and move could start).
    private Vector              dragOffset;     // Offset from the original mouse position to where the image will be shown.
    private Vector              screenOrigin;   // Offset of the screen relative to the canvas being dragged on.
    private Point               movePoint;      // Final screen canvas relative position.

    private ScrollableDocumentViewer?   scrollViewer;

    private ScreenViewModel ViewModel => (ScreenViewModel)AssociatedObject.Content;

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.PreviewMouseLeftButtonDown += PreviewMouseLeftButtonDown;
        AssociatedObject.MouseMove                  += OnMouseMove;
        AssociatedObject.MouseLeftButtonUp  +=          MouseLeftButtonUp;
        AssociatedObject.LostMouseCapture   +=          OnLostMouseCapture;
        // Both ancestors are looked up once, at attach time, and are not looked up again.
        parent      = AssociatedObject.FindVisualAncestor<Canvas>();            // Ancestor canvas the screen is on.
        scrollViewer = AssociatedObject.FindVisualAncestor<ScrollableDocumentViewer>();
    }

    protected override void OnDetaching()
    {
        AssociatedObject.PreviewMouseLeftButtonDown -= PreviewMouseLeftButtonDown;
        AssociatedObject.MouseMove -= OnMouseMove;
        AssociatedObject.MouseLeftButtonUp -= MouseLeftButtonUp;
        AssociatedObject.LostMouseCapture  -= OnLostMouseCapture;
        base.OnDetaching();
    }

    #region Mouse Handlers

    private void PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Ignore ListBoxItem widgets inside a screen, specifically the anchors.
        if (e.Source is ButtonBase) return;

        // The start point is taken relative to the scroll viewer, so the 3-pixel threshold in
        // OnMouseMove compares points in the same frame. For an item at (100,50) on the canvas,
        // screenOrigin is (-100,-50).
        moveStartPoint = e.GetPosition(scrollViewer);
        dragOffset     = (Vector)e.GetPosition(AssociatedObject);
        screenOrigin   = (new Point(0, 0) - AssociatedObject.TranslatePoint(new Point(0, 0), parent));
    
        // Pending covers the gap between the press and the point where the drag passes the
        // threshold. IsMoving is set only after that.
        ViewModel.IsMovePending = true;
    }

    private void MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ResolveMove(false);
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if ( moveStartPoint == null ) return;           // No click down. Just over the screen.

        if ( e.LeftButton != MouseButtonState.Pressed ) // Released without receiving MouseUp.
        {
            ResolveMove(true);
            return;
        }

        if (ViewModel.IsMoving)
        {
            // While moving, the move has been started (down and several pixels movement)

            movePoint = e.GetPosition(parent) - dragOffset;
            // The view model may adjust the proposed point. The returned value drives both the
            // adorner and the final move.
            movePoint = ViewModel.OnMove(movePoint);
            // Adding the negative origin makes the position relative to the item's own location.
            // With the item at (100,50), (380,290) becomes (280,240), and at zoom 2 that is
            // (560,480).
            var screenPosition = movePoint + screenOrigin;
            // Normally we just use screenPosition, but the DragAdorner is in the overlay and is not inside the control that is scaled.
            // So we need to adjust the position of the adorner to match the screen position.

            var transform = Matrix.Identity;
            transform.Scale( ViewModel.Profile.Viewport.ZoomLevel, ViewModel.Profile.Viewport.ZoomLevel );

            dragAdorner!.SetPosition( transform.Transform(screenPosition) );
        }
        else
        {
            // Handle mouse move, to start or continue a drag

            if ((moveStartPoint.Value - e.GetPosition(scrollViewer)).Length < 3) return; // Not a large enough drag? ignore it.

            scrollViewer!.AutoPan = true;
            ViewModel.IsMoving = true;
            ViewModel.IsMovePending = false;
            var template = AssociatedObject.FindResource("ScreenMoveAdornerTemplate") as DataTemplate;
            var layer    = AdornerLayer.GetAdornerLayer(AssociatedObject);
            dragAdorner = new DragAdorner(ViewModel, template!, AssociatedObject, layer);
            // Capture keeps MouseMove and MouseLeftButtonUp arriving after the cursor leaves the
            // item. If capture is lost, the move is cancelled.
            AssociatedObject.CaptureMouse();
        }
    }

    private void OnLostMouseCapture(object sender, MouseEventArgs mouseEventArgs)
    {
        ResolveMove(true);
    }

    /// <summary>
    /// We can get here from mouse up, lost mouse capture, or a mouse move after the button was released.
    /// </summary>
    private void ResolveMove(bool isCancelled)
    {
        moveStartPoint = null;

        if (ViewModel.IsMoving)
        {
            // Cleared before ReleaseMouseCapture. The release raises LostMouseCapture, which calls
            // ResolveMove(true) again. Because IsMoving is already false, that nested call only
            // clears flags, and OnMoveComplete below still runs.
            ViewModel.IsMoving = false;
            scrollViewer!.AutoPan = false;

            dragAdorner!.Detach();
            dragAdorner = null;

            AssociatedObject.ReleaseMouseCapture();

            if (!isCancelled)
            {
                // Only a mouse up commits the move. A cancelled move leaves the screen where it
                // was.
                ViewModel.OnMoveComplete(movePoint);
            }
        }

        // Also covers a press that never passed the drag threshold.
        ViewModel.IsMovePending = false;
    }

    #endregion
}
