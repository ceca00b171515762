/*
 * Wraps one Item of an equipment type for the editor tree and mirrors its Element list as
 * ElementViewModels, keeping the view-model list and the model list in step on every add and
 * delete. Property changes on child elements bubble up as Elements notifications and as IsDirty.
 * Collection changes refresh the element types that can still be added and the accumulator flag.
 * Renames are checked against the sibling items of the owning EquipmentTypeViewModel, which also
 * receives duplicates and carries out deletion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using JaldeMex.Scada.EquipmentEditor.Model;
using JaldeMex.Scada.EquipmentEditor.Model.Dbf;
using JaldeMex.Scada.EquipmentEditor.Shell.Configuration;
using JaldeMex.Scada.EquipmentEditor.Shell.Resources;
using JaldeMex.Scada.EquipmentEditor.Shell.Util;

namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
    public class ItemViewModel : TreeItemViewModelBase, IRenamable, IDeletable
    {
        /// <summary>
        /// Icons are shared by every instance; accumulator items use a separate pair, chosen once
        /// in SetIcon.
        /// </summary>
        private static readonly ImageSource ItemIcon =
            ResourceHelper.LoadBitmapFromResource("Resources/EquipmentTypeProperties32.png");

        private static readonly ImageSource SelectedItemIcon =
            ResourceHelper.LoadBitmapFromResource("Resources/EquipmentTypePropertiesWhite32.png");

        private static readonly ImageSource AccumulatorItemIcon =
            ResourceHelper.LoadBitmapFromResource("Resources/AccumulatorItemIcon.png");

        private static readonly ImageSource SelectedAccumulatorItemIcon =
            ResourceHelper.LoadBitmapFromResource("Resources/AccumulatorItemIconWhite.png");

        private readonly Item _item;
        private readonly EquipmentTypeViewModel _typeViewModel;
        private readonly ObservableCollection<ElementViewModel> _elements = new ObservableCollection<ElementViewModel>();
        private readonly ICommand _addElementCommand;
        private readonly ICommand _duplicateItemCommand;
        private bool _isRenaming;

        /// <summary>
        /// Existing elements are wrapped before Elements_CollectionChanged is attached, so the
        /// initial fill does not raise it. UpdateIsAccumulatorItem must run before SetIcon, because
        /// SetIcon reads the flag.
        /// </summary>
        public ItemViewModel(Item item, EquipmentTypeViewModel typeViewModel)
        {
            _item = item;
            _typeViewModel = typeViewModel;
            _addElementCommand = new DelegateCommand(o => AddNewElement((TorlerenForm)o));
            _duplicateItemCommand = new DelegateCommand(o => Duplicate());

            foreach (Element element in item.Elements)
                AddElement(element);

            UpdateIsAccumulatorItem();
            SetIcon();
            Elements.CollectionChanged += Elements_CollectionChanged;
        }

        public ObservableCollection<ElementViewModel> Elements
        {
            get { return _elements; }
        }

        public string Name
        {
            get { return _item.Name; }
            // An invalid name leaves the item's name unchanged and stores the message under the
            // "Name" key. A valid name clears that key, and because the rename is manual, the item
            // is no longer treated as generated.
            set
            {
                if (IsValidName(value))
                {
                    ValidationErrors.Remove("Name");
                    SetPersistedProperty(_item, () => _item.Name, value, () => Name);
                    GeneratedByEquipmentEditor = false;
                }
                else
                {
                    ValidationErrors["Name"] = Strings.ValidationMessages_NameIsNotUnique;
                }
            }
        }

        public bool IsRenaming
        {
            get { return _isRenaming; }
            // The flag is forced to false while the owning type is read-only, so renaming can only
            // start on editable types.
            set { SetProperty(ref _isRenaming, value && _typeViewModel.IsNotReadOnly, () => IsRenaming); }
        }


        public Item Item
        {
            get { return _item; }
        }

        public bool GeneratedByEquipmentEditor
        {
            get { return _item.GeneratedByEquipmentEditor; }
            set 
            {
                // Every element gets its equip field before the flag is cleared. Setting false
                // when the flag is already false skips this and raises no change.
                if (_item.GeneratedByEquipmentEditor && !value)
                {   //if flag used to be set and now is set to false
                    foreach (ElementViewModel elementViewModel in Elements)
                    {
                        elementViewModel.AddEquipField();
                    }
                }

                if (value == _item.GeneratedByEquipmentEditor)
                    return;

                _item.GeneratedByEquipmentEditor = value;
                OnPropertyChanged(() => GeneratedByEquipmentEditor);
            }
        }

        public List<TorlerenForm> AllowedElementTypes
        {
            // Reevaluated on each read; Elements_CollectionChanged raises a notification so bound
            // lists pick up the new set.
            get { return DbfDefinitions.Forms.Values.Where(IsFormTypeAvailableToAdd).ToList(); }
        }

        public ICommand AddElementCommand
        {
            get { return _addElementCommand; }
        }

        public ICommand DuplicateItemCommand
        {
            get { return _duplicateItemCommand; }
        }


        public bool IsAccumulatorItem { get; set; }


        #region AddElement
        public TorlerenForm NewElementType { get; set; }


        #endregion

        public EquipmentTypeViewModel TypeViewModel
        {
            get { return _typeViewModel; }
        }

        public void AddElement(Element element, bool expanded = false)
        {
            // Subscribing here lets element changes mark this item dirty; DeleteElement removes
            // the same handler.
            var elementViewModel = new ElementViewModel(element, this) {IsExpanded = expanded};
            elementViewModel.PropertyChanged += OnElementPropertyChanged;
            Elements.Add(elementViewModel);
        }

        public void Delete()
        {
            // The handler is detached before the owning type removes the item, so this view model
            // no longer reacts to its collection.
            Elements.CollectionChanged -= Elements_CollectionChanged;
            _typeViewModel.DeleteItem(_item);
        }

        public void DeleteElement(ElementViewModel elementViewModel)
        {
            // The element is removed from both the view-model list and the model's Elements before
            // the item is marked dirty.
            elementViewModel.PropertyChanged -= OnElementPropertyChanged;
            Elements.Remove(elementViewModel);
            _item.Elements.Remove(elementViewModel.Element);
            IsDirty = true;
        }

        private void SetIcon()
        {
            if (IsAccumulatorItem)
            {
                Icon = AccumulatorItemIcon;
                SelectedIcon = SelectedAccumulatorItemIcon;
            }
            else
            {
                Icon = ItemIcon;
                SelectedIcon = SelectedItemIcon;
            }

            Icon.Freeze();
            SelectedIcon.Freeze();
        }

        private void Duplicate()
        {
            // The predicate reports a clash when any sibling item already has the name, ignoring
            // case, and MakeUnique is given the "{0}_{1}" pattern.
            string newName = Name.MakeUnique("{0}_{1}",
                n => _typeViewModel.Items.Any(i => i.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));
            var item = _item.DuplicateAndMove(_typeViewModel.Type, newName, true);
            // The copy opens in rename mode. It is added to the type view model and to the model
            // type, then selected, and its changes are forwarded to the type view model.
            var itemViewModel = new ItemViewModel(item, _typeViewModel) {IsRenaming = true};
            _typeViewModel.Items.Add(itemViewModel);
            _typeViewModel.Type.Items.Add(item);
            _typeViewModel.SelectedItem = itemViewModel;
            itemViewModel.PropertyChanged += _typeViewModel.OnChildPropertyChanged;
        }


        private void Elements_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(() => AllowedElementTypes);
            UpdateIsAccumulatorItem();
        }

        /// <summary>
        /// The flag becomes true only when there is at least one element and every element uses the
        /// accumulator DBF; otherwise the current value is kept. The notification is raised either
        /// way.
        /// </summary>
        private void UpdateIsAccumulatorItem()
        {
            if (Elements.Any())
            {
                if (Elements.All(el => el.Element.DbfName == DbfDefinitions.DbfNameAccumulator))
                    IsAccumulatorItem = true;
            }

            OnPropertyChanged(() => IsAccumulatorItem);
        }

        private bool IsFormTypeAvailableToAdd(TorlerenForm form)
        {
            // A form qualifies only if it has an item field and its title is not in the configured
            // obsolete list.
            if (form.HasItemField &&
                !AppConfiguration.Instance.ObsoleteElementTypes.Contains(form.Title))
            {
                // Device forms can be added any number of times. Any other type is allowed only
                // while no existing element has that type; for example, a second element of an
                // already present non-device type is excluded.
                if (form.Type == TorlerenFormType.Device || Elements.All(
                    e => TorlerenForm.GetTypeFromFileName(e.Element.DbfName) != form.Type))
                {
                    // The accumulator DBF is never offered, ignoring case, even when the other
                    // checks pass.
                    return !form.Filename.Equals(DbfDefinitions.DbfNameAccumulator,
                        StringComparison.InvariantCultureIgnoreCase);
                }
            }
            return false;
        }
        private void AddNewElement(TorlerenForm newElementType)
        {
            string proposedName = Strings.AddElementDialog_NewElementName;
            // The default name is made unique across the elements of all items of the type, not
            // just this item, ignoring case.
            var newElement = new Element
                {
                    DbfName = newElementType.Filename,
                    Name = proposedName.MakeUnique("{0}_{1}",
                        n => TypeViewModel.Items.SelectMany(i => i.Elements).Any(
                            e => e.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase))),
                    Item = _item,
                    Filter = "'{equipment.type}={type.name}'"
                };
            // Default fields are added before the element joins the model. Adding the view model
            // then raises CollectionChanged, and the new element shows expanded.
            newElement.AddDefaultFields();
            _item.Elements.Add(newElement);
            AddElement(newElement, true);
            IsDirty = true;
        }


        private void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any child property change is re-raised as Elements; only an "IsDirty" change also
            // dirties this item.
            OnPropertyChanged(() => Elements);
            if (e.PropertyName.Equals("IsDirty"))
                IsDirty = true;
        }

        private bool IsValidName(string newName)
        {
            // Rejects blank names, names with '{', '}' or '.', and names used by another item of
            // the same type, ignoring case. This item itself is excluded, so keeping the current
            // name passes.
            return !string.IsNullOrWhiteSpace(newName) &&
                   newName.IndexOfAny("{}.".ToCharArray()) == -1 &&
                   !_typeViewModel.Items.Except(new[] {this})
                       .Any(e => e.Name.Equals(newName, StringComparison.InvariantCultureIgnoreCase));
        }


        #region IDeleteCommand Members

        public string DeleteConfirmMessage
        {
            get { return string.Format(Strings.MessageBox_ConfirmDeleteItem_Text, Name); }
        }

        public bool CanDelete
        {
            get { return _typeViewModel.IsNotReadOnly; }
        }

        #endregion
    }
}
