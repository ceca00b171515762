namespace JaldeMex.ValraRio.Controls
{
    using System.Windows.Controls;

    /// <summary>Defines an object that displays a dialog for adding a version of the active project.</summary>
    internal sealed partial class AddPackageView : UserControl
    {
        /// <summary>Initializes a new instance of the <see cref="AddPackageView" /> class.</summary>
        public AddPackageView()
        {
            this.InitializeComponent();
        }
    }
}
