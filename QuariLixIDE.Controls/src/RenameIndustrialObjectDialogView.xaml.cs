namespace JaldeMex.ValraRio.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using JaldeMex.ValraRio.Services;

    /// <summary>
    /// Interaction logic for RenameIndustrialObjectDialogView.xaml
    /// </summary>
    /// <seealso cref="UserControl" />
    /// <seealso cref="System.Windows.Markup.IComponentConnector" />
    internal sealed partial class RenameIndustrialObjectDialogView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RenameIndustrialObjectDialogView"/> class.
        /// </summary>
        public RenameIndustrialObjectDialogView()
        {
            // The view holds no logic; it only loads its markup, and its bindings are expected to
            // target the dialog's properties.
            this.InitializeComponent();
        }
    }
}
