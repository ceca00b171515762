/*
 * Presents one parameter group of an equipment type for editing and keeps its list of parameter
 * view models in step with the group's model list. The constructor wraps each existing model
 * parameter. After that, additions to the observable Parameters collection are pushed into the
 * model by OnParameterCollectionChanged, while DeleteParameter removes entries from both lists
 * itself. Changes reported by child parameters are turned into IsDirty on the group and forwarded
 * through ParameterChanged. A top-level group is fixed: it shows a resource name, and renaming,
 * Name changes and Delete do nothing for it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

using ActiproSoftware.Windows.Extensions;

using JaldeMex.Scada.EquipmentEditor.Model;
using JaldeMex.Scada.EquipmentEditor.Shell.Resources;
using JaldeMex.Scada.EquipmentEditor.Shell.Util;

namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
    public class ParameterGroupViewModel : ViewModelBase, IRenamable, IDeletable
    {
        private readonly ParameterGroup _parameterGroup;

        private readonly ObservableCollection<ParameterViewModel> _parameters = new ObservableCollection<ParameterViewModel>();

        private readonly EquipmentTypeViewModel _typeViewModel;

        /// <summary>
        /// False only for the top-level group; Name, IsRenaming and Delete all check it before
        /// acting.
        /// </summary>
        private readonly bool _isEditable;

        private bool _isExpanded;

        private readonly ICommand _addParameterCommand;
        /// <summary>
        /// Set only for the top-level group; it stays null for other groups, so DisplayName falls
        /// back to the model's Name.
        /// </summary>
        private readonly string _displayName;
        private bool _isRenaming;

        public ParameterGroupViewModel(ParameterGroup parameterGroup, EquipmentTypeViewModel typeViewModel)
        {
            _addParameterCommand = new DelegateCommand(o => AddParameter());
            this.ToggleIsExpandedCommand = new DelegateCommand(o => this.ToggleIsExpanded());
            _parameterGroup = parameterGroup;
            _typeViewModel = typeViewModel;
            this.NameSource = new ParameterGroupViewModelNameProvider(this);
            if (parameterGroup.IsTopLevel)
            {
                _isEditable = false;
                _displayName = Strings.ParameterGroupViewModel_ParameterGroupName;
            }
            else
            {
                _isEditable = true;
            }

            // The existing parameters are wrapped and subscribed here so that their IsDirty
            // changes reach this group.
            var parameterViewModels = _parameterGroup.Parameters.Select(
                p =>
                {
                    var viewModel = new ParameterViewModel(p, this);
                    viewModel.PropertyChanged += OnChildPropertyChanged;
                    return viewModel;
                });
            // The collection handler is attached only after this AddRange, so loading existing
            // parameters neither adds them to the model a second time nor marks the group dirty.
            this.Parameters.AddRange(parameterViewModels);

            _parameters.CollectionChanged += OnParameterCollectionChanged;
        }

        public ICommand ToggleIsExpandedCommand { get; private set; }
        public INameSource NameSource { get; }

        public string DisplayName
        {
            get => this._displayName ?? this.Name;

            set => this.Name = value;
        }

        public string Name
        {
            get => _parameterGroup.Name;

            set
            {
                // For a top-level group the assignment is ignored without recording any validation
                // error.
                if (IsEditable)
                {
                    if (IsValidName(value))
                    {
                        // Errors are kept under both keys because DisplayName writes through to
                        // Name, so a view bound to either property shows the error state.
                        ValidationErrors.Remove("Name");
                        ValidationErrors.Remove("DisplayName");
                        this.SetPersistedProperty(_parameterGroup, () => _parameterGroup.Name, value, () => Name, () => DisplayName);
                    }
                    else
                    {
                        // An invalid name is never written to the model; the old name stays and
                        // only the errors are recorded.
                        ValidationErrors["Name"] = Strings.ValidationMessages_NameIsNotUnique;
                        ValidationErrors["DisplayName"] = Strings.ValidationMessages_NameIsNotUnique;
                    }
                }
            }
        }

        public bool IsNotReadOnly => _typeViewModel.IsNotReadOnly;

        public bool IsRenaming
        { 
            get => this._isRenaming;

            set
            {
                // A top-level group can never enter renaming mode.
                if (this.IsEditable)
                {
                    this.SetProperty(ref _isRenaming, value, () => IsRenaming);
                }
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;

            set => this.SetProperty(ref _isExpanded, value, () => IsExpanded);
        }

        public ObservableCollection<ParameterViewModel> Parameters => _parameters;

        public ParameterGroup ParameterGroup => _parameterGroup;

        public bool IsEditable => _isEditable;

        public ICommand AddParameterCommand => _addParameterCommand;

        public void Delete()
        {
            if (this.IsEditable)
            {
                // A copy is iterated because DeleteParameter removes items from Parameters during
                // the loop.
                foreach (var parameterViewModel in this.Parameters.ToList())
                {
                    this.DeleteParameter(parameterViewModel);
                }

                // The group is removed from its type only after all of its parameters have been
                // removed from the model.
                _typeViewModel.DeleteParameterGroup(this);
            }
        }

        /// <summary>
        /// Only the view model is added here; OnParameterCollectionChanged then subscribes to it
        /// and appends the new model parameter to the group.
        /// </summary>
        private void AddParameter()
        {
            var parameter = new Parameter();
            parameter.Group = this.ParameterGroup;
            var pvm = new ParameterViewModel(parameter, this);
            this.Parameters.Add(pvm);
        }

        public void DeleteParameter(ParameterViewModel paramToDelete)
        {
            // The model is updated first. The Remove call below has no NewItems, so the collection
            // handler only marks the group dirty.
            _parameterGroup.Parameters.Remove(paramToDelete.Parameter);
            this.Parameters.Remove(paramToDelete);
        }

        /// <summary>
        /// Runs for every collection change, including removals; only added items are tied to the
        /// model, and every change sets IsDirty.
        /// </summary>
        private void OnParameterCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (args.NewItems != null)
            {
                foreach (var item in args.NewItems.OfType<ParameterViewModel>())
                {
                    item.Parameter.Group = _parameterGroup;
                    item.PropertyChanged += OnChildPropertyChanged;
                    _parameterGroup.Parameters.Add(item.Parameter);
                }
            }

            this.IsDirty = true;
        }

        private void OnChildPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals(nameof(this.IsDirty)))
            {
                // Only a child's IsDirty change makes the group dirty, but every child property
                // change is still forwarded below with the child as sender.
                this.IsDirty = true;
            }

            this.ParameterChanged?.Invoke(sender, args);
        }

        /// <summary>
        /// Each ParameterValue must refer to a parameter that this group wraps, because its field
        /// comes from the matching ParameterViewModel. The group title comes from NameSource, so it
        /// follows later renames.
        /// </summary>
        public EditableFieldGroup GetEditableFieldGroup(EquipmentViewModel equipmentViewModel, List<ParameterValue> parameterValues)
        {
            var efg = new EditableFieldGroup(this.NameSource);

            efg.EditableFields.AddRange(
                parameterValues.Select(
                    p => GetParameterViewModel(p.Parameter).GetEditableField(equipmentViewModel, p)));
            return efg;
        }

        private ParameterViewModel GetParameterViewModel(Parameter parameter)
        {
            // Matches by model reference. SingleOrDefault throws if two view models wrap the same
            // parameter.
            return this.Parameters.SingleOrDefault(pvm => pvm.Parameter == parameter);
        }

        /// <summary>
        /// Rejects blank names and any name that matches another group of the same type when case
        /// is ignored. For example, "Pumps" is refused if a group named "pumps" already exists.
        /// </summary>
        private bool IsValidName(string newName)
        {
            if (string.IsNullOrWhiteSpace(newName))
            {
                return false;
            }

            // Can't rename to an existing param group name
            var otherParamGroups = _typeViewModel.ParameterGroups.Except(new[] { this });
            var paramGroupNames = otherParamGroups.Select(g => g.Name);
            if (paramGroupNames.Any(gn => gn.Equals(newName, StringComparison.InvariantCultureIgnoreCase)))
            {
                return false;
            }

            return true;
        }

        public event PropertyChangedEventHandler ParameterChanged;

        private void ToggleIsExpanded()
        {
            this.IsExpanded = !this.IsExpanded;
        }

        public string DeleteConfirmMessage
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// This depends only on whether the type is read-only. Delete itself still does nothing for
        /// a top-level group.
        /// </summary>
        public bool CanDelete
        {
            get { return _typeViewModel.IsNotReadOnly; }
        }

        /// <summary>
        /// Reads DisplayName on each access, so anything that holds this source sees renames and
        /// the resource name of a top-level group.
        /// </summary>
        private class ParameterGroupViewModelNameProvider : INameSource
        {
            private readonly ParameterGroupViewModel parameterGroupViewModel;

            public ParameterGroupViewModelNameProvider(ParameterGroupViewModel parameterGroupViewModel)
            {
                this.parameterGroupViewModel = parameterGroupViewModel ?? throw new ArgumentNullException(nameof(parameterGroupViewModel));
            }

            public string Name => parameterGroupViewModel.DisplayName;
        }
    }
}
