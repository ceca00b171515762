using System.Windows.Controls;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    /// <summary>
    /// Interaction logic for ConfirmSaveFileDialogView.xaml
    /// </summary>
    public partial class ConfirmSaveFileDialogView : UserControl
    {
        /// <summary>
        /// Hosts an empty view; the dialog content is supplied by the data context.
        /// </summary>
        public ConfirmSaveFileDialogView()
        {
            this.InitializeComponent();
        }
    }
}
