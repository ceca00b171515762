/*
 * Builds the browser view for industrial libraries around its view model.
 */
namespace JaldeMex.ValraRio.Controls
{
    public sealed class BrowseIndustrialLibrariesView : BrowseGraphicsView
    {
        public BrowseIndustrialLibrariesView()
        {
            Initialize(new BrowseIndustrialLibrariesViewModel(ServiceProvider));
        }
    }
}
