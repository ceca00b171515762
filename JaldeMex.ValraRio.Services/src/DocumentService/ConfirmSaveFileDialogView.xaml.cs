using System.Windows.Controls;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    /// <summary>
    /// Interaction logic for ConfirmSaveFileDialogView.xaml
    /// </summary>
    public partial class ConfirmSaveFileDialogView : UserControl
    {
        /// <summary>
        /// Shows the question and the save-failure message of the dialog (ConfirmSaveFileDialog) it is the view of.
        /// </summary>
        public ConfirmSaveFileDialogView()
        {
            this.InitializeComponent();
        }
    }
}
