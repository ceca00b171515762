/*
 * Wraps one Element for editing and keeps an observable list of field view models in step with the
 * element's own field list. The nested collection is filled from the element's visible fields that
 * have a DbfField and are not type-excluded. Inserting or removing items also adds or removes the
 * underlying Field, and a child's "IsDirty" change marks this element dirty. The fields a user may
 * add come from the form definition matching the element's DbfName; UnusedFields is that set minus
 * the fields already present. Renames must be unique, ignoring case, across every element of the
 * owning type's items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Input;
using JaldeMex.Scada.EquipmentEditor.Model;
using JaldeMex.Scada.EquipmentEditor.Model.Dbf;
using JaldeMex.Scada.EquipmentEditor.Shell.Resources;
using JaldeMex.Scada.EquipmentEditor.Shell.Util;
using FormField = JaldeMex.Scada.EquipmentEditor.Model.Dbf.TorlerenForm.Field;

namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels {
    public class ElementViewModel : ViewModelBase, IRenamable, IDeletable
     {
        private readonly ItemViewModel _item;
        private readonly Element _element;
        private readonly FieldViewModelCollection _fields;
        private readonly string[] _allowedFields;
        private bool _isRenaming;
        private bool _isExpanded;
        private ICommand _addNewElementFieldCommand;

        public List<FormField> AllFields { get; private set; }

        public ElementViewModel(Element element, ItemViewModel item)
        {
            _item = item;
            _element = element;
            // _element must already be assigned here, because the collection's constructor reads
            // its Fields through this instance.
            _fields = new FieldViewModelCollection(this);
            _addNewElementFieldCommand = new DelegateCommand(_ => AddNewField());
            // The form is looked up by DbfName as a dictionary key, and hidden and type-excluded
            // fields are dropped. With no matching form the list is empty, so UnusedFields is
            // empty and AddNewField does nothing.
            AllFields = DbfDefinitions.Forms.ContainsKey(_element.DbfName)
                ? DbfDefinitions.Forms[_element.DbfName].Fields.Where(f => !f.IsHidden && !DbfDefinitions.TypeExcludedFieldNames.Contains(f.Name.ToLowerInvariant())).ToList()
                : new List<FormField>();

            // Computed once from AllFields and not refreshed later.
            _allowedFields = AllFields.Select(f => f.FriendliestName).ToArray();
        }

        public string Name
        {
            get { return _element.Name; }
            set
            {
                // An invalid name is not written to the element; the "Name" error is stored and
                // the old value stays.
                if (IsValidName(value))
                {
                    ValidationErrors.Remove("Name");
                    SetPersistedProperty(_element, () => _element.Name, value, () => Name);
                }
                else
                    ValidationErrors["Name"] = Strings.ValidationMessages_NameIsNotUnique;
            }
        }

        public string ElementTypeLabel
        {
            get
            {
                // This matches on the form's Filename rather than the dictionary key.
                // SingleOrDefault throws if two forms share the same filename.
                var form = DbfDefinitions.Forms.Values.SingleOrDefault(value => value.Filename.Equals(_element.DbfName));
                var label = form != null ? form.SingularTitle : Strings.EquipmentViewModel_MissingElementType;

                // For example, a state element whose NAME field is "Open" shows "label - Open";
                // any other element shows only the label.
                return string.IsNullOrEmpty(NameFieldValue) || !IsStateElement ? label : label + " - " + NameFieldValue;
            }
        }

        public bool IsStateElement
        {
            get { return _element.DbfName.Equals(DbfDefinitions.DbfNameEquipmentStates, StringComparison.InvariantCultureIgnoreCase); }
        }

        public string NameFieldValue
        {
            get
            {
                // Matches the DbfField name "NAME" ignoring case, and returns an empty string when
                // there is no such field.
                var nameField = Fields.FirstOrDefault(f => f.DbfField.Name.Equals("NAME", StringComparison.InvariantCultureIgnoreCase));
                return nameField == null ? string.Empty : nameField.Value;
            }
        }

        public FieldViewModelCollection Fields { get { return _fields; } }

        public IEnumerable<string> AllowedFields { get { return _allowedFields; } }

        public IEnumerable<FormField> UnusedFields
        {
            get
            {
                // Except uses FormField's own equality, and fields with no DbfField are skipped.
                // The guid field is then filtered out so it is never offered.
                var list = AllFields.Except(Fields.Where(f => f.DbfField != null).Select(f => f.DbfField)).ToList();
                var wherein = list.Where(dbfField => dbfField != null && !dbfField.Name.Equals("guid" ,StringComparison.InvariantCultureIgnoreCase)).ToList();
                return wherein;
            }
        }

        public void DeleteField(FieldViewModel fieldViewModel)
        {
            Fields.Remove(fieldViewModel);
            Element.Fields.Remove(fieldViewModel.Field);
            // Raised so the removed form field becomes available to add again.
            OnPropertyChanged(() => UnusedFields);
            IsDirty = true;
        }

        public class FieldViewModelCollection : ObservableCollection<FieldViewModel>
        {
            private readonly ElementViewModel _vm;

            public FieldViewModelCollection(ElementViewModel elementViewModel)
                : base(elementViewModel._element.Fields.Where(f => !f.Hidden
                                                                   && f.DbfField != null
                                                                   && !DbfDefinitions.TypeExcludedFieldNames.Contains(f.DbfField.Name, StringComparer.InvariantCultureIgnoreCase)).Select(f => new FieldViewModel(f, elementViewModel)))
            {
                _vm = elementViewModel;
                foreach (var field in Items)
                    field.PropertyChanged += OnFieldPropertyChanged;
            }

            void OnFieldPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
            {
                // Only "IsDirty" is forwarded; other child property changes are ignored here.
                if (propertyChangedEventArgs.PropertyName == "IsDirty")
                {
                    _vm.OnPropertyChanged(() => _vm.Fields);
                    _vm.IsDirty = true;
                }
            }

            protected override void InsertItem(int index, FieldViewModel item)
            {
                item.ElementViewModel = _vm;
                item.PropertyChanged += OnFieldPropertyChanged;
                // The Field is appended to the end of the element's list whatever the index, so
                // the element's order can differ from this collection's order.
                _vm._element.Fields.Add(item.Field);
                base.InsertItem(index, item);
            }

            protected override void RemoveItem(int index)
            {
                var field = Items[index];
                field.PropertyChanged -= OnFieldPropertyChanged;
                // Removes by Name, so every element field sharing that name is removed, not only
                // this one.
                _vm._element.Fields.RemoveAll(f => f.Name == field.Name);
                base.RemoveItem(index);
            }
        }

        public bool IsRenaming { get { return _isRenaming; } set { SetProperty(ref _isRenaming, value, () => IsRenaming); } }
        public ItemViewModel Item { get { return _item; } }
        public Element Element { get { return _element; } }
        public bool IsExpanded { get { return _isExpanded; } set { SetProperty(ref _isExpanded, value, () => IsExpanded); } }
        public void AddEquipField() { _element.AddEquipField(); }

        public ICommand AddNewElementFieldCommand { get { return _addNewElementFieldCommand; } }

        public void Delete()
        {
            // The owning item removes the element from its collection.
            Item.DeleteElement(this);
        }

        public void RefreshElementTypeLabel()
        {
            OnPropertyChanged(() => ElementTypeLabel);
        }

        /// <summary>
        /// Rejects null or whitespace names, then checks elements of every item in the type except
        /// this one, ignoring case. For example, "pump" fails if another element is named "Pump".
        /// </summary>
        private bool IsValidName(string newName) { return !string.IsNullOrWhiteSpace(newName) && !_item.TypeViewModel.Items.SelectMany(i => i.Elements).Except(new[] {this}).Any(e => e.Name.Equals(newName, StringComparison.InvariantCultureIgnoreCase)); }

        
        private void AddNewField()
        {
          // Runs before Fields.Add. A new blank field has no DbfField, so UnusedFields would not
          // exclude it anyway. Nothing is added when every allowed field is already in use, or
          // when no form definition matched.
          var unused = UnusedFields.FirstOrDefault();
          if (unused == null)
              return;

          var field = new FieldViewModel(new Field(), this);
          Fields.Add(field);

          // The name comes from the first unused form field's FriendliestName and is set after the
          // field has joined the collection.
          field.Name = unused.FriendliestName;

          OnPropertyChanged(() => Fields);
          OnPropertyChanged(() => UnusedFields);
          IsDirty = true;
        }

        public string DeleteConfirmMessage {
                // Uses ElementTypeLabel, so for a state element the message also includes the NAME
                // value.
                get { return string.Format(Strings.MessageBox_ConfirmDeleteElement_Text, ElementTypeLabel); }
        }

        /// <summary>
        /// Deletion is allowed only while the owning type view model is not read-only.
        /// </summary>
        public bool CanDelete { get { return _item.TypeViewModel.IsNotReadOnly; } }
    }
}
