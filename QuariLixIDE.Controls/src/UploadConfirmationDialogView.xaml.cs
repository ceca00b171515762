namespace JaldeMex.ValraRio.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for UploadConfirmationDialogView.xaml
    /// </summary>
    /// <seealso cref="UserControl" />
    public partial class UploadConfirmationDialogView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UploadConfirmationDialogView"/> class.
        /// </summary>
        public UploadConfirmationDialogView()
        {
            // The markup is loaded here, and the view's bindings are expected to resolve against
            // UploadConfirmationDialog.
            this.InitializeComponent();
        }
    }
}
