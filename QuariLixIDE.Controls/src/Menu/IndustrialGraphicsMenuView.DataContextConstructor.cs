/*
 * Builds the menu view around a caller-supplied data context object, set as the binding source
 * once the XAML content is loaded.
 */
using System.Windows.Controls;

namespace JaldeMex.ValraRio.Controls.Menu
{
    /// <summary>
    /// Interaction logic for IndustrialGraphicsMenuView.xaml
    /// </summary>
    public partial class IndustrialGraphicsMenuView :  UserControl
    {
        public IndustrialGraphicsMenuView(object dataContext)
        {
            InitializeComponent();
            // Any object is accepted here; the XAML bindings resolve against it through the
            // inherited DataContext.
            this.DataContext = dataContext;
        }
    }
}
