using System.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Interaction logic for ClusterMachineView.xaml
    /// </summary>
    public partial class ClusterMachineView : UserControl
    {
        /// <summary>
        /// Loads the XAML layout.
        /// </summary>
        public ClusterMachineView()
        {
            InitializeComponent();
        }
    }
}
