namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Interaction logic for EntityView.xaml.
    /// </summary>
    public partial class EntityView : EntityViewBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EntityView"/> class.
        /// </summary>
        public EntityView()
        {
            // The view model is set before InitializeComponent, so bindings in the XAML find their
            // data context when the named controls are created.
            InitializeViewModel(new EntityViewModel(Provider, GetAvailableProjects()));
            this.InitializeComponent();
            InitializeControls(this.ciGridView, this.PropertyGrid);
        }
    }
}
