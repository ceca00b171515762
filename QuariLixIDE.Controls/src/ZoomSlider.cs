namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Automation.Peers;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;

    /// <summary>
    /// Allows a user to select from a range of values by moving a Thumb control along a track. 
    /// The Slider orients horizontally where the Thumb control can be dragged along lengthwise.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class ZoomSlider : RangeBase
    {
        /// <summary>
        /// Identifies the <see cref="Median"/> property.
        /// </summary>
        public static readonly DependencyProperty MedianProperty = DependencyProperty.Register(
            "Median",
            typeof(double),
            typeof(ZoomSlider),
            new FrameworkPropertyMetadata(1.0d, null, OnCoerceMedian),
            OnValidateMedian);

        /// <summary>
        /// Identifies the <see cref="IsLowerLogarithmic"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsLowerLogarithmicProperty =
            ZoomTrack.IsLowerLogarithmicProperty.AddOwner(typeof(ZoomSlider));

        /// <summary>
        /// Identifies the <see cref="IsUpperLogarithmic"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsUpperLogarithmicProperty =
            ZoomTrack.IsUpperLogarithmicProperty.AddOwner(typeof(ZoomSlider));

        /// <summary>
        /// Identifies the <see cref="LogarithmBase"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty LogarithmBaseProperty =
            ZoomTrack.LogarithmBaseProperty.AddOwner(typeof(ZoomSlider));

        /// <summary>
        /// Identifies the <see cref="NotchOffset"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty NotchOffsetProperty =
            ZoomTrack.NotchOffsetProperty.AddOwner(typeof(ZoomSlider));

        /// <summary>
        /// Identifies the <see cref="NotchSize"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty NotchSizeProperty =
            ZoomTrack.NotchSizeProperty.AddOwner(typeof(ZoomSlider));

        /// <summary>A RoutedCommand for decreasing the value of the ZoomSlider.</summary>
        private static readonly RoutedCommand decreaseCommand;

        /// <summary>A RoutedCommand for increasing the value of the ZoomSlider.</summary>
        private static readonly RoutedCommand increaseCommand;

        /// <summary>
        /// Initializes static members of the <see cref="ZoomSlider"/> class.
        /// </summary>
        static ZoomSlider()
        {
            // This OverrideMetadata call tells the system that this element wants to provide a style that is different than its base class.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ZoomSlider), new FrameworkPropertyMetadata(typeof(ZoomSlider)));

            // Set common properties for all logarithmic types.
            MinimumProperty.OverrideMetadata(typeof(ZoomSlider), new FrameworkPropertyMetadata(0.1d, FrameworkPropertyMetadataOptions.AffectsMeasure));
            // Together with Minimum 0.1 and Maximum 50, the default Value of 1.0 equals the
            // default Median of 1.0, so a new slider starts with the thumb on the notch.
            MaximumProperty.OverrideMetadata(typeof(ZoomSlider), new FrameworkPropertyMetadata(50.0d, FrameworkPropertyMetadataOptions.AffectsMeasure));
            ValueProperty.OverrideMetadata(typeof(ZoomSlider), new FrameworkPropertyMetadata(1.0d, FrameworkPropertyMetadataOptions.AffectsMeasure));

            // Register a handlers for the two slider commands.
            decreaseCommand = new RoutedCommand("Decrease", typeof(ZoomSlider));
            // Both commands must be created before the bindings below, because the Decrease and
            // Increase properties only return these fields.
            increaseCommand = new RoutedCommand("Increase", typeof(ZoomSlider));
            // Class bindings apply to every ZoomSlider, so each handler gets the slider as sender.
            CommandManager.RegisterClassCommandBinding(typeof(ZoomSlider), new CommandBinding(Decrease, OnDecreaseCommand));
            CommandManager.RegisterClassCommandBinding(typeof(ZoomSlider), new CommandBinding(Increase, OnIncreaseCommand));

            // Listen for event sent by the Thumb.
            EventManager.RegisterClassHandler(typeof(ZoomSlider), Thumb.DragDeltaEvent, new DragDeltaEventHandler(OnThumbDragDelta));
        }

        /// <summary>Decrease command instance.</summary>
        public static RoutedCommand Decrease
        {
            get { return decreaseCommand; }
        }

        /// <summary>Increase command instance.</summary>
        public static RoutedCommand Increase
        {
            get { return increaseCommand; }
        }

        /// <summary>
        /// Gets or sets the value at the half way mark of the slider.
        /// </summary>
        /// <value>Value at the half way mark of the slider.</value>
        public double Median
        {
            get { return (double)GetValue(MedianProperty); }
            set { SetValue(MedianProperty, value); }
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
        /// Gets the track.
        /// </summary>
        /// <value>The track.</value>
        private ZoomTrack Track { get; set; }

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate"/>. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Track stays null when the template has no ZoomTrack named PART_Track. In that case
            // clicks and drags do nothing.
            Track = GetTemplateChild("PART_Track") as ZoomTrack;
        }

        /// <summary>
        /// Called when the <see cref="System.Windows.Controls.Slider.Minimum"/> property has changed.
        /// </summary>
        /// <param name="oldMinimum">The old <see cref="System.Windows.Controls.Slider.Minimum"/> value.</param>
        /// <param name="newMinimum">The new <see cref="System.Windows.Controls.Slider.Minimum"/> value.</param>
        protected override void OnMinimumChanged(double oldMinimum, double newMinimum)
        {
            // Median is coerced back into [Minimum, Maximum] before the base handler runs. For
            // example, raising Minimum to 2 while Median is 1 makes Median 2.
            CoerceValue(MedianProperty);
            base.OnMinimumChanged(oldMinimum, newMinimum);
        }

        /// <summary>
        /// Called when the <see cref="System.Windows.Controls.Slider.Maximum"/> property has changed.
        /// </summary>
        /// <param name="oldMaximum">The old <see cref="System.Windows.Controls.Slider.Maximum"/> value.</param>
        /// <param name="newMaximum">The new <see cref="System.Windows.Controls.Slider.Maximum"/> value.</param>
        protected override void OnMaximumChanged(double oldMaximum, double newMaximum)
        {
            // Lowering Maximum below Median likewise pulls Median down to the new Maximum.
            CoerceValue(MedianProperty);
            base.OnMaximumChanged(oldMaximum, newMaximum);
        }

        /// <summary>
        /// Invoked when an unhandled System.Windows.Input.Mouse.PreviewMouseLeftButtonDown
        /// routed event is raised on this element. Implement this method to add class handling
        /// for this event.
        /// </summary>
        /// <param name="e">The System.Windows.Input.MouseButtonEventArgs that contains the event data.</param>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // A click on the track away from the thumb jumps the value to that point. Clicks on
            // the thumb itself fall through, so the thumb can start a drag.
            if (Track != null && Track.Thumb != null && !Track.Thumb.IsMouseOver)
            {
                // A zero-length track part can make the division in the track give NaN or
                // infinity. Such results are dropped, not assigned.
                double val = Track.ValueFromPoint(e.MouseDevice.GetPosition(Track));
                if (IsFiniteDouble(val))
                {
                    UpdateValue(val);
                }

                // The click is marked handled whenever it missed the thumb, even when no value was
                // assigned.
                e.Handled = true;
            }

            base.OnPreviewMouseLeftButtonDown(e);
        }

        /// <summary>
        /// Creates AutomationPeer (<see cref="System.Windows.Automation.Peers.UIElementAutomationPeer"/>)
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new ZoomSliderAutomationPeer(this);
        }

        /// <summary>
        /// Handler for the Decrease command.  This will decrease the value of the target slider.
        /// </summary>
        /// <param name="sender">Target object for command.</param>
        /// <param name="e">Argument for command execution.</param>
        private static void OnDecreaseCommand(object sender, ExecutedRoutedEventArgs e)
        {
            ZoomSlider zoomSlider = sender as ZoomSlider;
            if (zoomSlider != null)
            {
                // The step depends on which side of Median the value is on. Above Median it is
                // LargeChange; at or below Median it is SmallChange. For example, with Median 1,
                // SmallChange 0.1 and LargeChange 1, decreasing from 1 gives 0.9.
                zoomSlider.UpdateValue(zoomSlider.Value -
                    (zoomSlider.Value > zoomSlider.Median
                    ? zoomSlider.LargeChange
                    : zoomSlider.SmallChange));
            }
        }

        /// <summary>
        /// Handler for the Increase command.  This will increase the value of the target slider.
        /// </summary>
        /// <param name="sender">Target object for command.</param>
        /// <param name="e">Argument for command execution.</param>
        private static void OnIncreaseCommand(object sender, ExecutedRoutedEventArgs e)
        {
            ZoomSlider zoomSlider = sender as ZoomSlider;
            if (zoomSlider != null)
            {
                // Increase uses >=, so at Median the step is LargeChange. With the same numbers,
                // increasing from 1 gives 2, but decreasing from 2 lands on 1 only because 2 is
                // above Median.
                zoomSlider.UpdateValue(zoomSlider.Value +
                    (zoomSlider.Value >= zoomSlider.Median
                    ? zoomSlider.LargeChange
                    : zoomSlider.SmallChange));
            }
        }

        /// <summary>
        /// Handler for the ThumbDrag event.  This will update the value of the target slider.
        /// </summary>
        /// <param name="sender">Target object for command.</param>
        /// <param name="e">Argument for command execution.</param>
        private static void OnThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            ((ZoomSlider)sender).OnThumbDragDelta(e);
        }

        /// <summary>
        /// Coerces the <see cref="Median"/> property into the range of the slider.
        /// </summary>
        /// <param name="d">The dependency object.</param>
        /// <param name="value">The value of the <see cref="Median"/> property to coerce.</param>
        private static object OnCoerceMedian(DependencyObject d, object value)
        {
            // This runs when Median is set and again whenever Minimum or Maximum changes.
            ZoomSlider slider = (ZoomSlider)d;
            double val = (double)value;

            double minimum = slider.Minimum;
            if (val < minimum)
            {
                return minimum;
            }

            double maximum = slider.Maximum;
            if (val > maximum)
            {
                return maximum;
            }

            // The original boxed value is returned unchanged when it is already in range.
            return value;
        }

        /// <summary>
        /// Handles value validation for dependency property.
        /// </summary>
        private static bool OnValidateMedian(object value)
        {
            // NaN and infinities fail validation, so WPF rejects them when Median is set.
            return IsFiniteDouble((double)value);
        }

        /// <summary>
        /// Checks whether double value is finite.
        /// </summary>
        private static bool IsFiniteDouble(double doubleValue)
        {
            return !double.IsNaN(doubleValue) && !double.IsInfinity(doubleValue);
        }

        /// <summary>
        /// Handles Thumb's drag.
        /// </summary>
        private void OnThumbDragDelta(DragDeltaEventArgs e)
        {
            Thumb thumb = e.OriginalSource as Thumb;
            // Only drags from the thumb hosted by the template track move the value. Drags from
            // any other thumb inside the slider are ignored.
            if (Track != null && thumb == Track.Thumb)
            {
                // The drag delta is relative to the thumb centre recorded at the last arrange, not
                // to the mouse start.
                double val = Track.ValueFromDistance(e.HorizontalChange, e.VerticalChange);
                if (IsFiniteDouble(val))
                {
                    UpdateValue(val);
                }
            }
        }

        /// <summary>Update slider's Value.</summary>
        private void UpdateValue(double value)
        {
            // The value is clamped to [Minimum, Maximum] before it is assigned. The comparison
            // uses the unclamped value, so an out-of-range request still writes the clamped bound.
            if (Value != value)
            {
                Value = Math.Max(Minimum, Math.Min(value, Maximum));
            }
        }

        /// <summary>
        /// Automation peer for a <see cref="ZoomSlider"/>.
        /// </summary>
        private sealed class ZoomSliderAutomationPeer : RangeBaseAutomationPeer
        {
            /// <summary>
            /// Initializes a new instance of the ZoomSliderAutomationPeer class.
            /// </summary>
            /// <param name="owner">
            /// The parent <see cref="System.Windows.Controls.Slider"/> to create peer
            /// for.
            /// </param>
            public ZoomSliderAutomationPeer(ZoomSlider owner)
                : base(owner)
            {
            }

            /// <summary>
            /// Gets the name of the class for the owning <see cref="ZoomSlider"/>.
            /// </summary>
            /// <returns>The string "Slider", which is the class name.</returns>
            protected override string GetClassNameCore()
            {
                // Reporting "Slider" lets automation clients treat this control like a standard
                // slider.
                return "Slider";
            }

            /// <summary>
            /// Get the control type for UiaCore (<see cref="System.Windows.Automation.Peers.AutomationControlType"/>)
            /// </summary>
            protected override AutomationControlType GetAutomationControlTypeCore()
            {
                return AutomationControlType.Slider;
            }

            /// <summary>
            /// Gets the point on the <see cref="ZoomSlider"/> that can be clicked.
            /// </summary>
            /// <returns>
            /// The point on the <see cref="ZoomSlider"/> that can be clicked.
            /// </returns>
            protected override Point GetClickablePointCore()
            {
                // A point with NaN coordinates tells automation there is no clickable point.
                return new Point(double.NaN, double.NaN);
            }
        }
    }
}
