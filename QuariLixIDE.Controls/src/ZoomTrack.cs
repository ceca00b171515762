namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;

    /// <summary>
    /// Provides the behavior of the <see cref="ZoomSlider"/> control.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class ZoomTrack : FrameworkElement
    {
        /// <summary>
        /// Identifies the <see cref="Minimum"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty = Track.MinimumProperty.AddOwner(
            typeof(ZoomTrack),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// Identifies the <see cref="Median"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty MedianProperty = DependencyProperty.Register(
            "Median",
            typeof(double),
            typeof(ZoomTrack),
            new FrameworkPropertyMetadata(0.5, FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// Identifies the <see cref="Maximum"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty = Track.MaximumProperty.AddOwner(
            typeof(ZoomTrack),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// Identifies the <see cref="Value"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = Track.ValueProperty.AddOwner(
            typeof(ZoomTrack),
            new FrameworkPropertyMetadata(0.5, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Identifies the <see cref="IsLowerLogarithmic"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsLowerLogarithmicProperty = DependencyProperty.Register(
            "IsLowerLogarithmic",
            typeof(bool),
            typeof(ZoomTrack),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// Identifies the <see cref="IsUpperLogarithmic"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsUpperLogarithmicProperty = DependencyProperty.Register(
            "IsUpperLogarithmic",
            typeof(bool),
            typeof(ZoomTrack),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// Identifies the <see cref="LogarithmBase"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty LogarithmBaseProperty = DependencyProperty.Register(
            "LogarithmBase",
            typeof(double),
            typeof(ZoomTrack),
            new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsArrange),
            ValidateLogarithmBase);

        /// <summary>
        /// Identifies the <see cref="NotchOffset"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty NotchOffsetProperty = DependencyProperty.Register(
            "NotchOffset",
            typeof(double),
            typeof(ZoomTrack),
            new FrameworkPropertyMetadata(0.5, FrameworkPropertyMetadataOptions.AffectsArrange, null, CoerceNotchOffset));

        /// <summary>
        /// Identifies the <see cref="NotchSize"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty NotchSizeProperty =
            DependencyProperty.Register("NotchSize", typeof(double), typeof(ZoomTrack), new FrameworkPropertyMetadata(7.5));

        /// <summary>
        /// Identifies the <see cref="ThumbRelativePosition"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ThumbRelativePositionProperty;

        /// <summary>
        /// Identifies the <see cref="Orientation"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty = Track.OrientationProperty.AddOwner(
            typeof(ZoomTrack),
            new FrameworkPropertyMetadata(System.Windows.Controls.Orientation.Horizontal, FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// Identifies the <see cref="ThumbRelativePosition"/> dependency property key.
        /// </summary>
        /// <remarks>
        /// ThumbRelativePosition indicates the position of the <see cref="Thumb"/>
        /// in a range between 0.0 and 1.0. Where 0.0 is the closest to origin 1.0
        /// is farthest.
        /// </remarks>
        private static readonly DependencyPropertyKey thumbRelativePositionKey;

        /// <summary>
        /// The thumb hosted by the track.
        /// </summary>
        private Thumb thumb;

        /// <summary>
        /// Initializes static members of the <see cref="ZoomTrack"/> class.
        /// </summary>
        static ZoomTrack()
        {
            // The key is private, so only the track itself can write ThumbRelativePosition.
            // Everyone else sees the public read-only property.
            thumbRelativePositionKey = DependencyProperty.RegisterReadOnly(
                "ThumbRelativePosition",
                typeof(double),
                typeof(ZoomTrack),
                new FrameworkPropertyMetadata(0.0));

            ThumbRelativePositionProperty = thumbRelativePositionKey.DependencyProperty;
        }

        /// <summary>
        /// Gets or sets the minimum value of the track.
        /// </summary>
        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        /// <summary>
        /// Gets or sets the value at the half way mark of the track.
        /// </summary>
        /// <value>Value at the half way mark of the track.</value>
        public double Median
        {
            get { return (double)GetValue(MedianProperty); }
            set { SetValue(MedianProperty, value); }
        }

        /// <summary>
        /// Gets or sets the maximum value of the track.
        /// </summary>
        /// <value>The maximum value of the track.</value>
        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        /// <summary>
        /// Gets or sets the value of the track.
        /// </summary>
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the lower part of the track is logarithmic.
        /// </summary>
        public bool IsLowerLogarithmic
        {
            get { return (bool)GetValue(IsLowerLogarithmicProperty); }
            set { SetValue(IsLowerLogarithmicProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the upper part of the track is logarithmic.
        /// </summary>
        public bool IsUpperLogarithmic
        {
            get { return (bool)GetValue(IsUpperLogarithmicProperty); }
            set { SetValue(IsUpperLogarithmicProperty, value); }
        }

        /// <summary> 
        /// Gets or sets the base to be used when the track is logarithmic.
        /// </summary>
        public double LogarithmBase
        {
            get { return (double)GetValue(LogarithmBaseProperty); }
            set { SetValue(LogarithmBaseProperty, value); }
        }

        /// <summary>
        /// Gets or sets value specifying the position of the notch in relation to the track.
        /// </summary>
        /// <value>
        /// Default value is 0.5 which means that notch is in the middle of the track.
        /// Value of 0 means that notch is positioned at the far end (top or right end).
        /// Value of 1 means that notch is positioned at the other far end (bottom or left end).
        /// </value>
        public double NotchOffset
        {
            get { return (double)GetValue(NotchOffsetProperty); }
            set { SetValue(NotchOffsetProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating the notch detection distance in pixels.
        /// </summary>
        public double NotchSize
        {
            get { return (double)GetValue(NotchSizeProperty); }
            set { SetValue(NotchSizeProperty, value); }
        }

        /// <summary>
        /// Gets the position of the Thumb in a range between 0.0 and 1.0.
        /// </summary>
        public double ThumbRelativePosition
        {
            get { return (double)GetValue(ThumbRelativePositionProperty); }
            private set { SetValue(thumbRelativePositionKey, value); }
        }

        /// <summary>
        /// Gets or sets the Orientation of the Track.
        /// </summary>
        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        /// <summary>
        /// Gets or sets the thumb.
        /// </summary>
        /// <value>The thumb.</value>
        public Thumb Thumb
        {
            get
            {
                return thumb;
            }

            set
            {
                // The old thumb leaves the visual tree before the new one is added. Measure and
                // arrange then rerun so the new thumb gets placed.
                if (thumb != value)
                {
                    if (thumb != null)
                    {
                        RemoveVisualChild(thumb);
                    }

                    thumb = value;
                    AddVisualChild(thumb);
                    InvalidateMeasure();
                    InvalidateArrange();
                }
            }
        }

        /// <summary>
        /// To create an instance and become a parent visual in the visual tree, a class must override the VisualChildrenCount property and GetVisualChild(Int32), and provide its own storage for a collection of child visuals.
        /// Gets the number of visual child elements within this element.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get
            {
                // The track has at most one visual child, the thumb, and GetVisualChild returns it
                // for index 0.
                return thumb == null ? 0 : 1;
            }
        }

        /// <summary>
        /// Gets or sets the length of the lower part of the track.
        /// </summary>
        private double LowerTrackLength { get; set; }

        /// <summary>
        /// Gets or sets the length of the upper part of the Track.
        /// </summary>
        private double UpperTrackLength { get; set; }

        /// <summary>
        /// Gets or sets the thumb center offset.
        /// </summary>
        private double ThumbCenterOffset { get; set; }

        /// <summary>
        /// Determines value corresponding to location represented by distance from Thumb's center
        /// caused by mouse drag.
        /// </summary>
        public double ValueFromDistance(double horizontal, double vertical)
        {
            // The drag offset is turned into an absolute point by adding it to the thumb centre.
            // Both axes get the same offset, and only the one matching Orientation is read.
            return ValueFromPoint(new Point(ThumbCenterOffset + horizontal, ThumbCenterOffset + vertical));
        }

        /// <summary>
        /// Determines value corresponding to location.
        /// </summary>
        public double ValueFromPoint(Point pt)
        {
            double val = Orientation == Orientation.Horizontal
                ? ValueFromPointHorizontal(pt.X)
                : ValueFromPointVertical(pt.Y);
            // Results are clamped, so a point past either end of the track gives Minimum or
            // Maximum.
            return Math.Max(Minimum, Math.Min(val, Maximum));
        }

        /// <summary>
        /// When overridden in a derived class, measures the size in layout required for child elements and determines a size for the <see cref="T:System.Windows.FrameworkElement"/>-derived class.
        /// Determines the desired size according to the passed in constraints.
        /// </summary>
        /// <param name="availableSize">The available size that parent element can give to the child. May be infinity (when parent element will be sized to content) or maximum possible size element can occupy.</param>
        protected override Size MeasureOverride(Size availableSize)
        {
            if (Thumb == null)
            {
                return new Size(0, 0);
            }
            else
            {
                Thumb.Measure(availableSize);
                return Thumb.DesiredSize;
            }
        }

        /// <summary>
        /// When overridden in a derived class, positions child elements and determines a size for a <see cref="T:System.Windows.FrameworkElement"/> derived class.
        /// Arranges the elements
        /// </summary>
        /// <param name="arrangeSize">Size that this object assumes to position the children.</param>
        protected override Size ArrangeOverride(Size arrangeSize)
        {
            if (Thumb == null)
            {
                return arrangeSize;
            }

            return Orientation == Orientation.Vertical
                ? ArrangeVertical(arrangeSize)
                : ArrangeHorizontal(arrangeSize);
        }

        /// <summary>
        /// Overrides <see cref="M:System.Windows.Media.Visual.GetVisualChild(System.Int32)" />, and returns a child at the specified index from a collection of child elements.
        /// </summary>
        /// <param name="index">The zero-based index of the requested child element in the collection.</param>
        protected override Visual GetVisualChild(int index)
        {
            return thumb;
        }

        /// <summary>
        /// Validates the logarithm base.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True for valid logarithm base; false otherwise.</returns>
        private static bool ValidateLogarithmBase(object value)
        {
            // A logarithm needs a positive base other than 1. Base 1 would make Math.Log divide by
            // zero, so 1, 0, negatives, NaN and positive infinity are all rejected.
            double dvalue = (double)value;

            // Value must be positive number except 1.0.
            return (dvalue > 0.0 && dvalue < 1.0) || (dvalue > 1.0 && !double.IsPositiveInfinity(dvalue));
        }

        /// <summary>
        /// Coerces notch offset to value in range [0, 1].
        /// </summary>
        private static object CoerceNotchOffset(DependencyObject d, object basevalue)
        {
            // The offset is clamped into [0, 1]. For example, 1.5 becomes 1 and -0.2 becomes 0.
            return Math.Max(0.0, Math.Min((double)basevalue, 1.0));
        }

        /// <summary> Determines value corresponding to horizontally specified location. </summary>
        private double ValueFromPointHorizontal(double point)
        {
            // On a horizontal track the notch sits at Width * NotchOffset, and the lower part lies
            // to its left. For example, with Width 200 and offset 0.5, the notch is at 100, and
            // any point within 7.5 pixels (the default NotchSize) snaps to Median.
            double start = RenderSize.Width * NotchOffset;
            if (Math.Abs(point - start) < NotchSize)
            {
                return Median;
            }
            else if (point < start)
            {
                return ValueFromOffsetLower(start - point);
            }
            else
            {
                return ValueFromOffsetUpper(point - start);
            }
        }

        /// <summary> Determines value corresponding to vertically specified location. </summary>
        private double ValueFromPointVertical(double point)
        {
            // On a vertical track the notch is measured from the bottom, so a larger y means a
            // lower value.
            double start = RenderSize.Height * (1 - NotchOffset);
            if (Math.Abs(point - start) < NotchSize)
            {
                return Median;
            }
            else if (point > start)
            {
                return ValueFromOffsetLower(point - start);
            }
            else
            {
                return ValueFromOffsetUpper(start - point);
            }
        }

        /// <summary> Determines value from position in lower part of the track. </summary>
        private double ValueFromOffsetLower(double offset)
        {
            if (IsLowerLogarithmic)
            {
                // Log mode needs Minimum and Median greater than zero, and interpolates linearly
                // in log space. For example, with base 2, Minimum 0.25 and Median 1, lmin is -2
                // and lmed is 0; halfway along the lower part gives lval -1, which is 0.5.
                double lmin = Math.Log(Minimum, LogarithmBase);
                double lmed = Math.Log(Median, LogarithmBase);
                double lval = lmed - (offset * (lmed - lmin) / LowerTrackLength);
                return Math.Pow(LogarithmBase, lval);
            }
            else
            {
                // Linear interpolation between Median and Minimum. For example, with Median 1 and
                // Minimum 0.1, halfway gives 0.55.
                return Median - (offset * (Median - Minimum) / LowerTrackLength);
            }
        }

        /// <summary> Determines value from position in upper part of the track. </summary>
        private double ValueFromOffsetUpper(double offset)
        {
            if (IsUpperLogarithmic)
            {
                // Log mode needs Maximum and Median greater than zero. For example, with base 2,
                // Median 1 and Maximum 4, halfway along the upper part gives lval 1, which is 2.
                double lmax = Math.Log(Maximum, LogarithmBase);
                double lmed = Math.Log(Median, LogarithmBase);
                double lval = lmed + (offset * (lmax - lmed) / UpperTrackLength);
                return Math.Pow(LogarithmBase, lval);
            }
            else
            {
                // Linear interpolation between Median and Maximum. For example, with Median 1 and
                // Maximum 50, halfway gives 25.5.
                return Median + (offset * (Maximum - Median) / UpperTrackLength);
            }
        }

        /// <summary> Places the Thumb horizontaly. </summary>
        private Size ArrangeHorizontal(Size arrangeSize)
        {
            // Clamp the thumb width so that it can fit in the available size.
            double thumbWidth = Thumb.DesiredSize.Width;
            // Thumb width is kept within [0, arrange width], and a NaN width takes the full width.
            if (thumbWidth < 0)
            {
                thumbWidth = 0;
            }
            else if (thumbWidth > arrangeSize.Width || double.IsNaN(thumbWidth))
            {
                thumbWidth = arrangeSize.Width;
            }

            // The track lengths leave out the thumb width so the thumb never runs past the end.
            // For example, with width 210, thumb 10 and offset 0.5, each part is 100.
            LowerTrackLength = (arrangeSize.Width - thumbWidth) * NotchOffset;
            UpperTrackLength = (arrangeSize.Width - thumbWidth) * (1.0 - NotchOffset);

            double tposition;
            // A value equal to Median puts the thumb at the end of the lower part, which is the
            // notch.
            if (Value <= Median)
            {
                // Thumb is in lower part of the track.
                tposition = LowerTrackLength * CalcLowerOffset();
            }
            else
            {
                // Thumb is in upper part of the track.
                tposition = LowerTrackLength + (UpperTrackLength * CalcUpperOffset());
            }

            // At this= moment we have all the parameters we need and everything is validated.
            Thumb.Arrange(new Rect(tposition, 0, thumbWidth, arrangeSize.Height));
            // This centre is the base that the next drag delta is added to in ValueFromDistance.
            ThumbCenterOffset = tposition + (thumbWidth * 0.5);
            // The position is a fraction of the usable length, from 0 to 1. A zero usable length
            // makes it NaN.
            ThumbRelativePosition = tposition / (LowerTrackLength + UpperTrackLength);
            return arrangeSize;
        }

        /// <summary> Places the Thumb verticaly. </summary>
        private Size ArrangeVertical(Size arrangeSize)
        {
            // Clamp the thumb height so that it can fit in the available size.
            double thumbHeight = Thumb.DesiredSize.Height;
            if (thumbHeight < 0)
            {
                thumbHeight = 0;
            }
            else if (thumbHeight > arrangeSize.Height || double.IsNaN(thumbHeight))
            {
                thumbHeight = arrangeSize.Height;
            }

            LowerTrackLength = (arrangeSize.Height - thumbHeight) * NotchOffset;
            UpperTrackLength = (arrangeSize.Height - thumbHeight) * (1.0 - NotchOffset);

            double tposition;
            // In vertical layout the upper part is drawn first, at the top, so the lower part
            // starts after UpperTrackLength and its fraction is inverted.
            if (Value <= Median)
            {
                // Thumb is in lower part of the track.
                tposition = UpperTrackLength + (LowerTrackLength * (1.0 - CalcLowerOffset()));
            }
            else
            {
                // Thumb is in upper part of the track.
                tposition = UpperTrackLength * (1.0 - CalcUpperOffset());
            }

            // At this= moment we have all the parameters we need and everything is validated.
            Thumb.Arrange(new Rect(0, tposition, arrangeSize.Width, thumbHeight));
            // This centre is the base that the next vertical drag delta is added to.
            ThumbCenterOffset = tposition + (thumbHeight * 0.5);
            ThumbRelativePosition = tposition / (LowerTrackLength + UpperTrackLength);
            return arrangeSize;
        }

        /// <summary> Calculates Lower Offset value. </summary>
        private double CalcLowerOffset()
        {
            if (IsLowerLogarithmic)
            {
                double min = Math.Log(Minimum, LogarithmBase);
                double median = Math.Log(Median, LogarithmBase);
                double value = Math.Log(Value, LogarithmBase);
                // This gives the value's fraction, from 0 to 1, through the lower part in log
                // space.
                return (value - min) / (median - min);
            }
            else
            {
                // For example, with Minimum 0.1, Median 1 and Value 0.55, the fraction is 0.5.
                return (Value - Minimum) / (Median - Minimum);
            }
        }

        /// <summary> Calculates Upper Offset value. </summary>
        private double CalcUpperOffset()
        {
            if (IsUpperLogarithmic)
            {
                double max = Math.Log(Maximum, LogarithmBase);
                double median = Math.Log(Median, LogarithmBase);
                double value = Math.Log(Value, LogarithmBase);
                return (value - median) / (max - median);
            }
            else
            {
                // For example, with Median 1, Maximum 50 and Value 25.5, the fraction is 0.5.
                return (Value - Median) / (Maximum - Median);
            }
        }
    }
}
