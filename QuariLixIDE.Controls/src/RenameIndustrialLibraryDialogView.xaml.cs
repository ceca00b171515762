namespace JaldeMex.ValraRio.Controls
{
    using System.Windows.Controls;

    /// <summary>Defines an object that displays a dialog for renaming an industrial library.</summary>
    internal sealed partial class RenameIndustrialLibraryDialogView : UserControl
    {
        /// <summary>Initializes a new instance of the <see cref="RenameIndustrialLibraryDialogView" /> class.</summary>
        public RenameIndustrialLibraryDialogView()
        {
            this.InitializeComponent();
        }
    }
}
