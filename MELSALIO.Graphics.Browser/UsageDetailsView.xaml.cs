using System.Windows.Controls;

namespace JaldeMex.Graphics.Browser
{
    /// <summary>Lists where the selected graphic of the DataContext's Browser is used (the graphics that embed it).</summary>
    public partial class UsageDetailsView : UserControl
    {
        public UsageDetailsView()
        {
            InitializeComponent();
        }
    }
}
