namespace JaldeMex.CtDraw.Composition
{
    using System;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interactivity;

    /// <summary>
    /// Show Tooltip On Obscured Text Block Behavior
    /// </summary>
    public class ShowToolTipOnObscuredTextBlockBehaviour : Behavior<TextBlock>
    {
        /// <summary>
        /// On Attached
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.MouseEnter += AssociatedObjectOnMouseEnter;
        }

        /// <summary>
        /// On Detaching
        /// </summary>
        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.MouseEnter -= AssociatedObjectOnMouseEnter;
        }

        /// <summary>
        /// Associated Object Mouse Enter Handler
        /// </summary>
        private void AssociatedObjectOnMouseEnter(object sender, MouseEventArgs mouseEventArgs)
        {
            // Visibility is recomputed on each mouse enter, so the result follows the current
            // layout rather than the layout at attach time.
            UpdateToolTipVisibility();
        }

        /// <summary>
        /// Update Tool Tip Visibility
        /// </summary>
        private void UpdateToolTipVisibility()
        {
            // Widths within 0.1 of each other count as equal and clear the tooltip. This absorbs
            // layout rounding.
            if (Math.Abs(AssociatedObject.DesiredSize.Width - AssociatedObject.ActualWidth) > 0.1)
            {
                // The tooltip is set only when the desired width is smaller than the actual width.
                // Every other case falls through and clears it.
                bool shouldShowToolTip = AssociatedObject.DesiredSize.Width < AssociatedObject.ActualWidth;
                if (shouldShowToolTip)
                {
                    // The tooltip is a snapshot of Text on mouse enter and is not refreshed if the
                    // text changes while hovering.
                    AssociatedObject.ToolTip = AssociatedObject.Text;
                    return;
                }
            }

            // Remove Tooltip
            AssociatedObject.ToolTip = null;
        }
    }
}
