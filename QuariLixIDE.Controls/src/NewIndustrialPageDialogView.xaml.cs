using System.Windows;
using System.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Interaction logic for NewIndustrialPageDialogView.xaml
    /// </summary>
    internal sealed partial class NewIndustrialPageDialogView : UserControl
    {
        /// <summary>
        /// Builds the dialog from its XAML: the page name, the project (comboBox), the resolution and the failure message.
        /// </summary>
        public NewIndustrialPageDialogView()
        {
            InitializeComponent();
        }
    }
}
