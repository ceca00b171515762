/*
 * A view that builds a BrowquariLixPagesViewModel from the app's service provider and hands it to
 * Initialize.
 */
namespace JaldeMex.ValraRio.Controls
{
    public sealed class BrowquariLixPagesView : BrowseGraphicsView
    {
        public BrowquariLixPagesView()
        {
            Initialize(new BrowquariLixPagesViewModel(ServiceProvider));
        }
    }
}
