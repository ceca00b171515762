namespace JaldeMex.ValraRio.Controls
{
    using System.Windows.Controls;

    /// <summary>Defines an object that displays a dialog for creating new symbols.</summary>
    internal sealed partial class NewIndustrialSymbolDialogView : UserControl
    {
        /// <summary>Initializes a new instance of the <see cref="NewIndustrialSymbolDialogView" /> class.</summary>
        public NewIndustrialSymbolDialogView()
        {
            this.InitializeComponent();
        }
    }
}
