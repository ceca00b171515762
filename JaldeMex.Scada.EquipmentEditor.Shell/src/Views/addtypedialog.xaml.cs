/*
 * Code-behind for a dialog that asks for a new type's name and the project that will hold it. The
 * project list leaves out every project whose name is in the system project list from the registry
 * settings. The initial project is selected only if it survives that filter, otherwise the first
 * project is chosen. OK sets DialogResult to true, and the caller then reads SelectedProject and
 * TypeName.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JaldeMex.Scada.EquipmentEditor.Model;
using JaldeMex.Scada.EquipmentEditor.Shell.ViewModels;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Views
{
    public partial class AddTypeDialog
    {
        #region Public Properties

        public ProjectViewModel SelectedProject
        {
            get
            {
                // Returns null when no project is selected, for example when the filter removed
                // every project.
                return _projects.SelectedItem as ProjectViewModel;
            }
        }

        public string TypeName
        {
            get
            {
                return _nameTextBox.Text;
            }
        }

        public bool IsOkayEnabled
        {
            get
            {
                // A name made only of whitespace counts as empty, so it keeps OK disabled.
                return !string.IsNullOrWhiteSpace(_nameTextBox.Text);
            }
        }
        #endregion
        #region Constructors

        public AddTypeDialog(string initialName, IEnumerable<ProjectViewModel> projectList, ProjectViewModel initialProject)
        {
            InitializeComponent();

            List<string> excludeSystemProjects = RegistrySettings.GetSystemProjectsArray();

            // Pass only projects that are not system projects.
            if (excludeSystemProjects.Any())
            {
                // Projects are matched by Name against the system list, so the comparison is exact
                // and case-sensitive.
                _projects.ItemsSource = projectList.Where(p => !excludeSystemProjects.Contains(p.Name)); ;
            }
            else
            {
                _projects.ItemsSource = projectList;
            }

            // The initial project may have been filtered out. In that case the first remaining
            // project is used, and with none left nothing is selected.
            if (_projects.Items.Contains(initialProject))
            {
                _projects.SelectedItem = initialProject;
            }
            else if (_projects.Items.Count > 0)
            {
                _projects.SelectedItem = _projects.Items[0];
            }
            _nameTextBox.Text = initialName;

            // Focusing waits for Loaded because the text box cannot take focus before it is in the
            // visual tree.
            _nameTextBox.Loaded += (sender, args) =>
            {
                _nameTextBox.Focus();
                _nameTextBox.SelectAll();
            };

            // This handler is added after the initial text is set, so the OK button's state is
            // only recomputed on later edits.
            _nameTextBox.TextChanged += (sender,args) =>
            {
                OkayButton.IsEnabled = IsOkayEnabled;
            };
        }
        #endregion
        #region Private Methods

        private void OnOkClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
        #endregion
    }
}
