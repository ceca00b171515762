namespace JaldeMex.ValraRio.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for CopyStylesDialogView.xaml
    /// </summary>
    internal partial class CopyStylesDialogView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CopyStylesDialogView"/> class.
        /// </summary>
        public CopyStylesDialogView()
        {
            // The view is built only from its XAML. This class sets nothing else.
            this.InitializeComponent();
        }
    }
}
