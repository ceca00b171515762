namespace JaldeMex.ValraRio.Controls
{
    using System.Windows.Controls;

    /// <summary>Defines an object that displays a dialog for creating new libraries.</summary>
    internal sealed partial class NewIndustrialLibraryDialogView : UserControl
    {
        /// <summary>Initializes a new instance of the <see cref="NewIndustrialLibraryDialogView" /> class.</summary>
        public NewIndustrialLibraryDialogView()
        {
            this.InitializeComponent();
        }
    }
}
