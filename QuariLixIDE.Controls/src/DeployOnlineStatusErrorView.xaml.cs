/*
 * Code-behind for a user control that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
    public partial class DeployOnlineStatusErrorView : UserControl
    {
        public DeployOnlineStatusErrorView()
        {
            this.InitializeComponent();
        }
    }
}
