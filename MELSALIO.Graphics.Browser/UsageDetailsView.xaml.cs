using System.Windows.Controls;

namespace JaldeMex.Graphics.Browser
{
    /// <summary>Lists where the selected graphic is used (the DataContext's UsageDetails).</summary>
    public partial class UsageDetailsView : UserControl
    {
        public UsageDetailsView()
        {
            InitializeComponent();
        }
    }
}
