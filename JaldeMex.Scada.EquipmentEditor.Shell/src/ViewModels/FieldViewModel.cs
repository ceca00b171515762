/*
 * Wraps one field of an element in an equipment type, exposing its name, value and choice lists
 * and keeping parameter references in its value up to date. A value can embed parameter paths in
 * braces. The view model records which parameters it references and subscribes to their change
 * events and their groups' change events. When a referenced parameter changes or its group is
 * renamed, it rewrites the value. Setting Value reparses references unless the change comes from
 * ReferenceParameter itself, which the doingReference flag signals. PopulateCombo refreshes the
 * combo/text box switch and the value list after construction and after each name change.
 */
namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Text.RegularExpressions;
    using JaldeMex.Scada.EquipmentEditor.Model;
    using JaldeMex.Scada.EquipmentEditor.Model.Dbf;
    using JaldeMex.Scada.EquipmentEditor.Shell.Util;

    public class FieldViewModel : ViewModelBase
    {
        private readonly Field _field;
        /// <summary>
        /// Maps each referenced parameter to the path last written into the value, so a later
        /// rename knows which text to replace.
        /// </summary>
        private readonly Dictionary<Parameter, string> parameterReferences = new Dictionary<Parameter, string>();
        /// <summary>
        /// True only while ReferenceParameter rewrites the value, so the Value setter skips
        /// FindNewReferences during that rewrite.
        /// </summary>
        private bool doingReference;

        public FieldViewModel(Field field, ElementViewModel elementViewModel)
        {
            _field = field;
            // ElementViewModel must be assigned before binding, because TypeViewModel is read
            // through it.
            ElementViewModel = elementViewModel;
            this.DeleteFieldCommand = new DelegateCommand(o => this.Delete());
            this.BindToReferencedParameters();
            PopulateCombo();
        }

        public string Name
        {
            get
            {
                // Prefers the form field's friendly name and falls back to the stored raw name.
                return this.DbfField != null ? this.DbfField.FriendliestName : _field.Name;
            }

            set
            {
                // An exact, case-sensitive match on FriendliestName among the element's fields
                // binds the form field; otherwise the text is stored as the raw field name.
                var newField = this.ElementViewModel.AllFields.FirstOrDefault(f => f.FriendliestName == value);
                if (newField != null)
                {
                    SetPersistedProperty(_field, () => _field.DbfField, newField, () => this.DbfField);
                    OnPropertyChanged(() => Name);
                }
                else
                {
                    SetPersistedProperty(_field, () => _field.Name, value, () => Name);
                }
                // HasCombo depends on the form field, so the combo state is refreshed after any
                // name change.
                PopulateCombo();
            }
        }

        public string Value
        {
            get
            {
                return _field.Value;
            }

            set
            {
                SetPersistedProperty(_field, () => _field.Value, value, () => Value);
                // A user edit reparses the value for new references; rewrites coming from
                // ReferenceParameter skip this.
                if (!doingReference)
                {
                    FindNewReferences();
                }
            }
        }

        public Element Element
        {
            get
            {
                return _field.Element;
            }
        }

        public Field Field
        {
            get
            {
                return _field;
            }
        }

        public Item Item
        {
            get
            {
                return _field.Element.Item;
            }
        }

        public EquipmentType Type
        {
            get
            {
                return _field.Element.Item.Type;
            }
        }

        public EquipmentTypeViewModel TypeViewModel
        {
            get { return this.ElementViewModel.Item.TypeViewModel; }
        }

        public TorlerenForm.Field DbfField
        {
            get { return _field.DbfField; }
        }

        public DelegateCommand DeleteFieldCommand { get; private set; }

        public ElementViewModel ElementViewModel { get; set; }

        public IEnumerable<string> AllowedNames
        {
            get
            {
                var fieldNames = this.ElementViewModel.UnusedFields.Select(f => f.FriendliestName);
                // The current name comes first; Union drops any unused field name equal to it.
                return new[] { this.Name }.Union(fieldNames);
            }
        }

        public bool HasCombo
        {
            get
            {
                // A combo is shown only when a form field is bound and that field has one.
                return _field != null && _field.DbfField != null &&
                               _field.DbfField.HasCombo;
            }
        }

        public bool HasTextBox
        {
            get
            {
                return !this.HasCombo;
            }
        }

        public IEnumerable<string> AvailableValues { get; private set; }

        public void ReferenceParameter(Parameter parameter, bool replaceAll)
        {
            doingReference = true;
            string oldReference;
            // TryGetValue leaves oldReference null when the parameter was not recorded.
            parameterReferences.TryGetValue(parameter, out oldReference);
            // Example: recorded path Grp.P1, value {Grp.P1}+1, new path Grp.P2 gives {Grp.P2}+1;
            // Replace changes every occurrence of the old text.
            if (oldReference!=null && !replaceAll)
            {
                Value = this.Value.Replace(oldReference, parameter.Path);
            }
            else
            {
                // When there is no recorded path or replaceAll is set, the whole value becomes the
                // braced path, such as {Grp.P2}, and all earlier references are forgotten.
                Value = string.Format("{{{0}}}",parameter.Path);
                parameterReferences.Clear();
            }
            // Records the current path so the next change can find and replace it.
            parameterReferences[parameter] = parameter.Path;
            doingReference = false;
        }

        private void Delete()
        {
            this.ElementViewModel.DeleteField(this);
        }

        /// <summary>
        /// Any property change on a referenced parameter rewrites its reference using the
        /// parameter's current path.
        /// </summary>
        private void OnParameterChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            var paramterViewModel = sender as ParameterViewModel;
            if (paramterViewModel !=null)
            {
                ReferenceParameter(paramterViewModel.Parameter,false);
            }
        }

        private void OnGroupChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only group renames matter; each parameter of the group that this field has recorded
            // is rewritten.
            if (e.PropertyName == "Name")
            {
                var groupViewModel = sender as ParameterGroupViewModel;
                if (groupViewModel != null)
                {
                    foreach (var parameterViewModel in groupViewModel.Parameters)
                    {
                        if (parameterReferences.ContainsKey(parameterViewModel.Parameter))
                        {
                            ReferenceParameter(parameterViewModel.Parameter,false);
                        }
                    }
                }
            }
        }

        private void FindNewReferences()
        {
            // Reparses references from the value against the current type, then subscribes to
            // whatever the field now references.
            Field.GetReferencesFromValueField(this.TypeViewModel.Type);
            BindToReferencedParameters();
        }

        private void BindToReferencedParameters()
        {
            // Each call removes a handler before adding it, so parameters that stay referenced
            // keep a single handler over repeated edits.
            foreach (var parameter in _field.ReferencedParameters)
            {
                // The group is found by matching the model group object, not by name.
                var group = TypeViewModel.ParameterGroups.FirstOrDefault(g => g.ParameterGroup == parameter.Group);
                group.PropertyChanged -=this.OnGroupChanged;
                group.PropertyChanged +=this.OnGroupChanged;
                var viewModel = group.Parameters.FirstOrDefault(v => v.Parameter == parameter);
                if (viewModel != null)
                {
                    // Records the parameter's current path as the text a later rename will
                    // replace.
                    parameterReferences[parameter] = parameter.Path;
                    viewModel.PropertyChanged -= OnParameterChanged;
                    viewModel.PropertyChanged += OnParameterChanged;
                }
                
            }
        }

        private void PopulateCombo()
        {
            if (HasCombo)
            {
                var availableValues = new List<string>();
                // Values are gathered from every project in the editor; Distinct removes
                // duplicates across projects.
                foreach (var projectViewModel in TypeViewModel.Project.Editor.AllProjects)
                {
                    availableValues.AddRange(
                          _field.DbfField.GetAvailableValues((
                            (App)System.Windows.Application.Current).TorlerenIni , 
                            projectViewModel.Project));
                }
                AvailableValues = availableValues.Distinct();
            }
            // When there is no combo, AvailableValues is left as it was; the notifications fire
            // regardless so bound views re-read the combo/text box switch.
            OnPropertyChanged(() => HasCombo);
            OnPropertyChanged(() => HasTextBox);
            OnPropertyChanged(() => AvailableValues);
        }
    }
}
