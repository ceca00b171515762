using System.Windows;
using System.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Interaction logic for DeploymentVersionsProjectListView.xaml
    /// </summary>
    public partial class DeploymentVersionsProjectListView : UserControl
    {
        #region Constructors

            /// <summary>
        /// Constructor to initialize DeploymentVersionsProjectListView
        /// </summary>
        public DeploymentVersionsProjectListView()
            : base()
        {
            this.InitializeComponent();
        }

        #endregion

    }
}
