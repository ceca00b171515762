/*
 * Represents one field row of an equipment type: which form field it maps to and its default
 * value, both persisted through SetPersistedProperty. Changing Field also swaps the entry in the
 * owning type's ReferencedFields. This keeps the type's record of used form fields current. The
 * row listens to its type view model for AvailableFields changes and re-raises them so its own
 * choice list refreshes. Deletion and value lookups are delegated to the type view model and its
 * project's editor.
 */
namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;

    using JaldeMex.Scada.EquipmentEditor.Model;
    using JaldeMex.Scada.EquipmentEditor.Model.Dbf;
    using JaldeMex.Scada.EquipmentEditor.Shell.Util;

    public class EquipmentFieldViewModel : ViewModelBase, IDeletable, INameSource
    {
        #region Fields

        private string _default;
        private TorlerenForm.Field _field;
        private EquipmentTypeViewModel _typeViewModel;

        #endregion

        #region Public Properties

        /// <summary>
        /// Empty string while no form field is assigned.
        /// </summary>
        public string Name => Field == null ? string.Empty : Field.FriendliestName;

        public string Default
        {
            get
            {
                return _default;
            }

            set
            {
                SetPersistedProperty(ref _default, value, () => Default);
            }
        }

        public TorlerenForm.Field Field
        {
            get { return _field; }
            set
            {
                if (_field != value)
                {
                    // The old field is removed and the new one added so the type's
                    // ReferencedFields reflects the replacement; with no type yet, only the local
                    // field changes.
                    if (TypeViewModel != null)
                    {
                        TypeViewModel.Type.ReferencedFields.Remove(_field);
                        TypeViewModel.Type.ReferencedFields.Add(value);
                    }
                    SetPersistedProperty(ref _field, value, () => Field);
                    // Name is derived from Field, so it must be announced separately.
                    OnPropertyChanged(() => Name);
                }
            }
        }

        public EquipmentTypeViewModel TypeViewModel
        {
            get
            {
                return _typeViewModel;
            }

            set
            {
                // Unsubscribing from the previous type first means a reassigned row stops reacting
                // to the old type's changes.
                if (_typeViewModel != null)
                    _typeViewModel.PropertyChanged -= OnParentPropertyChanged;
                _typeViewModel = value;
                if (_typeViewModel != null)
                    _typeViewModel.PropertyChanged += OnParentPropertyChanged;
            }
        }

        public IEnumerable<TorlerenForm.Field> AvailableFields
        {
            get
            {
                // Starts from the type's list and appends the current field so the present
                // selection is among the choices; reading this requires TypeViewModel to be set.
                var fields = new List<TorlerenForm.Field>(TypeViewModel.AvailableFields);
                if (_field!=null)
                {
                    fields.Add(_field);
                }
                return fields;
            }
        }


        public bool HasCombo
        {
            get
            {
                return _field.HasCombo;
            }
        }

        #endregion

        #region Constructor

        // ReSharper disable once EmptyConstructor
        public EquipmentFieldViewModel()
        {
        }

        #endregion

        #region Public Methods

        public void Delete()
        {
            if (TypeViewModel != null)
            {
                // Without an owning type, Delete does nothing.
                TypeViewModel.DeleteEquipmentField(this);
            }
        }

        public EditableField GetEditableField(EquipmentViewModel equipmentViewModel, string value)
        {
            // The callback is the given equipment's SetFieldValue, so edits made through the
            // returned field are written to that equipment.
            return new EditableField(this,value, equipmentViewModel.SetFieldValue);
        }

        public string GetEquipmentReferenceString()
        {
            // Uses the raw field Name, not the friendly name; for a field named TAG the result is
            // {equipment.TAG}.
            return "{equipment."+Field.Name+"}";
        }

        #endregion

        #region Private Methods

        private void OnParentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "AvailableFields")
            {
                OnPropertyChanged(() => AvailableFields);
            }
        }

        #endregion

        #region Dialog Interface


        /// <summary>
        /// Gathers the field's values from every project in the editor using the application's
        /// TorlerenIni; duplicates across projects are kept.
        /// </summary>
        public IEnumerable<string> GetAvailableValues()
        {
            var availableValues = new List<string>();
            foreach (var projectViewModel in TypeViewModel.Project.Editor.AllProjects)
            {
                availableValues.AddRange(Field.GetAvailableValues(((App)Application.Current).TorlerenIni,projectViewModel.Project));
            }
            return availableValues;
        }

        public string DeleteConfirmMessage => string.Empty;

        /// <summary>
        /// Deleting is allowed only while the owning type is not read-only; TypeViewModel must be
        /// set.
        /// </summary>
        public bool CanDelete => TypeViewModel.IsNotReadOnly;
        #endregion

    }
}
