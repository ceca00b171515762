/*
 * Backs the dialog for adding or moving equipment, holding the chosen name, type and target
 * project. Projects whose names appear in the registry's system project list are left out. OK
 * stays disabled until a name other than whitespace is entered.
 */
using System.Collections.Generic;
using System.Linq;
using JaldeMex.Scada.EquipmentEditor.Model;

namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
    public partial class NewEquipmentViewModel : ViewModelBase
    {
        private EquipmentType _selectedType;
        private TorlerenProject _selectedProject;

        public NewEquipmentViewModel(List<EquipmentType> types, List<TorlerenProject> projects)
        {
            // An empty exclusion list keeps the passed list itself rather than a filtered copy.
            List<string> excludeSystemProjects = RegistrySettings.GetSystemProjectsArray();
            Types = types;
            if(excludeSystemProjects.Any())
                Projects = projects.Where(p=> !excludeSystemProjects.Contains(p.Name)).ToList();
            else
                Projects =projects;
        }

        public string Name
        {
            get { return _name; }
            set
            {
                // IsOkayEnabled depends on Name, so it is re-raised on every assignment.
                SetProperty(ref _name, value, () => Name);
                OnPropertyChanged(() => IsOkayEnabled);
            }
        }

        public List<EquipmentType> Types { get; private set; }

        public EquipmentType SelectedType
        {
            get { return _selectedType; }
            set { SetProperty(ref _selectedType, value, () => SelectedType); }
        }

        public List<TorlerenProject> Projects { get; private set; }

        public TorlerenProject SelectedProject
        {
            get { return _selectedProject; }
            set { SetProperty(ref _selectedProject, value, () => SelectedProject); }
        }

        public bool IsMoveDialog { get; set; }

        /// <summary>
        /// Always the opposite of IsMoveDialog; it raises no change of its own.
        /// </summary>
        public bool IsAddDialog
        {
            get { return !IsMoveDialog; }
        }

        public bool IsOkayEnabled
        {
            get { return !string.IsNullOrWhiteSpace(Name); }
        }
    }
}
