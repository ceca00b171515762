using System.Windows.Controls;

namespace JaldeMex.Graphics.Browser
{
    /// <summary>Lists the graphics of the browser (DataContext: <see cref="IBrowserViewModel"/>) and selects one.</summary>
    public partial class ProjectAndLibraryView : UserControl
    {
        public ProjectAndLibraryView()
        {
            InitializeComponent();
        }
    }
}
