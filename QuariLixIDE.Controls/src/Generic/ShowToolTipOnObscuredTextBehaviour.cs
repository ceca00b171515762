namespace JaldeMex.ValraRio.Controls.Generic
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interactivity;

    /// <summary>
    /// This Behavior when added to a text based UI control will check if the text is obscured due to the UI control
    /// being too small and if so will add a tooltip that shows the full text contents of the control when the mouse is
    /// hovering over it.
    /// </summary>
    /// <remarks>
    /// Behaviours are used because then it does not matter what control is using the event to trigger checking the
    /// tooltip.
    /// </remarks>
    public class ShowToolTipOnObscuredTextBehaviour : Behavior<FrameworkElement>
    {
        /// <inheritdoc />
        /// <summary>
        /// Sets a listen for when the mouse is over the control.
        /// </summary>
        /// <remarks>
        /// The mouse is the recommended way to trigger checking the showing the tooltips because then it will only need to occur as
        /// needed. Because using another form of event would have to either listen for when the control was resized
        /// and then if the control is very large will of had to calculate the text size for ever pixel column when
        /// resizing. Also a startup event was considered but there is no event from the Control itself for when it is first
        /// initialised or where multiple events across different controls need to be listened to, this has not worked in the past
        /// for example in GraphicsEditor the Breadcrumbs appear after the selected object info panel is shown leading to
        /// a move event that is not consistent and there are differing events with different behaviours from the controls
        /// that are related e.g. the StackControl around the Breadcrumbs does not have a resize event that occurs after the
        /// move event only an Unloaded & Loaded event but this is inconsistent with the way the WPF layout manager works.
        /// </remarks>
        protected override void OnAttached()
        {
            base.OnAttached();
            // Only MouseEnter is hooked. The tooltip reflects the size and text at the moment the
            // pointer arrives, and later changes show up on the next entry.
            this.AssociatedObject.MouseEnter += this.AssociatedObjectOnMouseEnter;
        }

        /// <inheritdoc />
        /// <summary>
        /// Breaks the listen for when the mouse is over the control.
        /// </summary>
        protected override void OnDetaching()
        {
            base.OnDetaching();
            // Unhooking stops the behaviour from updating a control it has been removed from.
            this.AssociatedObject.MouseEnter -= this.AssociatedObjectOnMouseEnter;
        }

        private void AssociatedObjectOnMouseEnter(object sender, MouseEventArgs mouseEventArgs)
        {
            this.UpdateToolTipVisibility();
        }

        private void UpdateToolTipVisibility()
        {
            bool isTextObscured;
            switch (this.AssociatedObject)
            {
                case TextBlock textBlock:
                    // A TextBlock counts as obscured only when its desired width differs from its
                    // actual width by more than 0.1 and is the smaller of the two. For example,
                    // desired 120 and actual 120.05 is not obscured.
                    isTextObscured = Math.Abs(this.AssociatedObject.DesiredSize.Width
                                              - this.AssociatedObject.ActualWidth) > 0.1
                                     && this.AssociatedObject.DesiredSize.Width < this.AssociatedObject.ActualWidth;
                    this.SetToolTip(textBlock.Text, isTextObscured);
                    break;

                case TextBox textBox:
                    // A TextBox counts as obscured when its desired and actual widths are within 1
                    // of each other, or when its text holds a new line. For example, desired 200
                    // and actual 200.5 shows the tooltip.
                    isTextObscured = Math.Abs(this.AssociatedObject.DesiredSize.Width
                                              - this.AssociatedObject.ActualWidth) < 1
                                     || textBox.Text.Contains(Environment.NewLine);
                    this.SetToolTip(textBox.Text, isTextObscured);
                    break;

                case ComboBox comboBox:
                    // A ComboBox uses the same within-1 width test as TextBox, but without the
                    // new-line check.
                    isTextObscured = Math.Abs(this.AssociatedObject.DesiredSize.Width
                                              - this.AssociatedObject.ActualWidth) < 1;
                    this.SetToolTip(comboBox.Text, isTextObscured);
                    break;

                default:
                    // Any other element type loses its tooltip, including one set in markup.
                    this.AssociatedObject.ToolTip = null;
                    break;
            }
        }

        private void SetToolTip(string text, bool isTextObscured)
        {
            var limitToolTipToObscuredText = isTextObscured;
            // A string tooltip that is empty or whitespace suppresses the text tooltip. A null or
            // non-string tooltip leaves the decision to isTextObscured alone.
            switch (this.AssociatedObject.ToolTip)
            {
                case string customToolTipText:
                    limitToolTipToObscuredText = isTextObscured && !string.IsNullOrWhiteSpace(customToolTipText);
                    break;
            }

            // When shown, the control's own text replaces any existing tooltip.
            this.AssociatedObject.ToolTip = limitToolTipToObscuredText ? text : null;
        }
    }
}
