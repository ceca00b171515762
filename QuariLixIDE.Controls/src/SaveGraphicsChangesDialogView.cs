/*
 * Code-behind for the dialog's view; the constructor only loads the XAML, which holds the layout
 * and bindings.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for SaveGraphicsChangesDialogView.xaml.
    /// </summary>
    internal sealed partial class SaveGraphicsChangesDialogView : UserControl
    {
        public SaveGraphicsChangesDialogView()
        {
            this.InitializeComponent();
        }
    }
}
