/*
 * Code-behind for the URL dialog view: each text change in the URL box is copied into the data
 * context's AELManagerUrl through the IConfigureAELManagerUrl interface.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System.Diagnostics.CodeAnalysis;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ConfigureAELManagerUrlDialogView.xaml.
    /// </summary>
    public partial class ConfigureAELManagerUrlDialogView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigureAELManagerUrlDialogView"/> class.
        /// </summary>
        [SuppressMessage("Minor Code Smell", "S1186:Methods should not be empty", Justification = "InitializeComponent is required")]
        public ConfigureAELManagerUrlDialogView()
        {
            this.InitializeComponent();
        }

        private void OnURLTextChanged(object sender, TextChangedEventArgs textChangedEventArgs)
        {
            // With no DataContext yet there is nothing to update, so the change is ignored; a
            // non-null context must implement IConfigureAELManagerUrl or the cast throws.
            if (this.DataContext != null)
            {
                ((IConfigureAELManagerUrl)this.DataContext).AELManagerUrl = ((TextBox)sender).Text;
            }
        }
    }
}
