/*
 * Presents one genie of an equipment type in the editor tree and keeps a collection of property
 * view models in step with the genie model's property list. Construction checks the genie name
 * against the project's genie names and clears the model's properties when no match exists. It
 * then wraps each remaining property and only afterwards listens for collection changes. Renaming,
 * duplication and deletion go through the owning equipment type view model, which holds the genie
 * list and the selection. Changes in any property surface as a GenieProperties notification, and
 * an IsDirty change from a property marks this genie dirty too.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using JaldeMex.Scada.EquipmentEditor.Model;
using JaldeMex.Scada.EquipmentEditor.Model.Dbf;
using JaldeMex.Scada.EquipmentEditor.Shell.Resources;
using JaldeMex.Scada.EquipmentEditor.Shell.Util;

namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
    public class GenieViewModel : TreeItemViewModelBase, IRenamable, IDeletable
    {
        private readonly Model.Genie _genie;
        private readonly EquipmentTypeViewModel _typeViewModel;

        public GenieViewModel(Model.Genie genie, EquipmentTypeViewModel typeViewModel)
        {
            _genie = genie;
            _typeViewModel = typeViewModel;

            // An unknown base genie name leaves the Name error set and empties the model's
            // property list, so the loop below wraps nothing.
            if (!IsGenieExist(_genie.BaseGenieName))
            {
                ValidationErrors["Name"] = Strings.ValidationMessages_GenieIsNotExist;
                _genie.GenieProperties.Clear();
            }
            
            _duplicateGenieCommand = new DelegateCommand(o => Duplicate());

            foreach (var prop in genie.GenieProperties)
                AddGenieProperties(prop, false);

            SetIcon();
    
            // Subscribed after the initial adds, so filling the collection raises no
            // GenieProperties notification.
            GenieProperties.CollectionChanged += GenieProperties_CollectionChanged;
        }

        #region GenieProperties

        private readonly ObservableCollection<GeniePropertyViewModel> _genieProperties = new ObservableCollection<GeniePropertyViewModel>();

        public ObservableCollection<GeniePropertyViewModel> GenieProperties
        {
            get
            {
                return _genieProperties;
            }
        }
        #endregion

        #region IRenamable

        #region Name

        public string Name
        {
            get => _genie.BaseGenieName;
            set
            {

                // The Name error is set or cleared from the new value before that value is stored.
                if (IsGenieExist(value))
                {
                    ValidationErrors.Remove("Name");
                }
                else
                {
                    ValidationErrors["Name"] = Strings.ValidationMessages_GenieIsNotExist;
                }

                // The genie is taken out of the type's list and added back after the name is
                // stored, which puts it at the end of that list, and it is then made the selected
                // genie.
                TypeViewModel.Genies.Remove(this);
                SetPersistedProperty(_genie, () => _genie.BaseGenieName, value, () => Name);
                TypeViewModel.Genies.Add(this);
                TypeViewModel.SelectedGenie = this;

                // A valid genie refreshes the type's genies. Otherwise every property view model
                // is removed, and each removal also drops the property from the model.
                if (IsValid)
                    TypeViewModel.RefreshGenie();
                else
                    RemoveGenieProperties();
            }
        }

        #endregion

        #region ImportedGenieNameList

        /// <summary>
        /// Static, so every GenieViewModel returns the same list instance.
        /// </summary>
        private static readonly List<string> _importedGenieNameList = new List<string>();

        public List<string> ImportedGenieNameList
        {
            get => _importedGenieNameList;
        }

        #endregion

        #region IsRenaming

        private bool _isRenaming;

        public bool IsRenaming
        {
            get => _isRenaming;
            // A request to start renaming is stored as false while the equipment type is
            // read-only.
            set => SetProperty(ref _isRenaming, value && _typeViewModel.IsNotReadOnly, () => IsRenaming);
        }

        #endregion

        #endregion

        #region Genie

        public Model.Genie Genie => _genie;

        #endregion


        #region Icon

        private static readonly ImageSource GenieIcon = ResourceHelper.LoadBitmapFromResource("Resources/EquipmentTypeProperties32.png");
        private static readonly ImageSource SelectedGenieIcon = ResourceHelper.LoadBitmapFromResource("Resources/EquipmentTypePropertiesWhite32.png");

        #endregion

        #region Commands

        public ICommand AddGeniePropertyCommand
        {
            get
            {
                return null;
            }
        }

        private readonly ICommand _duplicateGenieCommand;
        public ICommand DuplicateGenieCommand
        {
            get
            {
                return _duplicateGenieCommand;
            }
        }
        #endregion

        #region NewGenieProperty

        public TorlerenForm NewGeniePropertyType { get; set; }

        #endregion

        #region TypeViewModel

        public EquipmentTypeViewModel TypeViewModel => _typeViewModel;

        #endregion

        #region Public methods

        public void AddGenieProperties(GenieProperty prop, bool expanded)
        {
            // IsExpanded is set before the handler is attached, so it does not bubble up as a
            // change of this genie.
            var vm = new GeniePropertyViewModel(prop, this);
            vm.IsExpanded = expanded;
            vm.PropertyChanged += OnGeniePropertyPropertyChanged;
            GenieProperties.Add(vm);
        }

        #region IDeletable

        public void Delete()
        {
            // Detaches this genie's own collection handler before the type removes the genie
            // model.
            GenieProperties.CollectionChanged -= GenieProperties_CollectionChanged;
            _typeViewModel.DeleteGenie(_genie);
        }

        public void DeleteGenieProperty(GeniePropertyViewModel geniePropertyViewModel)
        {
            // Removing from both the view model collection and the model keeps them matched. The
            // genie is marked dirty even when the item was not present.
            geniePropertyViewModel.PropertyChanged -= OnGeniePropertyPropertyChanged;
            GenieProperties.Remove(geniePropertyViewModel);
            _genie.GenieProperties.Remove(geniePropertyViewModel.GenieProperty);
            IsDirty = true;
        }

        public string DeleteConfirmMessage
        {
            get
            {
                return string.Format(Strings.MessageBox_ConfirmDeleteItem_Text, Name);
            }
        }

        public bool CanDelete
        {
            get { return _typeViewModel.IsNotReadOnly; }
        }

        #endregion

        #endregion


        #region HasGenieProperty
        
        public bool HasGenieProperty(GenieProperty prop)
        {
            // Matches by reference to the model object, not by name.
            foreach (GeniePropertyViewModel gp in GenieProperties)
                if (gp.GenieProperty== prop)
                    return true;

            return false;
        }

        #endregion

        #region RefreshGenieProperties

        public void RefreshGenieProperties()
        {
            // First adds view models for model properties that lack one, then removes view models
            // whose name the model no longer has.
            foreach (GenieProperty gp in Genie.GenieProperties)
                if (!HasGenieProperty(gp))
                    AddGenieProperties(gp, false);

            // Removals are gathered first because DeleteGenieProperty changes GenieProperties, and
            // changing an ObservableCollection while enumerating it throws.
            var geniePropToRemove = new List<GeniePropertyViewModel>();

            foreach (GeniePropertyViewModel gp in GenieProperties)
                if (!Genie.HasGenieProperty(gp.Name))
                    geniePropToRemove.Add(gp);

            foreach (GeniePropertyViewModel tp in geniePropToRemove)
                DeleteGenieProperty(tp);


        }
        #endregion

        #region Private methods

        private void SetIcon()
        {
            // The two images are static and shared by every genie view model; they are frozen
            // after assignment.
            Icon = GenieIcon;
            SelectedIcon = SelectedGenieIcon;
            Icon.Freeze();
            SelectedIcon.Freeze();
        }

        private void Duplicate()
        {
            // The copy gets a name that no genie of the type already has, compared without regard
            // to case.
            string newName = Name.MakeUnique("{0}_{1}", n => _typeViewModel.Genies.Any(g => g.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));
            var newGenie = _genie.DuplicateAndMove(_typeViewModel.Type, newName, true);
            // IsRenaming is set after construction and stays false while the type is read-only.
            var genieViewModel = new GenieViewModel(newGenie, _typeViewModel) { IsRenaming = true };

            // The copy goes into both the type view model's list and the type model's list so the
            // two stay matched.
            _typeViewModel.Genies.Add(genieViewModel);
            _typeViewModel.Type.Genies.Add(newGenie);


            _typeViewModel.SelectedGenie = genieViewModel;
            // The duplicate is wired to the type's child change handler only after it has been
            // added and selected.
            genieViewModel.PropertyChanged += _typeViewModel.OnChildPropertyChanged;
        }

        private void GenieProperties_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(() => GenieProperties);
        }

        private void OnGeniePropertyPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change of a child raises a GenieProperties notification; only an
            // IsDirty change also marks this genie dirty.
            OnPropertyChanged(() => GenieProperties);
            if (e.PropertyName.Equals("IsDirty"))
                IsDirty=true;
        }

       
        #endregion


        private bool IsGenieExist(string newName)
        {
            // The match ignores case, so "Pump" finds a project genie named "PUMP".
            return TypeViewModel.Project.Project.GenieNames.Any(g => g.Equals(newName, StringComparison.InvariantCultureIgnoreCase));
        }

        private void RemoveGenieProperties()
        {
            // Iterates over a snapshot because DeleteGenieProperty removes each item from
            // GenieProperties.
            var props = GenieProperties.ToList();

            foreach (var gp in props)
            {
                DeleteGenieProperty(gp);
            }
        }

    }
}
