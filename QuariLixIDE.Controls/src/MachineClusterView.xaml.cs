using System.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
  /// <summary>
  /// Interaction logic for MachineClusterView.xaml
  /// </summary>
  public partial class MachineClusterView : UserControl
  {
    /// <summary>
    /// Code-behind only loads the XAML.
    /// </summary>
    public MachineClusterView()
    {
      InitializeComponent();
    }
  }
}
