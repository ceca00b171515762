using System.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Interaction logic for ClusterServerView.xaml
    /// </summary>
    public partial class ClusterServerView : UserControl
    {

        /// <summary>
        /// Initializes a new instance of <see cref="ClusterServerView"/> class.
        /// </summary>
        public ClusterServerView()
        {
            // Loads the XAML layout.
            this.InitializeComponent();
        }
    }
}
