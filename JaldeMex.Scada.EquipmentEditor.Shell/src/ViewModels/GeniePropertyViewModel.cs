/*
 * Wraps one genie property model for the editor tree, exposing its value for editing and flagging
 * its name when it collides with another property. The owning genie view model supplies the
 * context: name checks search every property of every genie on that genie's equipment type,
 * deletion is handed back to the genie, and whether deletion is allowed follows the equipment
 * type's read-only state.
 */
using System;
using System.Linq;
using JaldeMex.Scada.EquipmentEditor.Model;
using JaldeMex.Scada.EquipmentEditor.Shell.Resources;

namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
    public class GeniePropertyViewModel : ViewModelBase, IRenamable, IDeletable
    {
        private readonly GenieViewModel _genie;
        private readonly GenieProperty _genieProperty;
        private bool _isRenaming;
        private bool _isExpanded = false;

        public GeniePropertyViewModel(GenieProperty genieProperty, GenieViewModel genie)
        {
            _genie = genie;
            _genieProperty = genieProperty;
        }

        #region IRenamable

        #region Name

        public string Name
        {
            get => _genieProperty.Name;
            set
            {
                // Only the validation entry changes here. A valid name clears the "Name" error,
                // and any other value sets the not-unique message, including a blank or
                // whitespace-only name.
                if (IsValidName(value))
                {
                    ValidationErrors.Remove("Name");
                }
                else
                {
                    ValidationErrors["Name"]
                        = Strings.ValidationMessages_NameIsNotUnique;
                }
            }
        }

        public bool IsRenaming
        {
            get => _isRenaming;
            set => SetProperty(ref _isRenaming, value, () => IsRenaming);
        }

        #endregion

        #region Value

        public string Value
        {
            get => _genieProperty.Value;
            set
            {
                _genieProperty.Value = value;
                SetPersistedProperty(_genieProperty, () => _genieProperty.Value, value, () => Value);
            }
        }

        #endregion

        #region IsNotReadOnly

        /// <summary>
        /// Both comparisons always run because &amp; does not short-circuit. A property named
        /// "Equip" or "EQUIPMENT" reads as read-only, and any other name reads as editable.
        /// </summary>
        public bool IsNotReadOnly => !Name.Equals("equip", StringComparison.InvariantCultureIgnoreCase) &
                                     !Name.Equals("equipment", StringComparison.InvariantCultureIgnoreCase);

        #endregion

        #region Genie

        public GenieViewModel Genie => _genie;

        #endregion

        #region GenieProperty

        public GenieProperty GenieProperty => _genieProperty;

        #endregion

        #region IsExpanded


        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetProperty(ref _isExpanded, value, () => IsExpanded);
        }

        #endregion

        #endregion

        #region IDeletable

        public void Delete()
        {
            // Without an owning genie the call does nothing.
            if (Genie != null)
            {
                Genie.DeleteGenieProperty(this);
            }
        }

        #endregion

        #region Private methods

        private bool IsValidName(string newName)
        {
            if (!string.IsNullOrWhiteSpace(newName))
            {
                // Flattens the properties of all genies of the equipment type, drops this
                // instance, and rejects the name if any remaining property matches it ignoring
                // case. For example, "Speed" fails when another genie already has "SPEED".
                if (
                    !_genie.TypeViewModel.Genies.SelectMany(i => i.GenieProperties)
                           .Except(new GeniePropertyViewModel[] { this }).Any(
                               e => e.Name.Equals(newName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion


        #region IDeletable

        public string DeleteConfirmMessage
        {
            get
            {
                return string.Format(Strings.MessageBox_ConfirmDelete_Text, Strings.EquipmentViewModel_MissingElementType);
            }
        }

        public bool CanDelete
        {
            // Depends on the equipment type, not on this property's own IsNotReadOnly, so the
            // equip and equipment properties can be deleted whenever the type is editable.
            get { return _genie.TypeViewModel.IsNotReadOnly; }
        }

        #endregion
    }
}
