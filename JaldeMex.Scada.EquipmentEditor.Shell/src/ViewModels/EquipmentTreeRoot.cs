/*
 * Acts as the single root node of the equipment tree and runs the add-equipment flow. Its command
 * opens a dialog prefilled with a unique default name, the first project and that project's
 * no-type type. On confirmation a plain name becomes a new top-level equipment. A dotted name is
 * split instead: its first segment becomes or reuses a top-level container, and the rest is passed
 * to EquipmentViewModel.CreateNodeRecursive. The new item is then marked dirty, the editor's dirty
 * state recomputed, and the item selected and opened. Name uniqueness is checked
 * case-insensitively against the root's direct children only.
 */
namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using JaldeMex.Scada.EquipmentEditor.Model;
    using JaldeMex.Scada.EquipmentEditor.Shell.Util;
    using JaldeMex.Scada.EquipmentEditor.Shell.Views;
    using JaldeMex.Scada.EquipmentEditor.Shell.Resources;

    using ActiproSoftware.Windows.Extensions;

    public class EquipmentTreeRoot : TreeItemViewModelBase
    {
        #region Private Fields

        /// <summary>
        /// Static, so each icon is loaded once and shared by every root instance.
        /// </summary>
        private static readonly ImageSource TypeIcon = ResourceHelper.LoadBitmapFromResource("Resources/Folder.png");
        private static readonly ImageSource SelectedTypeIcon = ResourceHelper.LoadBitmapFromResource("Resources/FolderWhite.png");
        private readonly EquipmentEditorViewModel _editor;
        private readonly ICommand _addEquipmentCommand;

        #endregion

        #region Constructor

        public EquipmentTreeRoot(EquipmentEditorViewModel editor)
        {
            Icon = TypeIcon;
            SelectedIcon = SelectedTypeIcon;
            // The root starts expanded so top-level equipment is visible immediately.
            IsExpanded = true;
            _editor = editor;
            _addEquipmentCommand = new DelegateCommand(o => DoAddEquipment());
        }
        #endregion

        #region

        /// <summary>
        /// Taken from the first flattened project; First throws if there are no projects.
        /// </summary>
        public string Name { get { return _editor.Projects.First().Name; } }
        /// <summary>
        /// Every child is treated as an EquipmentViewModel; Cast throws during enumeration if any
        /// child is another type.
        /// </summary>
        public IEnumerable<EquipmentViewModel> Equipment { get { return Children.Cast<EquipmentViewModel>(); } }
        public ICommand AddNewEquipmentCommand { get { return _addEquipmentCommand; } }

        #endregion

        #region Public Methods

        private void DoAddEquipment()
        {
            // Types are sorted by name, then the no-type entry is inserted at index 0 so it is
            // listed first and preselected.
            var equipmentTypes = _editor.EquipmentTypes.OrderBy(t => t.Name).ToList();
            equipmentTypes.Insert(0, _editor.Projects.First().NoTypeEquipmentType);
            // The default name is passed through MakeUnique with a predicate that tests for a
            // case-insensitive match among the root's direct children.
            var model = new NewEquipmentViewModel(equipmentTypes, _editor.Projects.ToList())
            {
                SelectedProject = _editor.Projects.First(),
                SelectedType = equipmentTypes[0],
                Name = Strings.EquipmentViewModel_DefaultEquipmentName.MakeUnique("{0}_{1}", p => ChildEquipmentViewModelsOf(this).Any(c => c.Name.Equals(p, System.StringComparison.InvariantCultureIgnoreCase))),
            };
            var vm = new AddEquipmentDialog(model) { Owner = Application.Current.MainWindow };
            // ShowDialog returns a nullable bool; only an explicit true continues, so cancelling
            // or closing leaves the tree unchanged.
            if (vm.ShowDialog() == true)
            {
                EquipmentViewModel editableEquipment;

                // Any dot in the name switches to the hierarchical path.
                if (!model.Name.Contains("."))
                {
                    var newEquipment = new Equipment(model.SelectedType, model.SelectedProject)
                    {
                        Name = model.Name,
                        Parent = null
                    };
                    editableEquipment = new EquipmentViewModel(newEquipment, null, _editor);
                    // Uniqueness is enforced again because the user may have typed a name already
                    // used at the top level.
                    editableEquipment.Name = editableEquipment.Name.MakeUnique("{0}_{1}", p => ChildEquipmentViewModelsOf(this).Any(c => c.Name.Equals(p, System.StringComparison.InvariantCultureIgnoreCase)));
                    Children.Add(editableEquipment);
                    AddChild(editableEquipment);
                }
                else
                {
                    // For example, Pump.Motor.Fan gives the top node Pump and the remaining string
                    // Motor.Fan, which CreateNodeRecursive builds beneath Pump.
                    var paths = model.Name.Split('.');
                    string topNodeName = paths.First();
                    var parentNode = GetNodeOrCreateContainerNode(model, topNodeName);
                    string remainingString = model.Name.Substring(topNodeName.Length + 1);
                    editableEquipment = EquipmentViewModel.CreateNodeRecursive(remainingString, model, parentNode, _editor);
                }
                IsExpanded = true;
                // Marking the new item dirty before recomputing makes the editor's IsDirty become
                // true.
                editableEquipment.IsDirty = true;
                _editor.SetIsDirty();
            // The item is selected and then added to the open list by OpenEquipment.
            _editor.SelectedEquipment = editableEquipment;
            _editor.OpenEquipment(editableEquipment);
            }
        }

        // ReSharper disable once SuggestBaseTypeForParameter
        private EquipmentViewModel GetNodeOrCreateContainerNode(NewEquipmentViewModel newNode, string nodeName)
        {
            // Matching ignores case, so typing pump.X reuses an existing top-level Pump.
            EquipmentViewModel node = Children.FirstOrDefault(e => ((EquipmentViewModel)e).Name.Equals(nodeName, System.StringComparison.InvariantCultureIgnoreCase)) as EquipmentViewModel;
            if (node == null)
            {
                // A missing top node is created with the container type of the project chosen in
                // the dialog, expanded so the new child shows.
                var newChild = new Equipment(newNode.SelectedProject.ContainerEquipmentType, newNode.SelectedProject)
                {
                    Name = nodeName,
                    Parent = null
                };
                node = new EquipmentViewModel(newChild, null, _editor)
                             {
                                 IsExpanded = true
                             };
                Children.Add(node);
                AddChild(node);
            }
            return node;
        }

        private IEnumerable<EquipmentViewModel> ChildEquipmentViewModelsOf(TreeItemViewModelBase parent)
        {
            // A null parent falls back to the editor's tree root.
            if (parent == null)
                parent = _editor.EquipmentTreeRoot;
            return parent.Children.OfType<EquipmentViewModel>();
        }
        #endregion
    }
}
