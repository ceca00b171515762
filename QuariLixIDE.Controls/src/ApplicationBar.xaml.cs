/*
 * Code-behind for the application bar control.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
    public partial class ApplicationBar : UserControl
    {
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands",
            Justification = "Don't mind.")]
        public ApplicationBar()
        {
            // The view model gets a reference to this control, and the DataContext is set before
            // InitializeComponent so bindings find it when the XAML loads.
            this.DataContext = new ApplicationBarViewModel(this);
            InitializeComponent();
        }
    }
}
