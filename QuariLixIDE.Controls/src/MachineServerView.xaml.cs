using System.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
  /// <summary>
  /// Interaction logic for MachineServerView.xaml
  /// </summary>
  public partial class MachineServerView : UserControl
  {
    /// <summary>
    /// Code-behind only loads the XAML.
    /// </summary>
    public MachineServerView()
    {
      InitializeComponent();
    }
  }
}
