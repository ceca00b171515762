namespace JaldeMex.ValraRio.Controls
{
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for UploadProgressDialogView.xaml.
    /// </summary>
    internal sealed partial class UploadProgressDialogView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UploadProgressDialogView" /> class.
        /// </summary>
        [SuppressMessage("Minor Code Smell", "S1186:Methods should not be empty", Justification = "InitializeComponent is required")]
        public UploadProgressDialogView()
        {
            // Builds the visual tree defined in UploadProgressDialogView.xaml.
            this.InitializeComponent();
        }
    }
}
