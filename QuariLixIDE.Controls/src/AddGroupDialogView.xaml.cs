namespace JaldeMex.ValraRio.Controls
{
    using System.Windows.Controls;

    /// <summary>Defines an object that displays a dialog for adding a deployment group.</summary>
    internal sealed partial class AddGroupDialogView : UserControl
    {
        /// <summary>Initializes a new instance of the <see cref="AddGroupDialogView" /> class.</summary>
        public AddGroupDialogView()
        {
            this.InitializeComponent();
        }
    }
}
