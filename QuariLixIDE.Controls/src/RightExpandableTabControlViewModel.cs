/*
 * Right-side tab control view model that adds one test properties item and, on toggle, swaps which
 * pane shows the expanded or the collapsed control.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System.Windows;

    internal class RightExpandableTabControlViewModel : ExpandableTabControlViewModel
    {
        public RightExpandableTabControlViewModel(FrameworkElement view)
        {
            this.Items.Add(new PropertiesTestControlViewModel());
        }

        protected override void OnToggleExpanded()
        {
            // Base is not called, so IsCollapsed is not changed here. When collapsed, the expanded
            // control is shown in "RightExpandedTab" and "RightCollapsedTab" is cleared; otherwise
            // the reverse happens.
            if (this.IsCollapsed)
            {
                this.ShowContentService.ShowInPane("@RightExpandedTabControl", "IDE", "RightExpandedTab");

                this.ShowContentService.ClearPane("IDE", "RightCollapsedTab");
            }
            else
            {
                this.ShowContentService.ShowInPane("@RightCollapsedTabControl", "IDE", "RightCollapsedTab");

                this.ShowContentService.ClearPane("IDE", "RightExpandedTab");
            }
        }
    }
}
