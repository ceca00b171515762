/*
 * Holds the equipment editor's top-level state. This is one tree root containing equipment view
 * models for every project reachable from the given project, a list of opened equipment, and the
 * current selection. The constructor flattens the project hierarchy once and fills the root's
 * children. EquipmentTreeRoot calls back into this view model to recompute dirty state, select and
 * open new items. Dirty state is recomputed from the tree whenever an equipment reports an IsDirty
 * change. Save writes each root-level equipment and clears the dirty flag only when none failed.
 */
namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;

    using JaldeMex.Scada.EquipmentEditor.Model;
    using JaldeMex.Scada.EquipmentEditor.Shell.Util;

    using ActiproSoftware.Windows.Extensions;

    public class EquipmentEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// Root project as passed in; only GenieNames reads from it directly.
        /// </summary>
        private readonly TorlerenProject _project;
        /// <summary>
        /// Computed once from FlattenProjects; the tree root's Name and the add-equipment dialog
        /// both take the first entry as the default project.
        /// </summary>
        private readonly IEnumerable<TorlerenProject> _projects;
        private readonly EquipmentTreeRoot _equipmentTreeRoot;
        private readonly ObservableCollection<EquipmentViewModel> _openEquipment = new ObservableCollection<EquipmentViewModel>();
        private EquipmentViewModel _selectedEquipment;

        public EquipmentEditorViewModel(TorlerenProject project, EquipmentTypeEditorViewModel typeEditor)
        {
            _project = project;
            TypeEditor = typeEditor;
            // The root is created before the loop because the children are added to it, and it
            // receives this editor so it can reach back for projects, types and dirty tracking.
            _equipmentTreeRoot = new EquipmentTreeRoot(this);
            _projects = project.FlattenProjects();
            foreach(var p in Projects)
            {
                // Every project's equipment becomes top-level items with no parent, appended in
                // project order.
                _equipmentTreeRoot.Children.AddRange(p.Equipment.Select(e => new EquipmentViewModel(e, parent: null, editor : this)));
            }
        }

        public EquipmentTypeEditorViewModel TypeEditor { get; private set; }
        /// <summary>
        /// Wraps the single root in a new one-item collection on every read, so a tree control that
        /// binds to a sequence of roots can show it.
        /// </summary>
        public IEnumerable<EquipmentTreeRoot> EquipmentTree { get { return new ObservableCollection<EquipmentTreeRoot> { _equipmentTreeRoot }; } }
        public EquipmentTreeRoot EquipmentTreeRoot { get { return _equipmentTreeRoot; } }
        public IList<string> GenieNames { get { return _project.GenieNames; } }
        public ObservableCollection<EquipmentViewModel> OpenEquipments { get { return _openEquipment; } }

        public EquipmentViewModel SelectedEquipment
        {
            get { return _selectedEquipment; }
            set
            {
                SetProperty(
                    ref _selectedEquipment,
                    value,
                    () => SelectedEquipment);
            }
        }

        public IEnumerable<EquipmentType> EquipmentTypes
        {
            get
            {
                // Flattens the type view models of every project known to the type editor and
                // projects each to its model type; the query is deferred, so each enumeration
                // reflects the current projects.
                return TypeEditor.AllProjects.SelectMany(p => p.Types, (p, t) => t.Type);
            }
        }

        public IEnumerable<EquipmentTypeViewModel> EquipmentTypeViewModels
        {
            get
            {
                return TypeEditor.AllProjects.SelectMany(p => p.Types);
            }
        }

        public IEnumerable<TorlerenProject> Projects
        {
            get { return _projects; }
        }

        public void SetIsDirty()
        {
            // Only the root's direct children are asked through FindDirty; with no children the
            // editor becomes not dirty.
            IsDirty = _equipmentTreeRoot.Children.OfType<EquipmentViewModel>()
                .Any(e => e.FindDirty());
        }

        public void OpenEquipment(EquipmentViewModel equipmentvm)
        {
            // Reopening an equipment already in the list only selects it, so no duplicate entry
            // appears.
            if (!_openEquipment.Contains(equipmentvm))
                _openEquipment.Add(equipmentvm);
            SelectedEquipment = equipmentvm;
        }

        public void Save()
        {
            // Keyed by equipment path, so two failures with the same path keep only the later
            // exception.
            var errorResults = new Dictionary<string, Exception>();
            foreach (var equipment in _equipmentTreeRoot.Equipment)
            {
                try
                {
                    // A failure is recorded and the loop continues, so the remaining equipment is
                    // still saved.
                    equipment.Save();
                }
                catch (Exception e)
                {
                    errorResults[equipment.Path] = e;
                }
            }
            // When any save failed, IsDirty keeps its current value so the unsaved state stays
            // visible.
            if (errorResults.Any())
            {
                MessageBox.Show(string.Format("Exceptions saving equipment:\n---\n{0}",
                    string.Join("\n---\n", errorResults.Select(p => p.Key + ":\n" + p.Value.Message))));
            }
            else
            {
                IsDirty = false;
            }
        }

        /// <summary>
        /// Intended as a PropertyChanged handler on equipment; only IsDirty changes trigger a
        /// recompute.
        /// </summary>
        public void OnEquipmentPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "IsDirty")
            {
                SetIsDirty();
            }
        }

        public EquipmentTypeViewModel GetTypeViewModelForType(EquipmentType type)
        {
             // Picks the type editor project whose Project equals the type's project and asks it
             // for the view model; a null type or no matching project gives null.
             var typeVm = type != null ? TypeEditor.AllProjects.FirstOrDefault(p => (p.Project == type.Project))?.GetTypeViewModelForType(type) : null;
             return typeVm;
        }
    }
}
