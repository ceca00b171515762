using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;

namespace JaldeMex.Graphics.Browser
{
    /// <summary>Lists the graphics of the browser (DataContext: <see cref="IBrowserViewModel"/>) and selects them.</summary>
    public partial class ProjectAndLibraryView : UserControl
    {
        public ProjectAndLibraryView()
        {
            InitializeComponent();
        }

        /// <summary>The selected graphic's project and library become the browser's selection, which is shown above the list.</summary>
        private void OnItemsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is IBrowserViewModel browser && items.SelectedItem is IGraphicViewModel item)
            {
                browser.ItemList.SelectedItems = items.SelectedItems.OfType<IItemViewModel>().ToList();
                browser.ProjectAndLibrary.SelectItem(item.Identity);
                // the selection raises no property change, so the shown names are read again
                selectedProject.GetBindingExpression(Run.TextProperty)?.UpdateTarget();
                selectedLibrary.GetBindingExpression(Run.TextProperty)?.UpdateTarget();
            }
        }
    }
}
