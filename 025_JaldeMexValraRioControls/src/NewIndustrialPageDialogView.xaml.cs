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
        /// Builds the dialog from its XAML, which contains only a ComboBox field.
        /// </summary>
        public NewIndustrialPageDialogView()
        {
            InitializeComponent();
        }
    }
}
