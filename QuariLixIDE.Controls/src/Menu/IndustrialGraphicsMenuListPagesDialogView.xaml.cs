/*
 * Code-behind for a XAML user control; its constructor only loads the markup-defined content
 * through InitializeComponent.
 */
using System.Windows.Controls;

namespace JaldeMex.ValraRio.Controls.Menu
{
  /// <summary>
  /// Interaction logic for IndustrialGraphicsMenuListPagesDialogView.xaml
  /// </summary>
  public partial class IndustrialGraphicsMenuListPagesDialogView : UserControl
  {
    public IndustrialGraphicsMenuListPagesDialogView()
    {
      InitializeComponent();
    }

  }
}
