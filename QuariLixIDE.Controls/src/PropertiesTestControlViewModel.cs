/*
 * A sample tab item with a fixed icon key, a localized title and one editable string property
 * whose value is set in the constructor.
 */
namespace JaldeMex.ValraRio.Controls
{
    using ArchestrA.Visualization.Controls;

    internal class PropertiesTestControlViewModel : ViewModelBase, IExpandableTabControlItem
    {
        private string property;
        private bool isSelected;

        public PropertiesTestControlViewModel()
        {
            this.Property = "This is a property";
        }

        public string Title
        {
            // The title is looked up on every read, so it follows the current resource culture. If
            // the key is missing, ResourceManager returns null.
            get { return Resources.ResourceManager.GetString("TestProperties_Label"); }
        }

        public string IconKey
        {
            get { return "LicensePath"; }
        }

        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }

            set
            {
                // ExpandableTabControlViewModel.SelectedItem sets this when the item becomes
                // selected or loses the selection.
                this.SetProperty(ref this.isSelected, value, "IsSelected");
            }
        }

        public string Property
        {
            get
            {
                return this.property;
            }

            set
            {
                this.SetProperty(ref this.property, value, "Property");
            }
        }
    }
}
