/*
 * Tracks which part of a content area a window shows: a rectangle in content coordinates plus a
 * zoom factor. From these it derives scroll ranges, thumb sizes, and transforms between window and
 * content coordinates. Extents, margins, zoom limits and alignment come from the attached
 * IScrollInfo, whose ScrollableExtents changes are followed through a weak property-changed
 * handler. ZoomTo, ZoomToFit and SetViewport share one order: SetZoom clamps the zoom and resizes
 * the viewport, CalculateScrollExtents recomputes the scroll limits, SetPosition places the
 * viewport, and OnViewportChanged rebuilds the transforms and raises notifications. The first new
 * WindowSize set while a ScrollInfo is attached applies the initial zoom mode; later sizes re-zoom
 * at the current level.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ArchestrA.Visualization.Client.Common;
using JaldeMex.Common.Util;

namespace JaldeMex.ValraRio.Controls
{
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IScrollableViewport))]
    internal sealed class ScrollableViewport : NotificationObject, IScrollableViewportInternal, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Used when ScrollInfo supplies no zoom levels or an empty list. Entries are zoom factors,
        /// so 50 stands for 5000 %, and ZoomLevelValues filters them by the min and max zoom.
        /// </summary>
        private static readonly IEnumerable<double> fallbackZoomLevelValues = new List<double> { 50, 25, 10, 5, 2, 1, 0.75, 0.5, 0.1 };

        /// <summary>
        /// Visible area in content coordinates. SetZoom keeps its size at WindowSize divided by
        /// ZoomLevel; SetPosition and the ScrollX/ScrollY setters move it.
        /// </summary>
        private Rect viewport;

        /// <summary>
        /// Cached from ScrollInfo on attach and on every ScrollableExtents change; cleared when the
        /// ScrollInfo is replaced.
        /// </summary>
        private Rect extents;

        /// <summary>
        /// Margin is in window pixels; WorkspaceBounds divides it by the zoom to convert it to
        /// content units.
        /// </summary>
        private Thickness margin;

        private Size windowSize;

        /// <summary>
        /// Both transforms stay null while the zoom is near zero, and the public properties then
        /// return the identity transform.
        /// </summary>
        private Transform? transformToContent;

        private Transform? transformToWindow;

        private bool isZoomDisabled;

        private bool isInPanMode;

        private bool isInZoomBoxMode;

        private double zoomLevel = 1;

        /// <summary>
        /// Stays true until a window size arrives while a ScrollInfo is attached; until then the
        /// ZoomLevelAsString setter ignores input.
        /// </summary>
        private bool isInitialWindowSize = true;

        /// <summary>
        /// Command fields are passed by ref to RelayCommand.Create from the command properties.
        /// </summary>
        private ICommand? zoomCommand;

        private ICommand? zoomInCommand;

        private ICommand? zoomOutCommand;

        private ICommand? zoomToFitCommand;

        /// <summary>
        /// Declared non-null although it starts null; most zoom and scroll members dereference it
        /// without a check, so a ScrollInfo must be attached before they are used.
        /// </summary>
        private IScrollInfo scrollInfo = null!;

        /// <summary>
        /// Smallest and largest allowed viewport X. Both are zero when the viewport spans the whole
        /// workspace width.
        /// </summary>
        private double scrollLeft;

        private double scrollRight;

        /// <summary>
        /// Same as the horizontal limits, for viewport Y.
        /// </summary>
        private double scrollTop;

        private double scrollBottom;

        /// <inheritdoc/>
        public IScrollInfo ScrollInfo
        {
            get => scrollInfo;
            set
            {
                if (scrollInfo != value)
                {
                    // Detach from the old source first; ScrollInfo still returns the old object
                    // here because the field has not been reassigned yet.
                    if (scrollInfo != null)
                    {
                        extents = default;

                        margin = default;

                        // The cast throws if the source does not implement INotifyPropertyChanged.
                        // The weak event manager keeps the source from holding this object alive.
                        PropertyChangedEventManager.RemoveHandler((INotifyPropertyChanged)ScrollInfo, OnModelExtentsChanged, nameof(ScrollInfo.ScrollableExtents));
                    }

                    scrollInfo = value;

                    if (scrollInfo != null)
                    {
                        extents = ScrollInfo.ScrollableExtents;

                        margin = ScrollInfo.Margin;

                        // Only ScrollableExtents changes are observed; the margin is re-read only
                        // when that property changes.
                        PropertyChangedEventManager.AddHandler((INotifyPropertyChanged)ScrollInfo, OnModelExtentsChanged, nameof(ScrollInfo.ScrollableExtents));
                    }

                    RaisePropertyChanged(nameof(this.ScrollInfo));
                }
            }
        }

        /// <inheritdoc/>
        public Rect Viewport => viewport;

        /// <inheritdoc/>
        public Size WindowSize
        {
            get => windowSize;
            set
            {
                if (windowSize == value)
                {
                    return;
                }

                // The size is stored even without a ScrollInfo, but the initial viewport is then
                // not applied until a later, different size arrives.
                windowSize = value;

                if (ScrollInfo == null)
                {
                    return;
                }

                if (isInitialWindowSize)
                {
                    SetInitialViewport();

                    isInitialWindowSize = false;
                    return;
                }

                // Keeps the current zoom but recomputes the viewport size for the new window,
                // using the aligned position as the zoom pivot.
                ZoomTo(ZoomLevel, GetAlignedPosition());
            }
        }

        /// <inheritdoc/>
        public Transform TransformToContent => transformToContent ?? Transform.Identity;

        /// <inheritdoc/>
        public Transform TransformToWindow => transformToWindow ?? Transform.Identity;

        /// <inheritdoc/>
        public bool IsPanAvailable => HorizontalScrollRequired || VerticalScrollRequired;

        /// <inheritdoc/>
        public bool HorizontalScrollRequired => ScrollLeft - ScrollRight < 0;

        /// <inheritdoc/>
        public bool VerticalScrollRequired => ScrollTop - ScrollBottom < 0;

        /// <inheritdoc/>
        public IList<string> ZoomLevelValues
        {
            get
            {
                // Labels truncate toward zero, e.g. 0.75 gives "75 %" with the culture's percent
                // symbol. With min 0.1 and max 10, the fallback list yields 1000 % down to 10 %
                // and drops 5000 % and 2500 %.
                var values = ScrollInfo.ZoomLevelValues != null && !ScrollInfo.ZoomLevelValues!.IsEmpty() ? ScrollInfo.ZoomLevelValues : fallbackZoomLevelValues!;

                return values!
                    .Where(z => z >= ScrollInfo.MinZoomLevel && z <= ScrollInfo.MaxZoomLevel)
                    .Select(z => string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} {1}", (int)(z * 100), System.Globalization.CultureInfo.CurrentCulture.NumberFormat.PercentSymbol))
                    .ToList();
            }
        }

        /// <inheritdoc/>
        public double ZoomLevel
        {
            get => zoomLevel;
            // Zooms about the centre of the current viewport. SetZoom clamps the value, and
            // nothing changes while zoom is disabled.
            set => ZoomTo(value, Viewport.TopLeft + ((Vector)Viewport.Size / 2));
        }

        /// <inheritdoc/>
        public string ZoomLevelAsString
        {
            // Rounds instead of truncating, so 0.3333 shows as "33 %".
            get => string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} {1}", (int)Math.Round(ZoomLevel * 100), System.Globalization.CultureInfo.CurrentCulture.NumberFormat.PercentSymbol);

            set
            {
                if (string.IsNullOrEmpty(value) || isInitialWindowSize)
                {
                    return;
                }

                // Everything from the percent symbol on is dropped, so "150 %" becomes "150 " and
                // Trim removes the space.
                var indexSymbol = value.IndexOf(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.PercentSymbol, StringComparison.CurrentCulture);
                if (indexSymbol != -1)
                {
                    value = value.Substring(0, indexSymbol);
                }

                // NumberStyles.None accepts only digits, so signs, decimals and group separators
                // make the input ignored. For example, "150" sets the zoom to 1.5.
                if (int.TryParse(value.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.CurrentCulture, out var zoom))
                {
                    ZoomLevel = zoom / 100.0;
                }
            }
        }

        /// <inheritdoc/>
        public bool IsZoomDisabled
        {
            get => isZoomDisabled;
            set
            {
                if (IsZoomDisabled != value)
                {
                    isZoomDisabled = value;

                    RaisePropertyChanged(() => IsZoomDisabled);
                }
            }
        }

        /// <inheritdoc/>
        public bool IsInPanMode
        {
            get => isInPanMode;
            set
            {
                if (isInPanMode != value)
                {
                    isInPanMode = value;

                    // Modes are mutually exclusive. Turning this one on switches the other off
                    // through its setter, and turning a mode off never touches the other, so the
                    // calls do not loop.
                    if (value)
                    {
                        // exclusive
                        IsInZoomMode = false;
                    }

                    RaisePropertyChanged(() => IsInPanMode);
                }
            }
        }

        /// <inheritdoc/>
        public bool IsInZoomMode
        {
            get => isInZoomBoxMode;
            set
            {
                if (isInZoomBoxMode != value)
                {
                    isInZoomBoxMode = value;

                    if (value)
                    {
                        // exclusive
                        IsInPanMode = false;
                    }

                    RaisePropertyChanged(() => IsInZoomMode);
                }
            }
        }

        /// <inheritdoc/>
        public ICommand ZoomInCommand => RelayCommand.Create(ref zoomInCommand, () => ZoomLevel = ZoomIncrementAsZoomAbsolute(1), () => !ZoomLevel.IsCloseTo(ScrollInfo.MaxZoomLevel));

        /// <inheritdoc/>
        public ICommand ZoomOutCommand => RelayCommand.Create(ref zoomOutCommand, () => ZoomLevel = ZoomIncrementAsZoomAbsolute(-1), () => !ZoomLevel.IsCloseTo(ScrollInfo.MinZoomLevel));

        /// <inheritdoc/>
        public ICommand ZoomToFitCommand => RelayCommand.Create(ref zoomToFitCommand, ZoomToFit);

        /// <inheritdoc/>
        public ICommand ZoomCommand => RelayCommand<double?>.Create(ref zoomCommand, v => { if (v is not null) ZoomLevel = (double)v; }, v => v is not null);

        /// <inheritdoc/>
        public double ScrollX
        {
            get => Viewport.X;
            set
            {
                // Only values inside the rounded scroll range are accepted; when no scrolling is
                // needed, both limits are 0.
                ThrowHelper.ThrowIfArgumentOutOfRange(value < ScrollLeft || value > ScrollRight, nameof(ScrollX));

                viewport.X = value;

                // propertyChange is false, so only the properties listed below are raised. In pan
                // mode the scroll range is not recomputed.
                OnViewportChanged(propertyChange: false, isZooming: false, isPanning: IsInPanMode);

                RaisePropertyChanged(nameof(ScrollX), nameof(Viewport), nameof(TransformToContent), nameof(TransformToWindow));

                // Lets command bindings re-evaluate CanExecute for the new position.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <inheritdoc/>
        public double ScrollY
        {
            get => Viewport.Y;
            set
            {
                ThrowHelper.ThrowIfArgumentOutOfRange(value < ScrollTop || value > ScrollBottom, nameof(ScrollY));

                viewport.Y = value;

                OnViewportChanged(propertyChange: false, isZooming: false, isPanning: IsInPanMode);

                RaisePropertyChanged(nameof(ScrollY), nameof(Viewport), nameof(TransformToContent), nameof(TransformToWindow));

                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <inheritdoc/>
        public double ScrollLeft
        {
            get => Math.Round(scrollLeft, 4);
            private set => scrollLeft = value;
        }

        /// <inheritdoc/>
        public double ScrollRight
        {
            get => Math.Round(scrollRight, 4);
            private set => scrollRight = value;
        }

        /// <inheritdoc/>
        public double ScrollTop
        {
            get => Math.Round(scrollTop, 4);
            private set => scrollTop = value;
        }

        /// <inheritdoc/>
        public double ScrollBottom
        {
            get => Math.Round(scrollBottom, 4);
            private set => scrollBottom = value;
        }

        /// <inheritdoc/>
        public double ThumbWidth
        {
            get
            {
                // thumbLength minus Viewport.Width equals the scroll range. A range below one
                // content unit returns MaxValue; otherwise the thumb is one viewport wide.
                double thumbLength = ScrollRight - ScrollLeft + Viewport.Width;

                return thumbLength - Viewport.Width < 1 ? double.MaxValue : Viewport.Width;
            }
        }

        /// <inheritdoc/>
        public double ThumbHeight
        {
            get
            {
                double thumbLength = ScrollBottom - ScrollTop + Viewport.Height;

                return thumbLength - Viewport.Height < 1 ? double.MaxValue : Viewport.Height;
            }
        }

        /// <inheritdoc/>
        public double SmallChangeX => Viewport.Width / 25;

        /// <inheritdoc/>
        public double SmallChangeY => Viewport.Height / 25;

        /// <inheritdoc/>
        public double LargeChangeX => Viewport.Width;

        /// <inheritdoc/>
        public double LargeChangeY => Viewport.Height;

        /// <summary>
        /// Content extents grown by the margin, converted to content units so the margin stays
        /// constant in pixels. For example, a left margin of 20 at zoom 2 moves the left edge by
        /// 10. In host-extents mode the workspace is the window rectangle at the origin, whatever
        /// the zoom.
        /// </summary>
        private Rect WorkspaceBounds
        {
            get
            {
                if (ScrollInfo == null)
                {
                    // Returns a zero rectangle at the origin, not Rect.Empty.
                    return default;
                }

                if (ScrollInfo.UseHostExtentsAs100Zoom)
                {
                    return new Rect(WindowSize);
                }

                var bounds = extents;

                bounds.X -= margin.Left / ZoomLevel;
                bounds.Y -= margin.Top / ZoomLevel;
                bounds.Width += (margin.Left + margin.Right) / ZoomLevel;
                bounds.Height += (margin.Top + margin.Bottom) / ZoomLevel;

                return bounds;
            }
        }

        /// <inheritdoc/>
        public void ZoomTo(double zoomLevel, Point? position)
        {
            // A missing pivot, or one outside the workspace, falls back to the workspace centre.
            if (position == null || !WorkspaceBounds.Contains(position.Value))
            {
                // zoom along center point
                position = WorkspaceBounds.TopLeft + ((Vector)WorkspaceBounds.Size / 2);
            }

            // indicates how close to the upper-left corner of the viewport, zoomOnPosition is
            var percentagePosition = new Vector((position.Value.X - Viewport.X) / Viewport.Width, (position.Value.Y - Viewport.Y) / Viewport.Height);

            // SetZoom returns false only when zoom is disabled, and then nothing changes.
            if (SetZoom(zoomLevel))
            {
                // Must run before HorizontalScrollRequired is read, because the scroll range
                // depends on the new viewport size.
                CalculateScrollExtents();

                // position viewport so as the relative zoomPosition is at the same relative location in the viewport
                double x = HorizontalScrollRequired
                        ? position.Value.X - (percentagePosition.X * Viewport.Width)
                        : GetAlignedPosition().X;

                double y = VerticalScrollRequired
                        ? position.Value.Y - (percentagePosition.Y * Viewport.Height)
                        : GetAlignedPosition().Y;

                SetPosition(new Point(x, y), isPanning: false);

                OnViewportChanged(propertyChange: true, isZooming: true, isPanning: IsInPanMode);
            }
        }

        /// <inheritdoc/>
        public void ZoomTo(Rect rect) => SetViewport(rect);

        /// <inheritdoc/>
        public void ZoomToFit()
        {
            // Fits immediately, then queues the same fit at Render priority so it repeats with the
            // window size and extents current when the dispatcher reaches that work.
            ZoomToFit(double.PositiveInfinity);

            System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() => ZoomToFit(double.PositiveInfinity), System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <inheritdoc/>
        public void Pan(Vector offset)
        {
            // The offset is subtracted, so a positive offset moves the viewport up and left. Only
            // axes that scroll move, clamped to their scroll range.
            SetPosition(Viewport.TopLeft - offset, isPanning: true);

            OnViewportChanged(propertyChange: true, isZooming: false, isPanning: IsInPanMode);
        }

        /// <inheritdoc/>
        public void PanTo(Rect rect)
        {
            // A rectangle larger than the viewport is zoomed to fit instead of scrolled into view.
            if (rect.Width > Viewport.Width || rect.Height > Viewport.Height)
            {
                SetViewport(rect);
                return;
            }

            var offset = new Vector();

            // Computes the smallest shift that brings the rectangle inside. Example: viewport
            // 0..100 and rect 90..120 give offset −20, so Pan moves the viewport to 20..120.
            if (rect.Right > Viewport.Right)
            {
                offset.X = Viewport.Right - rect.Right;
            }
            else if (rect.Left < Viewport.Left)
            {
                offset.X = Viewport.Left - rect.Left;
            }

            if (rect.Bottom > Viewport.Bottom)
            {
                offset.Y = Viewport.Bottom - rect.Bottom;
            }
            else if (rect.Top < Viewport.Top)
            {
                offset.Y = Viewport.Top - rect.Top;
            }

            Pan(offset);
        }

        void System.ComponentModel.Composition.IPartImportsSatisfiedNotification.OnImportsSatisfied()
        {
        }

        private void ZoomToFit(double maxZoom)
        {
            // scale content to fit the window
            var content = new Size(Math.Max(0, WindowSize.Width - margin.Left - margin.Right), Math.Max(0, WindowSize.Height - margin.Top - margin.Bottom));

            // The smaller ratio makes both dimensions fit. For example, space 800×600 and extents
            // 400×200 give min(2, 3) = 2.
            var zoom = Math.Min(content.Width / extents.Width, content.Height / extents.Height);

            // round the scale factor down to 2 decimal places
            zoom = Math.Floor(zoom * 100) / 100.0;

            // do not zoom beyond max zoom
            zoom = Math.Min(zoom, maxZoom);

            if (SetZoom(zoom))
            {
                CalculateScrollExtents();
                SetPosition(GetAlignedPosition(), false);

                OnViewportChanged(propertyChange: true, isZooming: true, isPanning: false);
            }
        }

        /// <summary>
        /// Snaps to the next multiple of 20 %. From 130 %, up gives 120 + 20 = 140 % and down gives
        /// 120 %, because the increment becomes 0. From 100 %, down gives 80 %. A result of 0 or
        /// below is clamped later by SetZoom.
        /// </summary>
        private double ZoomIncrementAsZoomAbsolute(int increment)
        {
            // conversion to int rounds decimals
            int zoom = (int)Math.Round(ZoomLevel * 100);

            // move to multiple of 20
            int remainder = zoom % 20;

            if (remainder != 0 && increment < 0)
            {
                increment++;
            }

            zoom -= remainder;

            zoom += 20 * increment;

            return zoom / 100.0;
        }

        private void SetViewport(Rect rect)
        {
            // Rect.Empty has no usable size to fit.
            if (rect.IsEmpty)
            {
                return;
            }

            var windowSize = new Size(Math.Max(0, WindowSize.Width), Math.Max(0, WindowSize.Height));

            // Chooses the zoom at which the whole rectangle fits. For example, window 800×600 and
            // rect 200×300 give min(4, 2) = 2.
            if (SetZoom(Math.Min(windowSize.Width / rect.Width, windowSize.Height / rect.Height)))
            {
                CalculateScrollExtents();

                var position = new Point();

                // if no scrolls are required, position using alignment
                if (HorizontalScrollRequired)
                {
                    // Centres the rectangle on axes that scroll; SetPosition then clamps the
                    // result to the workspace.
                    position.X = rect.X + ((rect.Width - Viewport.Width) / 2);
                }
                else
                {
                    position.X = GetAlignedPosition().X;
                }

                if (VerticalScrollRequired)
                {
                    position.Y = rect.Y + ((rect.Height - Viewport.Height) / 2);
                }
                else
                {
                    position.Y = GetAlignedPosition().Y;
                }

                SetPosition(position, isPanning: false);

                OnViewportChanged(propertyChange: true, isZooming: true, isPanning: IsInPanMode);
            }
        }

        /// <summary>
        /// Updates only the field and the viewport size, with no notifications. Callers follow it
        /// with CalculateScrollExtents and OnViewportChanged. Example: window width 800 at zoom 2
        /// gives a viewport width of 400.
        /// </summary>
        private bool SetZoom(double zoom)
        {
            if (isZoomDisabled)
            {
                return false;
            }

            zoomLevel = Math.Max(ScrollInfo.MinZoomLevel, Math.Min(zoom, ScrollInfo.MaxZoomLevel));

            viewport.Width = WindowSize.Width / ZoomLevel;
            viewport.Height = WindowSize.Height / ZoomLevel;

            return true;
        }

        private void SetPosition(Point point, bool isPanning)
        {
            // Panning clamps to the scroll range, which can include the viewport's current
            // position. Axes that do not scroll stay where they are.
            if (isPanning)
            {
                if (HorizontalScrollRequired)
                {
                    viewport.X = Math.Max(ScrollLeft, Math.Min(point.X, ScrollRight));
                }

                if (VerticalScrollRequired)
                {
                    viewport.Y = Math.Max(ScrollTop, Math.Min(point.Y, ScrollBottom));
                }
            }
            else
            {
                if (HorizontalScrollRequired || ScrollInfo.UseHostExtentsAs100Zoom)
                {
                    // Keeps the viewport inside the workspace. If the viewport is wider than the
                    // workspace, Math.Max puts it at the workspace's left edge.
                    viewport.X = Math.Max(WorkspaceBounds.Left, Math.Min(point.X, WorkspaceBounds.Right - viewport.Width));
                }
                else
                {
                    // x's value can be utilized if no bounding box check is required
                    viewport.X = point.X;
                }

                if (VerticalScrollRequired || ScrollInfo.UseHostExtentsAs100Zoom)
                {
                    viewport.Y = Math.Max(WorkspaceBounds.Top, Math.Min(point.Y, WorkspaceBounds.Bottom - viewport.Height));
                }
                else
                {
                    // y's value can be utilized if no bounding box check is required
                    viewport.Y = point.Y;
                }
            }
        }

        /// <summary>
        /// Keeps the visible content in place when the extents grow or shrink at the left or top;
        /// a scrolled axis whose far edge is unchanged keeps its position.
        /// </summary>
        private void OnModelExtentsChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The previous extents give the amount the left or top edge moved.
            var oldExtents = extents;

            extents = ScrollInfo.ScrollableExtents;

            margin = ScrollInfo.Margin;

            CalculateScrollExtents();

            Point position = Viewport.TopLeft;

            if (HorizontalScrollRequired)
            {
                if (oldExtents.Right != extents.Right)
                {
                    // Example: the left edge moves from 0 to −50 and the right edge changes too,
                    // so X shifts by −50.
                    position.X = Viewport.X + extents.Left - oldExtents.Left;
                }
            }
            else
            {
                position.X = GetAlignedPosition().X;
            }

            if (VerticalScrollRequired)
            {
                if (oldExtents.Bottom != extents.Bottom)
                {
                    position.Y = Viewport.Y + extents.Top - oldExtents.Top;
                }
            }
            else
            {
                position.Y = GetAlignedPosition().Y;
            }

            SetPosition(position, false);
            // Not zooming and not panning, so the scroll range is recomputed around the new
            // position.
            OnViewportChanged(true, false, false);
        }

        private void OnViewportChanged(bool propertyChange, bool isZooming, bool isPanning)
        {
            if (ZoomLevel.IsCloseTo(0))
            {
                // Note that the viewport will be empty if zoomLevel is too small
                transformToWindow = null;
                transformToContent = null;
            }
            else
            {
                // Window point = (content point − scroll) × zoom. For example, with ScrollX 100
                // and zoom 2, content x 150 maps to window x 100.
                transformToWindow = new TransformGroup
                {
                    Children =
                    {
                        new TranslateTransform(-ScrollX, -ScrollY),
                        new ScaleTransform(ZoomLevel, ZoomLevel)
                    },
                };

                // The inverse maps window points back to content.
                transformToContent = (Transform)TransformToWindow.Inverse;
            }

            // Pure panning keeps the range computed before the drag; every other change recomputes
            // it.
            if (!isPanning || isZooming)
            {
                CalculateScrollExtents();
            }

            // Pan mode is left automatically when nothing can scroll.
            if (IsInPanMode && !IsPanAvailable)
            {
                IsInPanMode = false;
            }

            if (propertyChange)
            {
                RaisePropertyChanged(
                    nameof(ZoomLevel),
                    nameof(ZoomLevelAsString),
                    nameof(ScrollX),
                    nameof(ScrollY),
                    nameof(LargeChangeX),
                    nameof(LargeChangeY),
                    nameof(SmallChangeX),
                    nameof(SmallChangeY),
                    nameof(ScrollLeft),
                    nameof(ScrollRight),
                    nameof(ScrollTop),
                    nameof(ScrollBottom),
                    nameof(HorizontalScrollRequired),
                    nameof(VerticalScrollRequired),
                    nameof(IsPanAvailable),
                    nameof(ThumbWidth),
                    nameof(ThumbHeight),
                    nameof(Viewport),
                    nameof(TransformToContent),
                    nameof(TransformToWindow));

                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void CalculateScrollExtents()
        {
            var bounds = WorkspaceBounds;

            // An axis the viewport fully covers gets a 0..0 range. Otherwise the range spans the
            // union of workspace and viewport, so an out-of-bounds viewport stays reachable.
            // Example: bounds 0..1000 and viewport at −50, width 200 give a range of −50..800.
            if (Viewport.Width >= bounds.Width)
            {
                ScrollLeft = ScrollRight = 0;
            }
            else
            {
                ScrollLeft = Math.Min(bounds.Left, Viewport.Left);
                ScrollRight = Math.Max(bounds.Right, Viewport.Right) - (Viewport.Width);
            }

            if (Viewport.Height >= bounds.Height)
            {
                ScrollTop = ScrollBottom = 0;
            }
            else
            {
                ScrollTop = Math.Min(bounds.Top, Viewport.Top);
                ScrollBottom = Math.Max(bounds.Bottom, Viewport.Bottom) - (Viewport.Height);
            }
        }

        private void SetInitialViewport()
        {
            switch (ScrollInfo.InitialZoom)
            {
                case InitialZoomMode.Zoom100:
                    // The result is ignored; with zoom disabled, the viewport keeps its previous
                    // size.
                    SetZoom(1);
                    OnViewportChanged(propertyChange: true, isZooming: true, isPanning: false);

                    // Alignment is applied on a later dispatcher pass, after the notifications
                    // above have gone out.
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() =>
                    {
                        SetPosition(GetAlignedPosition(), false);
                        OnViewportChanged(propertyChange: true, isZooming: false, isPanning: false);
                    });
                    break;
                case InitialZoomMode.ZoomToFit:
                    ZoomToFit(double.PositiveInfinity);
                    break;
                case InitialZoomMode.ZoomToFitMax100:
                    // Fits the content but never zooms above 100 %. Any mode not listed leaves the
                    // viewport unchanged.
                    ZoomToFit(1);
                    break;
            }
        }

        private Point GetAlignedPosition()
        {
            // Left or right align the viewport to that workspace edge; any other alignment centres
            // it. Example: workspace 0..1000 with viewport width 400 gives 300, and width 1200
            // gives −100, centring the content in a larger window.
            var x = ScrollInfo.HorizontalContentAlignment switch
            {
                HorizontalAlignment.Left => WorkspaceBounds.Left,
                HorizontalAlignment.Right => WorkspaceBounds.Right - Viewport.Width,
                _ => WorkspaceBounds.Left + ((WorkspaceBounds.Width - Viewport.Width) / 2),
            };

            var y = ScrollInfo.VerticalContentAlignment switch
            {
                VerticalAlignment.Top => WorkspaceBounds.Top,
                VerticalAlignment.Bottom => WorkspaceBounds.Bottom - Viewport.Height,
                _ => WorkspaceBounds.Top + ((WorkspaceBounds.Height - Viewport.Height) / 2),
            };

            return new Point(x, y);
        }
    }
}
