using System.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Interaction logic for NavMenu.xaml
    /// </summary>
    public partial class NavMenu : UserControl
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="NavMenu"/> class.
        /// </summary>
        public NavMenu()
        {
            // The view model is created before InitializeComponent, so the XAML bindings find
            // their DataContext already set.
            DataContext = new NavMenuViewModel(this);
            InitializeComponent();
        }

        #endregion Constructors
    }
}
