/*
 * Builds the editor's state from a project hierarchy and tracks which equipment types are open.
 * The constructor wraps every flattened project in a view model that receives this editor and
 * links each one to the view models of its included projects. It shows the root project and any
 * project with children as tree roots. It keeps the editor's dirty flag in step with the projects,
 * saves dirty projects, and keeps the open tabs and the selected tab. TreeItemViewModelBase is the
 * base for tree nodes: it holds children, icons and selection, and when a node is expanded its
 * ancestors are expanded too.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using ActiproSoftware.Windows.Extensions;
using JaldeMex.Scada.EquipmentEditor.Model;
using JaldeMex.Scada.EquipmentEditor.Shell.Util;

namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
    public class EquipmentTypeEditorViewModel : ViewModelBase
    {
        private readonly DelegateCommand _closeTabCommand;
        private readonly ObservableCollection<EquipmentTypeViewModel> _openTypes = new ObservableCollection<EquipmentTypeViewModel>();
        private readonly ObservableCollection<ProjectViewModel> _projects = new ObservableCollection<ProjectViewModel>();
        /// <summary>
        /// Holds every project from the flattened hierarchy, while _projects holds only the subset
        /// shown as tree roots.
        /// </summary>
        private readonly List<ProjectViewModel> _allProjects = new List<ProjectViewModel>();
        private EquipmentTypeViewModel _selectedType;
        private readonly IList<string> _genieNames;

        public EquipmentTypeEditorViewModel(TorlerenProject project)
        {
            // The command parameter is cast with "as", so a parameter that is not an
            // EquipmentTypeViewModel arrives as null and removes nothing.
            _closeTabCommand = new DelegateCommand(o => CloseType(o as EquipmentTypeViewModel));
            var flattenedProjects = project.FlattenProjects();
            _allProjects.AddRange(flattenedProjects.Select(p =>
            {
                var projectViewModel = new ProjectViewModel(p, this);
                // Subscribing here lets a change to any project's IsDirty recompute the
                // editor-wide IsDirty.
                projectViewModel.PropertyChanged += OnProjectViewModelPropertyChanged;
                return projectViewModel;
            }));
            // Links are resolved in a second pass because every view model must exist before an
            // included project can be matched to one; an included project outside the flattened
            // set maps to null.
            foreach (var projectViewModel in _allProjects)
            {
                projectViewModel.IncludedProjects = projectViewModel.Project.IncludedProjects.Select(p => _allProjects.FirstOrDefault(v => v.Project == p)).ToList();
            }
            _projects.AddRange(_allProjects.Where(p => p.Project == project || p.Children.Any()));
            _genieNames = project.GenieNames;
        }

        private void OnProjectViewModelPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "IsDirty")
            {
                // The flag is recomputed over all projects rather than copied from the sender.
                // With two dirty projects, saving one leaves the editor dirty until the other is
                // saved as well.
                IsDirty = AllProjects.Any(p => p.IsDirty);
            }
        }

        public ObservableCollection<ProjectViewModel> Projects { get { return _projects; } }

        public IEnumerable<ProjectViewModel> AllProjects {  get { return _allProjects; } }

        public ObservableCollection<EquipmentTypeViewModel> OpenTypes { get { return _openTypes; } }

        public EquipmentTypeViewModel SelectedType
        {
            get { return _selectedType; }
            set { SetProperty(ref _selectedType, value, () => SelectedType); }
        }

        public ICommand CloseTabCommand { get { return _closeTabCommand; } }

        /// <summary>
        /// Changes are reverted only when the type is newly opened. A type that is already open is
        /// just selected again and keeps its edits.
        /// </summary>
        public void OpenType(EquipmentTypeViewModel equipmentTypeViewModel,bool revertChanges)
        {
            if (!_openTypes.Contains(equipmentTypeViewModel))
            {
                if(revertChanges)
                {
                    equipmentTypeViewModel.RevertChanges();
                }
                _openTypes.Add(equipmentTypeViewModel);
            }
            SelectedType = equipmentTypeViewModel;
        }

        /// <summary>
        /// Removing a type that is not open leaves the list unchanged, and SelectedType is not
        /// touched here.
        /// </summary>
        public void CloseType(EquipmentTypeViewModel type)
        {
            _openTypes.Remove(type);
        }

        public void Save()
        {
            // The dirty projects are collected into a list before any of them is saved.
            var dirtyProjects = AllProjects.Where(p => p.IsDirty).ToList();
            foreach (var dirtyProject in dirtyProjects)
            {
                dirtyProject.Save();
            }
        }

        /// <summary>
        /// Adds projects that have gained children since construction. Projects that lose their
        /// children are not removed.
        /// </summary>
        public void UpdateProjectsTree()
        {
            foreach (var project in AllProjects.Except(Projects))
            {
                if(project.Children.Any())
                {
                    Projects.Add(project);
                }
            }
            // sort
            var sortedLst=Projects.OrderBy(p => p.Name).ToList();
            // Each sorted item is moved into slot i in turn, so the same instances stay in the
            // collection. For example, [C,A,B] sorts to [A,B,C]: A moves from 1 to 0, giving
            // [A,C,B], then B moves from 2 to 1, giving [A,B,C].
            for (int i = 0; i < sortedLst.Count(); i++)
            {
                Projects.Move(Projects.IndexOf(sortedLst[i]), i);
            }
        }

        public IList<string> GenieNames
        {
            get { return _genieNames; }
        }

        /// <summary>
        /// Only types open in tabs are asked to refresh their genie.
        /// </summary>
        public void Refresh()
        {
            foreach (var type in OpenTypes)
            {
                type.RefreshGenie();
            }
        }
    }

    public class TreeItemViewModelBase : ViewModelBase
    {
        private readonly ObservableCollection<TreeItemViewModelBase> _children = new ObservableCollection<TreeItemViewModelBase>();
        /// <summary>
        /// Loaded once and shared by all tree items as the starting value of both Icon and
        /// SelectedIcon.
        /// </summary>
        private static readonly ImageSource DefaultIcon = Resources.ResourceHelper.LoadBitmapFromResource("Resources/Help.png");
        private ImageSource _icon = DefaultIcon;
        private ImageSource _selectedIcon = DefaultIcon;
        private TreeItemViewModelBase _parent;
        private bool _isSelected;
        private bool _isExpanded;
        public ObservableCollection<TreeItemViewModelBase> Children { get { return _children; } }

        public ImageSource Icon
        {
            get { return _icon; }
            set { SetProperty(ref _icon, value, () => Icon); }
        }

        public ImageSource SelectedIcon
        {
            get { return _selectedIcon; }
            set { SetProperty(ref _selectedIcon, value, () => SelectedIcon); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value, () => IsSelected); }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                // Expanding a node sets IsExpanded on its parent, which repeats up to the root, so
                // the whole path to the node opens. Collapsing leaves ancestors as they are.
                SetProperty(ref _isExpanded, value, () => IsExpanded);
                if (_isExpanded && Parent != null)
                {
                    Parent.IsExpanded = true;
                }
            }
        }

        public TreeItemViewModelBase Parent
        {
            get { return _parent; }
            set { SetProperty(ref _parent, value, () => Parent); }
        }

        /// <summary>
        /// Children that are already present are skipped. Parent is set before the child is added,
        /// and the child is not removed from any earlier parent's Children.
        /// </summary>
        public virtual void AddChild(params TreeItemViewModelBase[] children)
        {
            foreach (TreeItemViewModelBase treeItemViewModelBase in children)
            {
                if (!Children.Contains(treeItemViewModelBase))
                {
                    treeItemViewModelBase.Parent = this;
                    Children.Add(treeItemViewModelBase);
                }
            }
        }

    }
}
