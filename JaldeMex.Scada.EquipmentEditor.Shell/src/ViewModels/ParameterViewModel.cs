/*
 * Edits one parameter of a parameter group: its name, its default value and, when the model
 * defines options, a list of choices for a combo box. Name uniqueness is checked against the
 * sibling parameters in Group. GetEditableField binds a per-equipment ParameterValue to this
 * definition, and DeleteParameterCommand hands removal to the owning group.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

using ActiproSoftware.Windows.Extensions;

using JaldeMex.Scada.EquipmentEditor.Model;
using JaldeMex.Scada.EquipmentEditor.Shell.Resources;
using JaldeMex.Scada.EquipmentEditor.Shell.Util;

namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
    public class ParameterViewModel : ViewModelBase, INameSource
    {
        private readonly Parameter _parameter;

        private ObservableCollection<string> _availableValues = new ObservableCollection<string>();

        private readonly ICommand _deleteParameterCommand;

        /// <summary>
        /// Has no group, so every name given through Name fails IsValidName, and
        /// DeleteParameterCommand cannot work.
        /// </summary>
        public ParameterViewModel()
            : this(new Parameter(), null)
        {
        }

        public ParameterViewModel(Parameter parameter, ParameterGroupViewModel group)
        {
            _deleteParameterCommand = new DelegateCommand(o => DeleteParameter());
            this.Group = group;
            _parameter = parameter;
            this.UpdateAvailableValues();
        }

        public ParameterGroupViewModel Group { get; set; }

        public string Name
        {
            get => this._parameter.Name;

            set
            {
                if (this.IsValidName(value))
                {
                    this.ValidationErrors.Remove("Name");
                }
                else
                {
                    this.ValidationErrors["Name"] = Strings.ValidationMessages_NameIsNotUnique;
                }

                // Unlike the group's setter, this one persists the value even when it is invalid;
                // only the validation error marks the problem.
                this.SetPersistedProperty(_parameter, () => _parameter.Name, value, () => Name);
            }
        }

        public string Default
        {
            get => _parameter.Default;

            set => this.SetPersistedProperty(_parameter, () => _parameter.Default, value, () => Default);
        }

        public Parameter Parameter => _parameter;

        /// <summary>
        /// True whenever Options is non-null, even if that list is empty.
        /// </summary>
        public bool HasComboBox => _parameter.Options != null;

        public bool HasTextBox => !HasComboBox;

        public IEnumerable<string> AvailableValues => _availableValues;

        public string GetParameterReferenceString()
        {
            // The doubled braces are escapes, so a path P becomes the text {P}.
            return $"{{{_parameter.Path}}}";
        }

        public EditableField GetEditableField(EquipmentViewModel equipmentViewModel, ParameterValue p)
        {
            // A value still at its default is shown as null rather than as a copy of the default.
            // Edits are written back to the ParameterValue and mark the equipment as dirty, not
            // the parameter.
            return new EditableField(
                this,
                p.IsDefault ? null : p.Value,
                (i) => { p.Value = i.Value; equipmentViewModel.IsDirty = true; });
        }

        public IEnumerable<string> GetAvailableValues()
        {
            return _availableValues;
        }

        public void UpdateAvailableValues()
        {
            // Default is read before the list is cleared and written back through the setter
            // afterwards, so a value that bindings cleared while the list was empty is put back.
            var currentDefault = Default;
            _availableValues.Clear();
            if (Parameter.Options != null)
            {
                _availableValues.AddRange(Parameter.Options);
            }

            Default = currentDefault;
        }

        public ICommand DeleteParameterCommand => _deleteParameterCommand;

        private void DeleteParameter()
        {
            // Requires a non-null Group.
            Group.DeleteParameter(this);
        }

        private bool IsValidName(string newName)
        {
            // A missing Group counts as not unique. Siblings with a null name are skipped, and
            // names are compared ignoring case, so "Speed" blocks "speed".
            bool isNameUnique = this.Group != null
                                && !this.Group.Parameters.Except(new[] { this }).Any(p => p.Name != null && p.Name.Equals(newName, StringComparison.InvariantCultureIgnoreCase));
            return !string.IsNullOrWhiteSpace(newName) & isNameUnique;
        }
    }
}
