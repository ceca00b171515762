/*
 * A tree-node view model wraps one Equipment model object so the editor can rename, move, clone,
 * add, delete, save and revert it and show its fields as editable groups. The constructor builds
 * the groups from the model's base fields, parameters and genies. It then subscribes to the
 * equipment type view model's parameter-group and genie collections, so later edits to the type
 * flow into this node's groups and model. It also wraps every child Equipment recursively, so one
 * call builds a whole subtree. Field edits set IsDirty, and Save writes each dirty node and then
 * recurses into its children. Rename, move and clone first offer to deal with unsaved changes,
 * keep sibling names unique without regard to case, and end by saving.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ActiproSoftware.Windows.Extensions;
using JaldeMex.Scada.EquipmentEditor.Model;
using JaldeMex.Scada.EquipmentEditor.Shell.Resources;
using JaldeMex.Scada.EquipmentEditor.Shell.Util;
using JaldeMex.Scada.EquipmentEditor.Shell.Views;
using NLog;

namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
    /// <summary>
    /// Every child in Children is treated as an EquipmentViewModel: FindDirty and Delete cast them,
    /// so a child of any other type makes those calls throw.
    /// </summary>
    public class EquipmentViewModel : TreeItemViewModelBase, ISaveable, IRenamable, IDeletable
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private readonly EquipmentEditorViewModel _editor;
        private readonly Equipment _equipment;
        /// <summary>
        /// Holds the editor's OnEquipmentPropertyChanged so that each property change on this node
        /// is also reported to the editor.
        /// </summary>
        private readonly PropertyChangedEventHandler _changedEventHandler;
        /// <summary>
        /// The first entry is the base-fields group when it has fields, followed by one group per
        /// parameter group that has fields. Groups are added lazily when a type group gains its
        /// first parameter and dropped when their last field goes.
        /// </summary>
        private readonly ObservableCollection<EditableFieldGroup> _editGroups = new ObservableCollection<EditableFieldGroup>();
        /// <summary>
        /// One group per genie on the model, each named "Genie - " plus the genie's base name.
        /// FindMatchingGenieGroup depends on that exact naming.
        /// </summary>
        private readonly ObservableCollection<EditableFieldGroup> _genieGroup = new ObservableCollection<EditableFieldGroup>();
        /// <summary>
        /// Records which type parameter groups already have this node's handlers attached, so that
        /// RevertChanges calling BindGroupEvents again does not subscribe twice.
        /// </summary>
        private readonly HashSet<ParameterGroupViewModel> _boundGroups = new HashSet<ParameterGroupViewModel>();
        /// <summary>
        /// These images are static and shared by every node, and SetIcons freezes the one it picks.
        /// </summary>
        private static readonly ImageSource EquipmentIcon = ResourceHelper.LoadBitmapFromResource("Resources/Equipment32.png");
        private static readonly ImageSource SelectedEquipmentIcon = ResourceHelper.LoadBitmapFromResource("Resources/EquipmentWhite32.png");
        private static readonly ImageSource FolderIcon = ResourceHelper.LoadBitmapFromResource("Resources/Folder.png");
        private static readonly ImageSource SelectedFolderIcon = ResourceHelper.LoadBitmapFromResource("Resources/FolderWhite.png");
        /// <summary>
        /// Sets the display order of base fields by their display name; a name not listed gets 100
        /// and sorts after every listed one. For example "Comment" (3) comes before "Area" (7), and
        /// an unlisted "Vendor" (100) comes last.
        /// </summary>
        private static readonly Dictionary<string, int> FieldOrderMapping = new Dictionary<string, int>
        {
            {"Cluster Name", 0},
            {"Tag Prefix", 1},
            {"I/O Device", 2},
            {"Comment", 3},
            {"Page", 4},
            {"Help", 5},
            {"Location", 6},
            {"Area", 7},
            {"Default State", 8},
            {"Scheduled", 9},
            {"Device Schedule", 10},
            {"Schedule ID", 11},
            {"Composite", 12}
        };

        bool _isOpen;
        bool _isRenaming;

        ICommand _cloneCommand;
        ICommand _openCommand;
        ICommand _addEquipmentCommand;
        ICommand _insertGenieCommand;

        /// <summary>
        /// The order matters here: SetIcons reads the equipment argument before _equipment is
        /// stored, and EquipmentTypeViewModel must be set before GetParameterGroups, which reads
        /// its EquipmentFields.
        /// </summary>
        public EquipmentViewModel(Equipment equipment, TreeItemViewModelBase parent, EquipmentEditorViewModel editor)
            : base()
        {
            SetIcons(equipment);

            _equipment = equipment;
            Parent = parent;
            _editor = editor;

            // Adding to the null delegate field creates a delegate that holds only the editor's
            // handler.
            _changedEventHandler += editor.OnEquipmentPropertyChanged;
            PropertyChanged += _changedEventHandler;

            // Each node of a given type shares that type's view model, so the subscriptions below
            // make changes to the type reach every node of that type.
            EquipmentTypeViewModel = _editor.GetTypeViewModelForType(_equipment.EquipmentType);

            _cloneCommand = new DelegateCommand(o => DoClone());
            _openCommand = new DelegateCommand(o => _editor.OpenEquipment(this));
            _addEquipmentCommand = new DelegateCommand(o => DoAddEquipment());
            _insertGenieCommand = new DelegateCommand(o => InsertGenie(), o => CanInsertGenie());

            foreach (var group in GetParameterGroups())
            {
                AddEditGroup(group);
            }

            // The handlers stay attached to the type view model for the life of this node, and the
            // loop below binds groups that already exist before any change event arrives.
            EquipmentTypeViewModel.ParameterGroups.CollectionChanged += OnParameterGroupsChanged;
            foreach (var viewModel in EquipmentTypeViewModel.ParameterGroups)
            {
                BindGroupEvents(viewModel);
            }

            EquipmentTypeViewModel.Genies.CollectionChanged += OnGenieCollectionChanged;
            foreach (var genie in EquipmentTypeViewModel.Genies.OfType<GenieViewModel>())
            {
                // Genies that already exist are hooked here; genies added later are hooked in
                // OnGenieCollectionChanged.
                genie.GenieProperties.CollectionChanged += OnGeniePropertyCollectionChanged;
            }
            AddGenieGroup();

            IsExpanded = false;
            // Every child view model builds its own children in its constructor, so this one call
            // wraps the whole model subtree. The IsExpanded line before it collapses the new node.
            AddChild(_equipment.Children.Select(e => new EquipmentViewModel(e, this, _editor)).Cast<TreeItemViewModelBase>().ToArray());
        }

        /// <summary>
        /// Nothing happens when the new value equals the current name. An invalid name records a
        /// validation error and leaves the model unchanged.
        /// </summary>
        public string Name
        {
            get
            {
                return _equipment.Name;
            }

            set
            {
                if (value != _equipment.Name)
                {
                    if (IsValidName(value))
                    {
                        ValidationErrors.Remove("Name");

                        // Passes selectors for both Name and Path, since the full name changes
                        // along with the short name.
                        SetPersistedProperty(
                            _equipment,
                            () => _equipment.Name,
                            value,
                            () => Name,
                            () => Path);
                        // Marks every descendant dirty so that the Save below, which recurses into
                        // children, writes them as well.
                        SetChildrenDirty();
                        // Genie fields named "equip" or "equipment" show the full path, so they
                        // are refreshed before saving.
                        OnEquipmentNameChanged();
                        Save();
                    }
                    else
                    {
                        ValidationErrors["Name"] = Strings.ValidationMessages_NameIsNotUnique;
                    }
                }
            }
        }

        public string Path
        {
            get { return _equipment.FullName; }
        }

        public bool IsOpen
        {
            get { return _isOpen; }

            set { SetProperty(ref _isOpen, value, () => IsOpen); }
        }

        /// <summary>
        /// Prompting happens only when entering rename mode while this node or a descendant is
        /// dirty; leaving rename mode never prompts.
        /// </summary>
        public bool IsRenaming
        {
            get
            {
                return _isRenaming;
            }

            set
            {
                if (value && FindDirty())
                {
                    var result = System.Windows.MessageBox.Show(
                        Strings.MessageBox_TabUnsavedChanges_Text,
                        Strings.MessageBox_TabUnsavedChanges_Title,
                        MessageBoxButton.OKCancel);

                    // OK saves the subtree before renaming starts. Cancel, which is also the
                    // result when the dialog is closed, leaves IsRenaming unchanged.
                    if (result == MessageBoxResult.OK)
                    {
                        Save();
                    }

                    if (result == MessageBoxResult.Cancel)
                    {
                        return;
                    }
                }

                SetProperty(ref _isRenaming, value, () => IsRenaming);
            }
        }

        public ICommand CloneCommand
        {
            get { return _cloneCommand; }
        }

        public ICommand OpenCommand
        {
            get { return _openCommand; }
        }

        public ICommand AddNewEquipmentCommand
        {
            get { return _addEquipmentCommand; }
        }

        public ICommand InsertGenieCommand
        {
            get { return _insertGenieCommand; }
        }

        /// <summary>
        /// True only when the model has a type and that type has at least one genie.
        /// </summary>
        public bool HasGenieAssociation
        {
            get
            {
                if (_equipment.EquipmentType != null
                    && _equipment.EquipmentType.Genies.Count > 0)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Only the type's first genie is used; with no genie association the result is the empty
        /// string.
        /// </summary>
        public string GenieName
        {
            get
            {
                if (HasGenieAssociation)
                {
                    return _equipment.EquipmentType.Genies[0].BaseGenieName;
                }

                return "";
            }
        }

        public EquipmentTypeViewModel EquipmentTypeViewModel { get; private set; }

        public ObservableCollection<EditableFieldGroup> EditGroups
        {
            get { return _editGroups; }
        }

        public ObservableCollection<EditableFieldGroup> GenieGroup
        {
            get { return _genieGroup; }
        }

        public string ProjectPath
        {
            get
            {
                return _equipment.Project.ProjectPath;
            }
        }

        /// <summary>
        /// The model delete runs first. If it throws, the tree is left unchanged, and the error is
        /// logged and shown in a dialog.
        /// </summary>
        public void Delete()
        {
            try
            {
                _equipment.Delete();
                IsDirty = false;
                IsOpen = false;
                // Only this node and its direct children have IsDirty and IsOpen cleared here.
                foreach (var child in Children.Cast<EquipmentViewModel>())
                {
                    child.IsDirty = false;
                    child.IsOpen = false;
                }

                // Remove from model
                if (Parent == null)
                {
                    // A null Parent marks a top-level node, which lives in the editor's tree root;
                    // only the view list is changed for it.
                    _editor.EquipmentTreeRoot.Children.Remove(this);
                }
                else
                {
                    // For a nested node, both the view tree and the parent model's child list drop
                    // the item.
                    Parent.Children.Remove(this);
                    _equipment.Parent.Children.Remove(_equipment);
                }
            }
            catch (Exception e)
            {
                log.Error("Error deleting equipment {0} - {1}", Path, e);
                if (e.InnerException != null)
                {
                    log.Error("InnerException was {0}", e.InnerException.ToString());
                }

                System.Windows.MessageBox.Show(
                    Strings.EquipmentDeleteFailedDialog_Text,
                    Strings.EquipmentDeleteFailedDialog_Title,
                    MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Searches the whole subtree depth-first and returns true at the first dirty node.
        /// </summary>
        public bool FindDirty()
        {
            return IsDirty || Children.Cast<EquipmentViewModel>().Any(c => c.FindDirty());
        }

        /// <summary>
        /// Only base fields, whose NameSource is an EquipmentFieldViewModel, are written here,
        /// keyed by field name into BaseFields. Any other field is ignored and the dirty flag stays
        /// as it was.
        /// </summary>
        public void SetFieldValue(EditableField field)
        {
            var vm = field.NameSource as EquipmentFieldViewModel;
            if (vm != null)
            {
                _equipment.BaseFields[vm.Field.Name] = field.Value;
                IsDirty = true;
            }
        }

        /// <summary>
        /// If changes are unsaved, the user gets a prompt before any checks run. OK continues
        /// without saving first, because the final Save below writes the whole subtree, and Cancel
        /// abandons the move.
        /// </summary>
        public void Reparent(TreeItemViewModelBase newParent)
        {
            if (FindDirty())
            {
                var result = System.Windows.MessageBox.Show(
                    Strings.MessageBox_TabUnsavedChanges_Text,
                    Strings.MessageBox_TabUnsavedChanges_Title,
                    MessageBoxButton.OKCancel);

                if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            var newRootParent = newParent as EquipmentTreeRoot;
            var newAsvmParent = newParent as EquipmentViewModel;

            // Only the tree root or another equipment node can be a target.
            if (newRootParent == null && newAsvmParent == null)
            {
                throw new ArgumentException("New parent is not in the equipment tree.");
            }

            // Moving to the current parent changes nothing.
            if (newParent == Parent)
            {
                return;
            }

            // Don't allow dragging into self or into a child
            if (newParent == this || FindChild(newParent) != null)
            {
                // Refusing a move onto this node or onto one of its descendants prevents a cycle
                // that would detach the subtree from the tree.
                return;
            }

            // Top-level nodes have a null Parent but sit in the root's Children, so the root
            // stands in as the list to remove from.
            var oldParent = Parent ?? _editor.EquipmentTreeRoot as TreeItemViewModelBase;

            oldParent.Children.Remove(this);
            if (_equipment.Parent != null)
            {
                _equipment.Parent.Children.Remove(_equipment);
            }

            // The view parent and the model parent are set together: a null model parent means the
            // node is at the top level.
            Parent = newParent;
            if (newRootParent != null)
            {
                log.Debug("Moving {0} to child of {1}", _equipment.FullName, "Root");
                _equipment.Parent = null;
            }
            else
            {
                log.Debug("Moving {0} to child of {1}", _equipment.FullName, newAsvmParent._equipment.FullName);
                _equipment.Parent = newAsvmParent._equipment;
            }

            // Make unique in new location
            Name = Name.MakeUnique("{0}_{1}", (string s) => ChildEquipmentViewModelsOf(newParent).Any(e => e.Name.Equals(s, StringComparison.InvariantCultureIgnoreCase)));
            
            // The rename just before this line ran while the node was in neither parent's list.
            // MakeUnique therefore compared the name only against the new siblings, using the
            // "{0}_{1}" pattern, and the Name setter's sibling check could not find the node
            // itself.
            Parent.AddChild(this);
            IsDirty = true;
            // Children's full names include the moved path, so the whole subtree is marked dirty
            // and the Save below rewrites it.
            SetChildrenDirty();

            // The Path change is reported so that bindings showing the full name refresh.
            OnPropertyChanged(() => Path);

            log.Debug("New equipment path: {0}", _equipment.FullName);

            Save();
        }

        /// <summary>
        /// Depth-first: each child is marked and then marks its own children, so every descendant
        /// ends up dirty.
        /// </summary>
        private void SetChildrenDirty()
        {
            foreach (var child in ChildEquipmentViewModelsOf(this))
            {
                child.IsDirty = true;
                child.SetChildrenDirty();
            }
        }

        /// <summary>
        /// Compares references depth-first among descendants only, so passing this node itself
        /// gives null unless it also appears below itself.
        /// </summary>
        public EquipmentViewModel FindChild(TreeItemViewModelBase child)
        {
            foreach (var vm in ChildEquipmentViewModelsOf(this))
            {
                var found = (vm == child) ? vm : vm.FindChild(child);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// The type list is sorted by name, with the project's no-type entry placed first at index
        /// 0.
        /// </summary>
        private void DoAddEquipment()
        {
            var equipmentTypes = _editor.EquipmentTypes.OrderBy(t => t.Name).ToList();
            equipmentTypes.Insert(0, _equipment.Project.NoTypeEquipmentType);

            var viewModel = new NewEquipmentViewModel(equipmentTypes, _editor.Projects.ToList());
            viewModel.SelectedProject = _equipment.Project;
            // The current node's type is preselected only for a Normal variant; under a container
            // or another variant the no-type entry at index 0 is chosen instead.
            viewModel.SelectedType = (_equipment.EquipmentType.Variant == TypeVariant.Normal) ? _equipment.EquipmentType : equipmentTypes[0];
            // The default name is made unique among this node's existing children only, because
            // the new node is added beneath this one.
            viewModel.Name = Strings.EquipmentViewModel_DefaultEquipmentName.MakeUnique(
                "{0}_{1}",
                name => ChildEquipmentViewModelsOf(this).Any(c => c.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)));

            var view = new AddEquipmentDialog(viewModel) { Owner = Application.Current.MainWindow };
            // A dialog result of null or false cancels and creates nothing.
            if (view.ShowDialog().GetValueOrDefault())
            {
                // A dotted name from the dialog creates intermediate containers. The new node is
                // marked dirty and the editor is flagged, but nothing is saved here.
                var vm = CreateNodeRecursive(viewModel.Name, viewModel, this, _editor);
                vm.IsDirty = true;
                _editor.SetIsDirty();

                _editor.SelectedEquipment = vm;
                _editor.OpenEquipment(vm);
            }
        }

        /// <summary>
        /// Splits off one dot-separated segment per call. For "Area1.Line2.Pump", "Area1" is found
        /// or created under parent and the call repeats with "Line2.Pump"; "Line2" follows the same
        /// way, and "Pump" becomes the leaf with the selected type and project.
        /// </summary>
        public static EquipmentViewModel CreateNodeRecursive(string currentName, NewEquipmentViewModel newNode, EquipmentViewModel parent, EquipmentEditorViewModel editor)
        {
            if (!currentName.Contains("."))
            {
                // Just create the node
                var equipment = new Equipment(newNode.SelectedType, newNode.SelectedProject)
                {
                    Name = currentName,
                    Parent = parent._equipment
                };

                // Only the last segment becomes real equipment with the chosen type; the earlier
                // segments are containers.
                return CreateEquipmentViewModelForEquipment(parent, editor, equipment);
            }

            // Need to create the containers
            var nodeName = currentName.Split('.').First();
            // A child whose name matches without regard to case is reused whatever its type, so
            // existing branches are shared and not duplicated.
            var node = GetNodeOrCreateContainerNode(newNode, parent, editor, nodeName);

            // Drops the segment and its dot: "Area1.Line2.Pump" becomes "Line2.Pump".
            currentName = currentName.Substring(nodeName.Length + 1);

            return CreateNodeRecursive(currentName, newNode, node, editor);
        }

        private static EquipmentViewModel GetNodeOrCreateContainerNode(NewEquipmentViewModel newNode, EquipmentViewModel parent, EquipmentEditorViewModel editor, string nodeName)
        {
            // The cast assumes every child is an EquipmentViewModel.
            var node = parent.Children.FirstOrDefault(e => ((EquipmentViewModel)e).Name.Equals(nodeName, StringComparison.InvariantCultureIgnoreCase)) as EquipmentViewModel;
            if (node == null)
            {
                // The new container uses the project's container type and is added to both the
                // model and the view, expanded so that its new child is visible.
                var containerEquipment = new Equipment(newNode.SelectedProject.ContainerEquipmentType, newNode.SelectedProject)
                {
                    Name = nodeName,
                    Parent = parent._equipment
                };

                parent._equipment.Children.Add(containerEquipment);

                node = new EquipmentViewModel(containerEquipment, parent, editor) { IsExpanded = true };
                parent.AddChild(node);
            }

            return node;
        }

        private static EquipmentViewModel CreateEquipmentViewModelForEquipment(EquipmentViewModel parent, EquipmentEditorViewModel editor, Equipment e)
        {
            // The node is created dirty. Its name is made unique before it joins the parent's
            // lists, so it cannot collide with itself; if the name does change, the setter saves
            // at once because the node is already dirty.
            var vm = new EquipmentViewModel(e, parent, editor) { IsDirty = true };
            vm.Name = vm.Name.MakeUnique("{0}_{1}", n => parent.ChildEquipmentViewModelsOf(parent).Any(c => c.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));
            parent._equipment.Children.Add(e);
            parent.AddChild(vm);
            // Expands the parent so the new node is visible.
            parent.IsExpanded = true;

            return vm;
        }

        /// <summary>
        /// Cloning copies the persisted model, so the subtree is always saved first. The prompt
        /// only gives the user a chance to cancel.
        /// </summary>
        private void DoClone()
        {
            if (FindDirty())
            {
                var result = System.Windows.MessageBox.Show(
                    Strings.MessageBox_TabUnsavedChanges_Text,
                    Strings.MessageBox_TabUnsavedChanges_Title,
                    MessageBoxButton.OKCancel);

                if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            // Save before cloning
            Save();

            // The copy's name is made unique among this node's siblings. A null Parent means the
            // siblings are the top-level nodes in the root.
            string name = Name.MakeUnique("{0}_{1}", n => ChildEquipmentViewModelsOf(Parent).Any(c => c.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));
            var eq = _equipment.Duplicate(name, _equipment.Parent);

            // Clone into the model
            var cloned = new EquipmentViewModel(eq, Parent, _editor) { IsDirty = true };
            // The clone is placed directly after the original in the same list; for example, an
            // original at index 2 puts the clone at index 3.
            if (Parent != null)
            {
                var i = Parent.Children.IndexOf(this) + 1;
                Parent.Children.Insert(i, cloned);
            }
            else
            {
                var i = _editor.EquipmentTreeRoot.Children.IndexOf(this) + 1;
                _editor.EquipmentTreeRoot.Children.Insert(i, cloned);
            }

            // The clone is saved before its children are copied, so it exists in the model when
            // they are duplicated under it.
            cloned.Save();

            // Children are copied from this node's view subtree beneath the new clone.
            foreach (var child in ChildEquipmentViewModelsOf(this))
            {
                child.DoCloneRecursive(cloned);
            }
        }

        /// <summary>
        /// Copies this node under the given clone parent, saves it, and then copies its own
        /// children under the copy. Names are made unique only against what has already been copied
        /// into that parent.
        /// </summary>
        private void DoCloneRecursive(EquipmentViewModel parent)
        {
            string name = Name.MakeUnique("{0}_{1}", n => ChildEquipmentViewModelsOf(parent).Any(c => c.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));
            var eq = _equipment.Duplicate(name, parent._equipment);

            // Clone into the model
            var cloned = new EquipmentViewModel(eq, parent, _editor) { IsDirty = true };
            parent.AddChild(cloned);
            cloned.Save();

            foreach (var child in ChildEquipmentViewModelsOf(this))
            {
                child.DoCloneRecursive(cloned);
            }
        }

        /// <summary>
        /// A null parent means the top level, so the root's children are used; children that are
        /// not EquipmentViewModel are skipped.
        /// </summary>
        private IEnumerable<EquipmentViewModel> ChildEquipmentViewModelsOf(TreeItemViewModelBase parent)
        {
            if (parent == null)
            {
                parent = _editor.EquipmentTreeRoot;
            }

            return parent.Children.OfType<EquipmentViewModel>();
        }
        /// <summary>
        /// The base-fields group comes first, its fields ordered by FieldOrderMapping, followed by
        /// one group per model parameter entry built by the type view model. Groups with no fields,
        /// including an empty base group, are left out.
        /// </summary>
        private IEnumerable<EditableFieldGroup> GetParameterGroups()
        {
            int order;
            var equipFields = this.EquipmentTypeViewModel.EquipmentFields;
            var names = new EditableFieldGroup(new JustAName { Name = Strings.EquipmentViewModel_BaseFieldsDisplayName });
            names.EditableFields.AddRange(_equipment.BaseFields.Select(f =>
                {
                    // Each base field key must match exactly one of the type's equipment fields
                    // without regard to case; SingleOrDefault throws when two match.
                    var vm = equipFields.SingleOrDefault(ef => ef.Field.Name.Equals(f.Key, StringComparison.InvariantCultureIgnoreCase));
                    return vm.GetEditableField(this, f.Value);
                }).OrderBy(field => FieldOrderMapping.TryGetValue(field.NameSource.Name, out order) ? order : 100));
            var groups = _equipment.Parameters.Select(g => this.EquipmentTypeViewModel.GetParameterGroupViewModel(g.Key).GetEditableFieldGroup(this, g.Value));
            return new[] { names }.Concat(groups).Where(g => g.EditableFields.Count > 0);
        }

        /// <summary>
        /// An added type group gets a matching parameter group in the model and has its handlers
        /// bound, but its edit group only appears once it has a parameter (see
        /// GetEditGroupForParameterGroup).
        /// </summary>
        private void OnParameterGroupsChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (args.NewItems != null)
            {
                foreach (var item in args.NewItems.OfType<ParameterGroupViewModel>())
                {
                    _equipment.AddParameterGroup(item.ParameterGroup);
                    BindGroupEvents(item);
                }
            }

            // A Replace action runs only the add branch above. A Remove drops the edit group whose
            // NameSource matches, without removing the model's parameter group.
            if (args.Action == NotifyCollectionChangedAction.Remove && args.OldItems != null)
            {
                foreach (var oldGroup in args.OldItems.OfType<ParameterGroupViewModel>())
                {
                    var oldEditGroup = EditGroups.SingleOrDefault(e => e.NameSource == oldGroup.NameSource);
                    if (oldEditGroup != null)
                    {
                        EditGroups.Remove(oldEditGroup);
                    }
                }
            }

            // A Reset clears the model's parameters but leaves EditGroups as they are.
            if (args.Action == NotifyCollectionChangedAction.Reset)
            {
                _equipment.Parameters.Clear();
            }
        }

        /// <summary>
        /// Each genie group's "equip" field, or its "equipment" field when there is no "equip", is
        /// set to the full path; a group with neither field is skipped.
        /// </summary>
        private void OnEquipmentNameChanged()
        {
            foreach (var geniegroup in GenieGroup)
            {
                int nameIdx = geniegroup.FindFieldIndexWithName("equip");
                if (nameIdx == -1)
                {
                    nameIdx = geniegroup.FindFieldIndexWithName("equipment");
                }

                if (nameIdx != -1)
                {
                    geniegroup.EditableFields[nameIdx].Value = Path;
                }
            }
        }

        /// <summary>
        /// Each added genie rebuilds every genie group from the model through AddGenieGroup, then
        /// hooks that genie's property collection.
        /// </summary>
        private void OnGenieCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (args.NewItems != null)
            {
                foreach (var item in args.NewItems.OfType<GenieViewModel>())
                {
                    AddGenieGroup();
                    item.GenieProperties.CollectionChanged += OnGeniePropertyCollectionChanged;
                }
            }

            // A removed genie loses its group, found by base name, and its property-collection
            // handler is detached.
            if (args.Action == NotifyCollectionChangedAction.Remove && args.OldItems != null)
            {
                foreach (var oldItem in args.OldItems.OfType<GenieViewModel>())
                {
                    var genie = FindMatchingGenieGroup(oldItem.Genie.BaseGenieName);
                    if (genie != null)
                    {
                        GenieGroup.Remove(genie);
                    }
                    oldItem.GenieProperties.CollectionChanged -= OnGeniePropertyCollectionChanged;
                }
            }
        }

        /// <summary>
        /// An added property updates the field of the same name in its genie's group, or appends a
        /// new field when the name is not found. A removed property deletes that field.
        /// </summary>
        private void OnGeniePropertyCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (args.NewItems != null)
            {
                foreach (var item in args.NewItems.OfType<GeniePropertyViewModel>())
                {
                    var property = item.GenieProperty;
                    var geniegroup = FindMatchingGenieGroup(property.Genie.BaseGenieName);

                    if (geniegroup != null)
                    {
                        int idx = geniegroup.FindFieldIndexWithName(property.Name);
                        AddGeniePropertyToGroup(geniegroup, idx, property);
                    }
                }
            }

            if (args.Action == NotifyCollectionChangedAction.Remove && args.OldItems != null)
            {
                foreach (var oldItem in args.OldItems.OfType<GeniePropertyViewModel>())
                {
                    var property = oldItem.GenieProperty;
                    var geniegroup = FindMatchingGenieGroup(property.Genie.BaseGenieName);

                    if (geniegroup != null)
                    {
                        int idx = geniegroup.FindFieldIndexWithName(property.Name);
                        geniegroup.EditableFields.RemoveAt(idx);
                    }
                }
            }
        }

        /// <summary>
        /// Re-reads a changed property into its genie group. Any exception, such as one caused by a
        /// sender that is not a GenieProperty, is only logged.
        /// </summary>
        private void OnGeniePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                var property = sender as GenieProperty;
                var geniegroup = FindMatchingGenieGroup(property.Genie.BaseGenieName);

                if (geniegroup != null)
                {
                    int idx = geniegroup.FindFieldIndexWithName(property.Name);
                    AddGeniePropertyToGroup(geniegroup, idx, property);
                }

            }
            catch
            {
                log.Error("Error in OnGeniePropertyChanged");
            }

        }

        /// <summary>
        /// An index of -1 means the property has no field yet. A new "equip" or "equipment" field
        /// shows the equipment path, not the property value, and is not subscribed. Other new
        /// fields subscribe to the property, so later changes flow back through
        /// OnGeniePropertyChanged.
        /// </summary>
        private void AddGeniePropertyToGroup(EditableFieldGroup group, int index, GenieProperty p)
        {
            if (index != -1)
            {
                group.EditableFields[index].Value = p.Value;
            }
            else
            {
                if (p.Name.Equals("equip", StringComparison.InvariantCultureIgnoreCase)
                    || (p.Name.Equals("equipment", StringComparison.InvariantCultureIgnoreCase)))
                {
                    group.EditableFields.Add(new EditableField(new JustAName { Name = p.Name }, Path, null));
                }
                else
                {
                    group.EditableFields.Add(new EditableField(new JustAName { Name = p.Name }, p.Value, null));
                    p.PropertyChanged += OnGeniePropertyChanged;
                }
            }
        }
        /// <summary>
        /// HashSet.Add returns false for a group already bound, so each group gets these handlers
        /// once per node.
        /// </summary>
        private void BindGroupEvents(ParameterGroupViewModel group)
        {
            if (!_boundGroups.Add(group))
            {
                return;
            }

            group.ParameterChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                var parameterViewModel = sender as ParameterViewModel;
                if (parameterViewModel != null)
                {
                    // A renamed parameter marks the node dirty. A changed default does so only
                    // when this equipment's value still uses the default, because an explicit
                    // value is unaffected by it.
                    if (args.PropertyName.Equals("Name"))
                    {
                        IsDirty = true;
                    }
                    else if (args.PropertyName.Equals("Default"))
                    {
                        var pv = _equipment.GetParameterValue(parameterViewModel.Parameter);
                        if (pv != null && pv.IsDefault)
                        {
                            IsDirty = true;
                        }
                    }
                }
            };

            // The edit group is looked up, or created, on each change. On an add the type group
            // already holds the new parameter, so a missing edit group is created here.
            group.Parameters.CollectionChanged += (object o, NotifyCollectionChangedEventArgs args) =>
            {
                var editGroup = GetEditGroupForParameterGroup(group);

                if (args.NewItems != null)
                {
                    foreach (var p in args.NewItems.OfType<ParameterViewModel>())
                    {
                        // The model returns the new parameter value, and the field's callback
                        // writes edits straight into it and marks the node dirty; the field's
                        // initial value is null.
                        var pv = _equipment.AddParameter(p.Parameter);

                        var ef = new EditableField(p, null, (i) =>
                            {
                                pv.Value = i.Value;
                                IsDirty = true;
                            });

                        editGroup.EditableFields.Add(ef);
                        IsDirty = true;
                    }
                }
                else if (args.Action == NotifyCollectionChangedAction.Remove && args.OldItems != null && editGroup != null)
                {
                    // Fields are matched to the removed parameter by reference. The node becomes
                    // dirty only when at least one field was actually removed, and an already
                    // dirty node stays dirty.
                    var removed = 0;

                    foreach (ParameterViewModel pvm in args.OldItems.OfType<ParameterViewModel>())
                    {
                        removed += editGroup.EditableFields.RemoveAll(ei => ei.NameSource == pvm);
                        _equipment.RemoveParameter(pvm.Parameter);
                    }

                    IsDirty = (IsDirty) || (removed != 0);
                    // An emptied group is dropped so that no empty section is shown.
                    if (!editGroup.EditableFields.Any())
                    {
                        EditGroups.Remove(editGroup);
                    }
                }
            };
        }

        /// <summary>
        /// Returns the existing edit group whose NameSource matches. Otherwise it creates one only
        /// when the type group has parameters, and returns null when there are none.
        /// </summary>
        private EditableFieldGroup GetEditGroupForParameterGroup(ParameterGroupViewModel group)
        {
            var editGroup = EditGroups.SingleOrDefault(g => g.NameSource == group.NameSource);
            if (editGroup == null && group.Parameters.Any())
            {
                editGroup = new EditableFieldGroup(group.NameSource);
                AddEditGroup(editGroup);
            }

            return editGroup;
        }

        /// <summary>
        /// Only a group that becomes the first in the collection starts expanded. After
        /// RevertChanges clears EditGroups, the base group is expanded again.
        /// </summary>
        private void AddEditGroup(EditableFieldGroup eg)
        {
            EditGroups.Add(eg);

            if (1 == EditGroups.Count())
            {
                eg.IsExpanded = true;
            }
        }

        /// <summary>
        /// Rebuilds every genie group from the model's genies. When the model has none, the
        /// existing groups are left as they are.
        /// </summary>
        private void AddGenieGroup()
        {
            if (_equipment.Genies != null && _equipment.Genies.Count > 0)
            {
                if (GenieGroup.Count != 0)
                {
                    GenieGroup.Clear();
                }

                foreach (var genies in _equipment.Genies)
                {
                    var name = "Genie - " + genies.BaseGenieName;
                    var geniegroup = new EditableFieldGroup(new JustAName { Name = name });
                    if (geniegroup != null)
                    {
                        geniegroup.IsExpanded = true;

                        foreach (var genieProperty in genies.GenieProperties)
                        {
                            // An index of -1 always appends, so each property adds one field and
                            // non-equipment properties are subscribed for changes.
                            AddGeniePropertyToGroup(geniegroup, -1, genieProperty);
                        }
                        GenieGroup.Add(geniegroup);
                    }
                }
            }
        }

        /// <summary>
        /// A name is valid when it is not blank and no other sibling has it, ignoring case. For
        /// example "pump" is rejected when a sibling is called "Pump", but renaming a node to its
        /// own name in a different case passes because the node itself is excluded.
        /// </summary>
        private bool IsValidName(string newName)
        {
            var siblings = (Parent != null) ? Parent.Children.OfType<EquipmentViewModel>() : _editor.EquipmentTreeRoot.Children.OfType<EquipmentViewModel>();

            return !String.IsNullOrWhiteSpace(newName)
                && !siblings.Except(new[] { this }).Any(e => e.Name.Equals(newName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Container-type equipment shows folder icons and every other type shows equipment icons.
        /// Freeze makes the shared images read-only, as WPF Freezable objects allow.
        /// </summary>
        private void SetIcons(Equipment equipment)
        {
            if (equipment.EquipmentType.Variant == TypeVariant.Container)
            {
                Icon = FolderIcon;
                SelectedIcon = SelectedFolderIcon;
            }
            else
            {
                Icon = EquipmentIcon;
                SelectedIcon = SelectedEquipmentIcon;
            }

            Icon.Freeze();
            SelectedIcon.Freeze();
        }

        /// <summary>
        /// Requires the type's first genie view model to exist and be valid, and the model to
        /// report that insertion is possible.
        /// </summary>
        private bool CanInsertGenie()
        {
            var genieViewModel = EquipmentTypeViewModel.Genies.FirstOrDefault();
            return genieViewModel != null && genieViewModel.IsValid && _equipment.CanInsertGenie();
        }

        /// <summary>
        /// A failure is logged and shown, never rethrown. A NullReferenceException gets the "not
        /// found" text and any other exception the general failure text, each formatted with
        /// GenieName.
        /// </summary>
        private void InsertGenie()
        {
            try
            {
                _equipment.InsertGenie();
            }
            catch (Exception e)
            {
                log.Error("Failed to insert genie to the active graphics page");
                if (e.InnerException != null)
                {
                    log.Error("InnerException was {0}", e.InnerException.ToString());
                }

                var message = string.Format(Strings.Equipment_InsertGenie_Failed_Text, GenieName);
                if (e is NullReferenceException)
                {
                    message = string.Format(Strings.Equipment_InsertGenie_NotFound_Text, GenieName);
                }

                System.Windows.MessageBox.Show(
                    message,
                    Strings.MenuItem_Common_InsertGenie,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Splits a group name on " - " and requires exactly two parts: "Genie - Pump" gives
        /// ["Genie", "Pump"] and matches "pump" without regard to case. A base name that itself
        /// contains " - " gives three parts and never matches. A miss is logged and returns null.
        /// </summary>
        private EditableFieldGroup FindMatchingGenieGroup(string name)
        {
            foreach (var group in GenieGroup)
            {
                var groupNames = group.NameSource.Name.Split(new[] { " - " }, StringSplitOptions.None);
                // strip off prepending text in the group name
                if ((groupNames.Count() == 2) && (groupNames[1].Equals(name, StringComparison.InvariantCultureIgnoreCase)))
                {
                    return group;
                }
            }

            log.Error("Failed to find genie group with matching name {0}", name);
            return null;
        }

        /// <summary>
        /// Only a dirty node writes to the model. A SaveFailedException is shown to the user, with
        /// a parameter-specific text for ParameterFieldTooLongException, and the node stays dirty.
        /// Any other exception is rethrown, which stops the save before the children are reached.
        /// </summary>
        public void Save()
        {
            if (IsDirty)
            {
                try
                {
                    _equipment.Save();
                    IsDirty = false;
                }
                catch (Exception e)
                {
                    log.Error("Error saving equipment {0} - {1}", Path, e);
                    if (e.InnerException != null)
                    {
                        log.Error("InnerException was {0}", e.InnerException.ToString());
                    }

                    if (e is Equipment.SaveFailedException)
                    {
                        System.Windows.MessageBox.Show(
                            e is Equipment.ParameterFieldTooLongException ?
                                Strings.EquipmentSaveFailedDialog_ParameterText :
                                Strings.EquipmentSaveFailedDialog_Text,
                            Strings.EquipmentSaveFailedDialog_Title,
                            MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            // The children are saved after a handled failure too, since the exceptions shown above
            // are not rethrown.
            foreach (var child in ChildEquipmentViewModelsOf(this))
            {
                child.Save();
            }
        }

        /// <summary>
        /// Backup is not supported for equipment and always throws.
        /// </summary>
        public void Backup()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Clears the dirty flag, reloads the model and rebuilds EditGroups from the reloaded data.
        /// Genie groups and child nodes are not touched.
        /// </summary>
        public void RevertChanges()
        {
            IsDirty = false;
            _equipment.Reload();
            EditGroups.Clear();

            foreach (var group in GetParameterGroups())
            {
                AddEditGroup(group);
            }

            // Group handlers are attached only to groups that do not have them yet.
            foreach (var viewModel in EquipmentTypeViewModel.ParameterGroups)
            {
                BindGroupEvents(viewModel);
            }
        }

        public string DeleteConfirmMessage
        {
            get
            {
                // The confirmation text is formatted with the current short name.
                return String.Format(Strings.MessageBox_ConfirmDeleteEquipment_Text, Name);
            }
        }

        /// <summary>
        /// Equipment nodes can always be deleted; failures are handled inside Delete.
        /// </summary>
        public bool CanDelete
        {
            get
            {
                return true;
            }
        }
    }
}
