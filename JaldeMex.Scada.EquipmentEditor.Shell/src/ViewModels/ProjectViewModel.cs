/*
 * Builds the project node of the equipment type tree and manages the types inside it: creation
 * through a dialog, deletion, saving, and looking up the view model for a model type. Ordinary
 * types become child tree items. The project's container type and no-type type get their own view
 * models outside the tree. The project's IsDirty is recomputed from its children whenever a child
 * reports an IsDirty change. Type lookup falls back to IncludedProjects when a type belongs to
 * another project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using JaldeMex.Scada.EquipmentEditor.Model;
using JaldeMex.Scada.EquipmentEditor.Shell.Resources;
using JaldeMex.Scada.EquipmentEditor.Shell.Util;
using JaldeMex.Scada.EquipmentEditor.Shell.Views;

namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
    public class ProjectViewModel : TreeItemViewModelBase
    {
        private readonly TorlerenProject _project;

        private readonly EquipmentTypeEditorViewModel _editorViewModel;

        private readonly ICommand _addTypeCommand;

        public ProjectViewModel(TorlerenProject project, EquipmentTypeEditorViewModel editorViewModel)
        {
            this._project = project;
            _editorViewModel = editorViewModel;
            _addTypeCommand = new DelegateCommand(o => DoAddTypeDialog());
            Icon = ResourceHelper.LoadBitmapFromResource("Resources/Folder.png");
            SelectedIcon = ResourceHelper.LoadBitmapFromResource("Resources/FolderWhite.png");
            IsExpanded = true;
            // The base AddChild is called directly because these types already exist in the model;
            // the override would sync them again and recompute the dirty state.
            base.AddChild(project.EquipmentTypes.Where(t => t != _project.ContainerEquipmentType && t != _project.NoTypeEquipmentType)
                .Select(e =>
                {
                    var viewModel = new EquipmentTypeViewModel(e, this);
                    viewModel.PropertyChanged += OnChildPropertyChanged;
                    return viewModel;
                }).Cast<TreeItemViewModelBase>().ToArray());
            // These two special types are kept out of Children, so they do not appear in the tree
            // and are skipped by Save.
            ContainerEquipmentTypeViewModel = new EquipmentTypeViewModel(_project.ContainerEquipmentType, this);
            NoTypeEquipmentTypeViewModel = new EquipmentTypeViewModel(_project.NoTypeEquipmentType, this);
            NoTypeEquipmentTypeViewModel.PropertyChanged += OnChildPropertyChanged;
        }

        public string Name
        {
            get { return this.Project.Name; }
            set { this.SetProperty(this.Project, () => this.Project.Name, value, () => this.Name); }
        }

        public bool IsNotReadOnly => !this._project.IsReadOnly;

        public EquipmentTypeEditorViewModel Editor => _editorViewModel;

        public ICommand AddTypeCommand => _addTypeCommand;

        public TorlerenProject Project => this._project;

        public void DeleteType(EquipmentTypeViewModel equipmentTypeViewModel)
        {
            // The type is removed from both the tree and the model, but the dirty state is not
            // recomputed here.
            this.Children.Remove(equipmentTypeViewModel);
            this.Project.EquipmentTypes.Remove(equipmentTypeViewModel.Type);
        }

        public override void AddChild(params TreeItemViewModelBase[] children)
        {
            foreach (var type in this.Types)
            {
                if (!this.Project.EquipmentTypes.Contains(type.Type))
                {
                    type.PropertyChanged += OnChildPropertyChanged;
                    this.Project.EquipmentTypes.Add(type.Type);
                }
            }

            base.AddChild(children);
            // The dirty state is recomputed after the new children are added.
            SetIsDirty();
        }

        private void OnChildPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == nameof(IsDirty))
            {
                SetIsDirty();
            }
        }

        private void SetIsDirty()
        {
            // The project is dirty while any child is dirty, and it becomes clean once every child
            // is clean.
            IsDirty = this.Children.Any(c => c.IsDirty);
        }

        private void DoAddTypeDialog()
        {
            // The dialog starts with a default name that is unique across all open projects. The
            // user may pick a different project, so the rest of the method works on
            // dlg.SelectedProject rather than this.
            var dlg = new AddTypeDialog(this.GetUniqueTypeName(), Editor.AllProjects, this) { Owner = Application.Current.MainWindow };
            var result = dlg.ShowDialog();
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog is not treated
            // as success.
            if (result == true)
            {
                // The entered name is trimmed and made unique again, because it may clash with an
                // existing type in any project.
                var type = new EquipmentType(TypeVariant.WithEquipmentTorlerenName, "2.0")
                {
                    Description = string.Empty,
                    Name = GetUniqueTypeName(dlg.TypeName.Trim()),
                    Project = dlg.SelectedProject.Project
                };
                type.SetDefaultFields(false);
                var typeViewModel = new EquipmentTypeViewModel(type, dlg.SelectedProject) { IsDirty = true };
                // Adding through the project view model's AddChild also syncs and marks the
                // project dirty.
                typeViewModel.Project.AddChild(typeViewModel);
                typeViewModel.PropertyChanged += dlg.SelectedProject.OnChildPropertyChanged;
                typeViewModel.IsDirty = true;
                // The selected project's dirty state is recomputed directly so that it counts the
                // new type even if no IsDirty change is raised after subscribing.
                dlg.SelectedProject.SetIsDirty();
                this.Editor.OpenType(typeViewModel, false);
                this.Editor.UpdateProjectsTree();
            }
        }

        public string GetUniqueTypeName()
        {
            // A candidate clashes when any type in any open project has that name, ignoring case.
            return Strings.ProjectViewModel_DefaultTypeName.MakeUnique(
                "{0}_{1}",
                n => this.Editor.AllProjects.SelectMany(p => p.Types).Any(t => t.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));
        }

        private string GetUniqueTypeName(string initialName)
        {
            return initialName.MakeUnique(
                "{0}_{1}",
                n => this.Editor.AllProjects.SelectMany(p => p.Types).Any(t => t.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));
        }

        public IEnumerable<EquipmentTypeViewModel> Types => this.Children.OfType<EquipmentTypeViewModel>();

        public EquipmentTypeViewModel ContainerEquipmentTypeViewModel { get; private set; }

        public EquipmentTypeViewModel NoTypeEquipmentTypeViewModel { get; private set; }

        public List<ProjectViewModel> IncludedProjects { get; set; }

        public void Save()
        {
            var typesWithExceptions = new Dictionary<EquipmentTypeViewModel, Exception>();
            // Every type is attempted; a failure is recorded against its type instead of stopping
            // the remaining saves.
            foreach (var type in this.Types)
            {
                try
                {
                    type.Save();
                }
                catch (Exception exc)
                {
                    typesWithExceptions[type] = exc;
                }
            }

            if (typesWithExceptions.Any())
            {
                // Each failed type appears as its name followed by the exception message, with
                // entries separated by --- lines.
                MessageBox.Show($"Exceptions saving equipment types:\n---\n{string.Join("\n---\n", typesWithExceptions.Select(p => p.Key.Name + ":\n" + p.Value.Message))}");
            }
            else
            {
                // IsDirty is cleared only when every type saved without an exception.
                this.IsDirty = false;
            }
        }

        public EquipmentTypeViewModel GetTypeViewModelForType(EquipmentType type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            EquipmentTypeViewModel typeViewModel;
            // The two special types are matched first because they are not among Types.
            if (type == Project.ContainerEquipmentType)
            {
                typeViewModel = ContainerEquipmentTypeViewModel;
            }
            else if (type == Project.NoTypeEquipmentType)
            {
                typeViewModel = NoTypeEquipmentTypeViewModel;
            }
            else
            {
                typeViewModel = Types.FirstOrDefault(t => t.Type == type);
                if (typeViewModel == null)
                {
                    // Included projects are searched in list order, and the first match wins,
                    // searching recursively through their own included projects. IncludedProjects
                    // must be non-null when the type is not one of this project's own. The result
                    // is null if no project has the type.
                    foreach (var includedProject in IncludedProjects)
                    {
                        typeViewModel = includedProject.GetTypeViewModelForType(type);
                        if (typeViewModel != null)
                        {
                            break;
                        }
                    }
                }
            }

            return typeViewModel;
        }
    }
}
