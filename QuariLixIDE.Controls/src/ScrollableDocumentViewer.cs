/*
 * Templated content control that pans and zooms content through an IScrollableViewport, which it
 * also casts to an internal interface to set the window size, pan and zoom. Setting a viewport
 * subscribes to its property changes. Once the control is loaded, weak mouse and size handlers are
 * attached to the PART_ContentRoot grid, and Loaded and Unloaded then detach and reattach them. A
 * middle-button drag pans, and so does a left-button drag while PART_PanLayer is visible. The
 * wheel zooms around the cursor, the viewport's zoom mode shows a rubber-band ZoomBoxAdorner, and
 * a timer can pan while the cursor is near the edges.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.Common.Util;

namespace JaldeMex.ValraRio.Controls
{
    [TemplatePart(Name = PartPanLayer, Type = typeof(Border))]
    [TemplatePart(Name = PartContentRoot, Type = typeof(Grid))]
    [ExcludeFromCodeCoverage]
    public class ScrollableDocumentViewer : ContentControl
    {
        private const string PartPanLayer = "PART_PanLayer";
        private const string PartContentRoot = "PART_ContentRoot";
        /// <summary>
        /// Width of the band along each edge of the content root where auto-pan starts, in the same
        /// units as the root's ActualWidth and ActualHeight.
        /// </summary>
        private const double AutoPanTolerance = 20;

        /// <summary>
        /// Created stopped in the constructor with a 25 ms interval. Only the AutoPan change
        /// callback starts and stops it.
        /// </summary>
        private readonly DispatcherTimer autoPanTimer;

        public static readonly DependencyProperty ZoomedContentProperty = DependencyProperty.Register("ZoomedContent", typeof(object), typeof(ScrollableDocumentViewer), new FrameworkPropertyMetadata(null));
        /// <summary>
        /// When this is a FrameworkElement, BeginZoomBox keeps its adorners ordered after the zoom
        /// box.
        /// </summary>
        public static readonly DependencyProperty FixedContentProperty = DependencyProperty.Register("FixedContent", typeof(object), typeof(ScrollableDocumentViewer), new FrameworkPropertyMetadata(null));
        /// <summary>
        /// Each change moves the property-changed subscription and the grid handlers from the old
        /// viewport to the new one.
        /// </summary>
        public static readonly DependencyProperty ViewportProperty = DependencyProperty.Register("Viewport", typeof(IScrollableViewport), typeof(ScrollableDocumentViewer), new FrameworkPropertyMetadata(null, OnViewportChanged));
        public static readonly DependencyProperty ContentFlowDirectionProperty = DependencyProperty.Register("ContentFlowDirection", typeof(FlowDirection), typeof(ScrollableDocumentViewer));
        public static readonly DependencyProperty ShowZoomControlProperty = DependencyProperty.Register("ShowZoomControl", typeof(bool), typeof(ScrollableDocumentViewer), new FrameworkPropertyMetadata(true));
        public static readonly DependencyProperty HorizontalScrollBarVisibilityProperty = DependencyProperty.Register
        (
            "HorizontalScrollBarVisibility", typeof(ScrollBarVisibility), typeof(ScrollableDocumentViewer),
            new FrameworkPropertyMetadata(ScrollBarVisibility.Visible)
        );

        public static readonly DependencyProperty VerticalScrollBarVisibilityProperty = DependencyProperty.Register
        (
            "VerticalScrollBarVisibility", typeof(ScrollBarVisibility), typeof(ScrollableDocumentViewer),
            new FrameworkPropertyMetadata(ScrollBarVisibility.Visible)
        );

        public static readonly DependencyProperty ZoomNotchOffsetProperty = DependencyProperty.Register("ZoomNotchOffset", typeof(double), typeof(ScrollableDocumentViewer));
        public static readonly DependencyProperty ZoomControlOptionsProperty = DependencyProperty.Register("ZoomControlOptions", typeof(ZoomControlOptions), typeof(ScrollableDocumentViewer), new FrameworkPropertyMetadata(ZoomControlOptions.None));

        public static readonly DependencyProperty AutoPanProperty = DependencyProperty.Register
        (
            "AutoPan", typeof(bool), typeof(ScrollableDocumentViewer),
            new FrameworkPropertyMetadata(false, OnAutoPanChanged)
        );

        /// <summary>
        /// Attached and inherited, so an ancestor can set it for a whole subtree. While it is true,
        /// UpdateWindowSize leaves the viewport's window size alone. Every change calls
        /// UpdateWindowSize, so switching it off pushes the current size straight away.
        /// </summary>
        public static readonly DependencyProperty DelayInitialZoomProperty = DependencyProperty.RegisterAttached
        (
            "DelayInitialZoom", typeof(bool), typeof(ScrollableDocumentViewer),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, OnDelayInitialZoomChanged)
        );

        /// <summary>
        /// Non-null only while a zoom box is shown. EndZoomBox checks it to know whether there is
        /// anything to remove.
        /// </summary>
        private ZoomBoxAdorner zoomAdorner;
        /// <summary>
        /// Press point in content coordinates. Each mouse move pans by the offset from this point,
        /// which is not updated during the pan.
        /// </summary>
        private Point startPan;
        /// <summary>
        /// Button that started the current pan. Only its release, or finding it no longer pressed,
        /// ends the pan.
        /// </summary>
        private MouseButton panButton;
        /// <summary>
        /// True from a successful capture in StartPanning until EndPanning. While it is set,
        /// CanZoom blocks wheel zoom.
        /// </summary>
        private bool isPanning;

        /// <summary>
        /// Registers the default style key so the template is looked up for this type, and centres
        /// content by default.
        /// </summary>
        static ScrollableDocumentViewer()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ScrollableDocumentViewer), new FrameworkPropertyMetadata(typeof(ScrollableDocumentViewer)));
            HorizontalContentAlignmentProperty.OverrideMetadata(typeof(ScrollableDocumentViewer), new FrameworkPropertyMetadata(HorizontalAlignment.Center));
            VerticalContentAlignmentProperty.OverrideMetadata(typeof(ScrollableDocumentViewer), new FrameworkPropertyMetadata(VerticalAlignment.Center));
        }

        public ScrollableDocumentViewer()
        {
            autoPanTimer = new DispatcherTimer();
            autoPanTimer.Tick += OnAutoPanTick;
            autoPanTimer.Interval = TimeSpan.FromMilliseconds(25);
        }

        public object ZoomedContent
        {
            get => GetValue(ZoomedContentProperty);
            set => SetValue(ZoomedContentProperty, value);
        }

        public object FixedContent
        {
            get => GetValue(FixedContentProperty);
            set => SetValue(FixedContentProperty, value);
        }

        public IScrollableViewport Viewport
        {
            get => (IScrollableViewport) GetValue(ViewportProperty);
            set => SetValue(ViewportProperty, value);
        }

        public FlowDirection ContentFlowDirection
        {
            get => (FlowDirection) GetValue(ContentFlowDirectionProperty);
            set => SetValue(ContentFlowDirectionProperty, value);
        }

        public bool ShowZoomControl
        {
            get => (bool) GetValue(ShowZoomControlProperty);
            set => SetValue(ShowZoomControlProperty, value);
        }

        public ScrollBarVisibility HorizontalScrollBarVisibility
        {
            get => (ScrollBarVisibility) GetValue(HorizontalScrollBarVisibilityProperty);
            set => SetValue(HorizontalScrollBarVisibilityProperty, value);
        }

        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            get => (ScrollBarVisibility) GetValue(VerticalScrollBarVisibilityProperty);
            set => SetValue(VerticalScrollBarVisibilityProperty, value);
        }

        public double ZoomNotchOffset
        {
            get => (double) GetValue(ZoomNotchOffsetProperty);
            set => SetValue(ZoomNotchOffsetProperty, value);
        }

        public ZoomControlOptions ZoomControlOptions
        {
            get => (ZoomControlOptions) GetValue(ZoomControlOptionsProperty);
            set => SetValue(ZoomControlOptionsProperty, value);
        }

        public bool AutoPan
        {
            get => (bool) GetValue(AutoPanProperty);
            set => SetValue(AutoPanProperty, value);
        }

        /// <summary>
        /// Both parts are looked up in the applied template on every read. They are null before the
        /// template is applied or when it lacks the named part.
        /// </summary>
        protected Border PanLayer => GetTemplateChild(PartPanLayer) as Border;

        protected Grid ContentRoot => GetTemplateChild(PartContentRoot) as Grid;

        /// <summary>
        /// An assigned Viewport must also implement IScrollableViewportInternal, because this
        /// direct cast throws otherwise. A null Viewport comes through as null.
        /// </summary>
        private IScrollableViewportInternal ViewportInternal => (IScrollableViewportInternal) Viewport;

        /// <summary>
        /// Wheel zoom is refused during a pan and whenever the viewport's scroll info disables
        /// zooming. Viewport must be non-null when this is read.
        /// </summary>
        private bool CanZoom => !isPanning && Viewport.ScrollInfo.IsZoomEnabled;

        public static bool GetDelayInitialZoom(FrameworkElement element)
        {
            ThrowHelper.ThrowIfArgumentNull(element, nameof(element));
            return (bool) element.GetValue(DelayInitialZoomProperty);
        }

        public static void SetDelayInitialZoom(FrameworkElement element, bool value)
        {
            ThrowHelper.ThrowIfArgumentNull(element, nameof(element));
            element.SetValue(DelayInitialZoomProperty, value);
        }

        /// <summary>
        /// A drag entering the control ends any pan, releasing the captured mouse, and switches the
        /// viewport out of pan mode.
        /// </summary>
        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            if (ViewportInternal.IsInPanMode)
            {
                EndPanning();
                ViewportInternal.IsInPanMode = false;
            }
        }

        /// <summary>
        /// The static callbacks forward to instance handlers, and the type check ignores any other
        /// owner.
        /// </summary>
        private static void OnViewportChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ScrollableDocumentViewer dc))
            {
                return;
            }

            dc.OnViewportChanged((IScrollableViewportInternal) e.OldValue, (IScrollableViewportInternal) e.NewValue);
        }

        private static void OnAutoPanChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ScrollableDocumentViewer dc))
            {
                return;
            }

            dc.OnAutoPanChanged();
        }

        private static void OnDelayInitialZoomChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ScrollableDocumentViewer dc))
            {
                return;
            }

            dc.UpdateWindowSize();
        }

        /// <summary>
        /// Nothing happens until a viewport exists. After that, the handler unhooks itself and
        /// waits for Unloaded instead, so the grid handlers are attached once per load.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (ViewportInternal == null)
            {
                return;
            }

            UpdateWindowSize();
            Loaded -= OnLoaded;
            Unloaded += OnUnloaded;
            AttachEvents();
        }

        /// <summary>
        /// Mirrors OnLoaded: the grid handlers are detached, and Loaded is hooked again so a
        /// reloaded control reattaches them.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= OnUnloaded;
            Loaded += OnLoaded;
            DetachEvents();
        }

        private void AttachEvents()
        {
            // Weak handlers mean the template grid does not keep this control alive. AttachEvents
            // and DetachEvents must list the same five events with the same handlers.
            WeakEventManager<Grid, MouseButtonEventArgs>.AddHandler(ContentRoot, nameof(UIElement.MouseDown), OnMouseDown);
            WeakEventManager<Grid, MouseEventArgs>.AddHandler(ContentRoot, nameof(UIElement.MouseMove), OnMouseMove);
            WeakEventManager<Grid, MouseButtonEventArgs>.AddHandler(ContentRoot, nameof(UIElement.MouseUp), OnMouseUp);
            WeakEventManager<Grid, MouseWheelEventArgs>.AddHandler(ContentRoot, nameof(UIElement.MouseWheel), OnMouseWheel);
            WeakEventManager<Grid, SizeChangedEventArgs>.AddHandler(ContentRoot, nameof(FrameworkElement.SizeChanged), OnSizeChanged);
        }

        private void DetachEvents()
        {
            WeakEventManager<Grid, MouseButtonEventArgs>.RemoveHandler(ContentRoot, nameof(UIElement.MouseDown), OnMouseDown);
            WeakEventManager<Grid, MouseEventArgs>.RemoveHandler(ContentRoot, nameof(UIElement.MouseMove), OnMouseMove);
            WeakEventManager<Grid, MouseButtonEventArgs>.RemoveHandler(ContentRoot, nameof(UIElement.MouseUp), OnMouseUp);
            WeakEventManager<Grid, MouseWheelEventArgs>.RemoveHandler(ContentRoot, nameof(UIElement.MouseWheel), OnMouseWheel);
            WeakEventManager<Grid, SizeChangedEventArgs>.RemoveHandler(ContentRoot, nameof(FrameworkElement.SizeChanged), OnSizeChanged);
        }

        /// <summary>
        /// The old viewport is unwired before the new one is wired. A null new value leaves the
        /// control without viewport wiring.
        /// </summary>
        private void OnViewportChanged(IScrollableViewportInternal oldValue, IScrollableViewportInternal newValue)
        {
            if (oldValue != null)
            {
                oldValue.PropertyChanged -= OnViewportPropertyChanged;

                //if control is not loaded then it didn't attached handlers and do not needed detach
                if (IsLoaded)
                {
                    DetachEvents();
                    EndZoomBox();
                }
            }

            if (newValue == null)
            {
                return;
            }

            newValue.PropertyChanged += OnViewportPropertyChanged;

            //if control is not loaded attach events on OnLoaded
            if (!IsLoaded)
            {
                // Removing before adding keeps at most one Loaded subscription when the viewport
                // changes several times before load.
                Loaded -= OnLoaded;
                Loaded += OnLoaded;
                return;
            }

            // Without an applied template there is no grid yet. The new viewport stays subscribed,
            // but neither the window size nor the grid handlers are set here.
            if (ContentRoot == null)
            {
                return;
            }

            UpdateWindowSize();
            AttachEvents();
        }

        /// <summary>
        /// Only IsInZoomMode changes matter: entering zoom mode shows the zoom box, and leaving it
        /// removes the box.
        /// </summary>
        private void OnViewportPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IScrollableViewportInternal.IsInZoomMode))
            {
                return;
            }

            if (ViewportInternal.IsInZoomMode)
            {
                BeginZoomBox();
            }
            else
            {
                EndZoomBox();
            }
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateWindowSize();
        }

        /// <summary>
        /// Pushes the content root's rendered size to the viewport as its window size. It is called
        /// on load, on a viewport change, on resize and on a DelayInitialZoom change, and skipped
        /// when no viewport is set or DelayInitialZoom is true.
        /// </summary>
        private void UpdateWindowSize()
        {
            if (ViewportInternal != null && !GetDelayInitialZoom(this))
            {
                ViewportInternal.WindowSize = ContentRoot.RenderSize;
            }
        }

        private void OnAutoPanChanged()
        {
            if (AutoPan)
            {
                autoPanTimer.Start();
            }
            else
            {
                autoPanTimer.Stop();
            }
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse presses and wheel input are ignored when no viewport is set or the content
            // root has no background.
            if (Viewport == null || ContentRoot.Background == null)
            {
                return;
            }

            // A left double-click returns here whether or not DoubleClickToZoom100 is set, so it
            // never starts a pan. With the flag set, it resets the zoom to 1.0.
            if (e.ClickCount == 2 && e.ChangedButton == MouseButton.Left)
            {
                if (ZoomControlOptions.HasFlag(ZoomControlOptions.DoubleClickToZoom100))
                {
                    Viewport.ZoomTo(1.0, null);
                }
                return;
            }

            // The middle button always pans, and the left button pans only while the pan layer is
            // visible.
            if (e.ChangedButton == MouseButton.Middle || (e.ChangedButton == MouseButton.Left && PanLayer.IsVisible))
            {
                StartPanning(e);
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!isPanning)
            {
                return;
            }

            // A pan whose button is found released during a move ends here, so ending a pan does
            // not rely on OnMouseUp alone.
            var panButtonState = e.GetButtonState(panButton);
            if (panButtonState == MouseButtonState.Pressed)
            {
                // The pointer is converted to content coordinates so it can be compared with
                // startPan, and the difference is passed to Pan.
                var p = Viewport.TransformToContent.Transform(e.GetPosition(ContentRoot));
                ViewportInternal.Pan(p - startPan);
                e.Handled = true;
            }
            else
            {
                EndPanning();
            }
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!isPanning)
            {
                return;
            }

            // Releasing any other button leaves the pan running.
            if (e.ChangedButton != panButton)
            {
                return;
            }

            EndPanning();
            e.Handled = true;
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Viewport == null || ContentRoot.Background == null)
            {
                return;
            }

            if (e.Delta == 0)
            {
                return;
            }

            if (!CanZoom)
            {
                return;
            }

            // e.Delta / 120 is integer division. One notch of 120 scales by 1.1 or 1/1.1, and two
            // notches by 1.21 or its inverse. A delta under 120 gives exponent 0 and factor 1.
            var factor = Math.Pow(e.Delta > 0 ? 1.1d : 1.0d / 1.1d, Math.Abs(e.Delta / 120));
            var newZoom = Viewport.ZoomLevel * factor;
            // A step that crosses 100% lands exactly on 1.0. For example, zoom 0.95 with two
            // notches up gives 0.95 × 1.21 = 1.1495, which becomes 1.0. A step that starts at
            // exactly 1.0 is not snapped.
            if (newZoom < 1.0 && Viewport.ZoomLevel > 1.0 || newZoom > 1.0 && Viewport.ZoomLevel < 1.0)
            {
                newZoom = 1.0;
            }

            // The cursor, converted to content coordinates, is the anchor point for the zoom.
            var p = Viewport.TransformToContent.Transform(e.GetPosition(ContentRoot));
            ViewportInternal.ZoomTo(newZoom, p);
            e.Handled = true;
        }

        /// <summary>
        /// Completing an area zooms to it if it is non-empty. Completing or cancelling both set
        /// IsInZoomMode back to false.
        /// </summary>
        private void BeginZoomBox()
        {
            zoomAdorner = new ZoomBoxAdorner(ContentRoot, Viewport);

            zoomAdorner.AreaComplete += (s, e) =>
            {
                // An area whose width or height is close to zero by IsCloseTo causes no zoom.
                if (!e.Data.Width.IsCloseTo(0) && !e.Data.Height.IsCloseTo(0))
                {
                    ViewportInternal.ZoomTo(e.Data);
                }

                ViewportInternal.IsInZoomMode = false;
            };

            zoomAdorner.Canceled += (s, e) =>
            {
                ViewportInternal.IsInZoomMode = false;
            };

            var layer = AdornerLayer.GetAdornerLayer(ContentRoot);
            Adorner[] fixedAdorners = null;

            // Adorners on FixedContent are taken off and re-added after the zoom adorner, so they
            // come later in the layer's order than the zoom box.
            if (FixedContent is FrameworkElement element)
            {
                fixedAdorners = layer.GetAdorners(element);
                if (fixedAdorners != null)
                {
                    foreach (var adorner in fixedAdorners)
                    {
                        layer.Remove(adorner);
                    }
                }
            }

            layer.Add(zoomAdorner);

            if (fixedAdorners != null)
            {
                foreach (var adorner in fixedAdorners)
                {
                    layer.Add(adorner);
                }
            }

            zoomAdorner.Focus();
        }

        private void EndZoomBox()
        {
            if (zoomAdorner == null)
            {
                return;
            }

            AdornerLayer.GetAdornerLayer(ContentRoot).Remove(zoomAdorner);
            // Focus moves to the previous element because the focused adorner is being removed.
            this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));

            zoomAdorner = null;
        }

        private void StartPanning(MouseButtonEventArgs e)
        {
            // The pan layer captures when visible, otherwise the content root does. Pan state is
            // set only when capture succeeds, and EndPanning picks its element by the same rule.
            var elem = !PanLayer.IsVisible ? ContentRoot as UIElement : PanLayer;
            if (elem.CaptureMouse())
            {
                startPan = Viewport.TransformToContent.Transform(e.GetPosition(ContentRoot));
                panButton = e.ChangedButton;
                isPanning = true;
            }
        }

        private void EndPanning()
        {
            var elem = !PanLayer.IsVisible ? ContentRoot as UIElement : PanLayer;
            if (elem.IsMouseCaptured)
            {
                elem.ReleaseMouseCapture();
            }
            isPanning = false;
        }

        private void OnAutoPanTick(object sender, EventArgs e)
        {
            var screenPos = ContentRoot.GetMousePosition();

            // The distance past each tolerance band is divided by 10. With height 400 and the
            // cursor at y = 400, pastBottom = (400 − 380) / 10 = 2, so Pan gets (0, −2 /
            // ZoomLevel), which is −1 at zoom 2. The bottom edge wins over the top through the
            // else-if.
            var pastBottom = (screenPos.Y - (ContentRoot.ActualHeight - AutoPanTolerance)) / 10;
            var pastTop = (screenPos.Y - AutoPanTolerance) / 10;

            if (pastBottom > 0)
            {
                ViewportInternal.Pan(new Vector(0, -(pastBottom / ViewportInternal.ZoomLevel)));
            }
            else if (pastTop < 0)
            {
                ViewportInternal.Pan(new Vector(0, Math.Abs(pastTop) / ViewportInternal.ZoomLevel));
            }

            // The horizontal edges follow the same rule independently, so a cursor in a corner
            // pans on both axes in the same tick.
            var pastRight = (screenPos.X - (ContentRoot.ActualWidth - AutoPanTolerance)) / 10;
            var pastLeft = (screenPos.X - AutoPanTolerance) / 10;

            if (pastRight > 0)
            {
                ViewportInternal.Pan(new Vector(-pastRight / ViewportInternal.ZoomLevel, 0));
            }
            else if (pastLeft < 0)
            {
                ViewportInternal.Pan(new Vector(Math.Abs(pastLeft) / ViewportInternal.ZoomLevel, 0));
            }
        }
    }
}
