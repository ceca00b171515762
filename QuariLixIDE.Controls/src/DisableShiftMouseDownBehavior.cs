using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Linq;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Adding this behavior to a control which is contained in a RadGridView will prevent
    /// the control from reacting to the shift-modifier key during a mouse left-down event,
    /// causing the RadGridView to not detect range selection via shift modifier key.
    /// 
    /// This will not apply to the header row - shift click in the header row is OK.
    /// </summary>
    public class DisableShiftMouseDownBehavior : Behavior<UIElement>
    {
        private bool headerRowSearchDone = false;
        private GridViewHeaderRow headerRow;

        protected GridViewHeaderRow HeaderRow
        {
            get
            {
                // The header row is looked up once; if it is not found, null is cached and never
                // searched for again.
                if(!this.headerRowSearchDone)
                {
                    this.headerRow = this.AssociatedObject.ChildrenOfType<GridViewHeaderRow>().FirstOrDefault();
                    this.headerRowSearchDone = true;
                }

                return this.headerRow;
            }
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            this.AssociatedObject.PreviewMouseLeftButtonDown += this.OnPreviewMouseLeftButtonDown;
        }

        protected override void OnDetaching()
        {
            this.AssociatedObject.PreviewMouseLeftButtonDown -= this.OnPreviewMouseLeftButtonDown;
            base.OnDetaching();
        }

        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                var headerRow = this.HeaderRow;

                // Without a header row every Shift-click is blocked.
                if(headerRow == null)
                {
                    args.Handled = true;
                }
                else if(args.GetPosition(headerRow).Y > headerRow.ActualHeight)
                {
                    args.Handled = true;
                }
            }
        }
    }
}
