/*
 * Presents one equipment type as an editable tree node and edits it through its model. The
 * constructor builds child view models for parameter groups, referenced fields, items, states and
 * genies, then attaches collection handlers. Every child's PropertyChanged goes to
 * OnChildPropertyChanged, which turns a child's IsDirty change into IsDirty on this type. Save
 * copies the order of the Items and Genies view collections back into the model lists before
 * writing the model. Move, copy and duplicate each build a new model and view model for the target
 * project, mark it dirty, and save both it and that project.
 */
using System.Windows.Media;
using NLog;
using JaldeMex.Scada.EquipmentEditor.Model;
using JaldeMex.Scada.EquipmentEditor.Model.Dbf;
using Field = JaldeMex.Scada.EquipmentEditor.Model.Dbf.TorlerenForm.Field;
using JaldeMex.Scada.EquipmentEditor.Shell.Resources;
using JaldeMex.Scada.EquipmentEditor.Shell.Views;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ActiproSoftware.Windows.Extensions;

namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
	public class EquipmentTypeViewModel : TreeItemViewModelBase, ISaveable, IRenamable, IDeletable
	{
		private static readonly Logger log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// The wrapped model, set only in the constructor; most properties read and write straight
		/// through it.
		/// </summary>
		private EquipmentType _type;

		/// <summary>
		/// Loaded once and shared by every instance; the constructor freezes them, and Freeze on an
		/// already frozen image does nothing.
		/// </summary>
		private static readonly ImageSource TypeIcon = Resources.ResourceHelper.LoadBitmapFromResource("Resources/EquipmentType32.png");
		private static readonly ImageSource SelectedTypeIcon = Resources.ResourceHelper.LoadBitmapFromResource("Resources/EquipmentTypeWhite32.png");

		/// <summary>
		/// These collections are readonly so the handlers attached in the constructor stay bound;
		/// RevertChanges clears and refills them instead of replacing them.
		/// </summary>
		private readonly ObservableCollection<ItemViewModel> _items = new ObservableCollection<ItemViewModel>();
		private readonly ObservableCollection<EquipmentFieldViewModel> _equipmentFields = new ObservableCollection<EquipmentFieldViewModel>();
		private readonly ObservableCollection<ParameterGroupViewModel> _parameterGroups = new ObservableCollection<ParameterGroupViewModel>();
		private readonly ObservableCollection<GenieViewModel> _genies = new ObservableCollection<GenieViewModel>();

		private readonly ICommand _moveCommand;
		private readonly ICommand _cloneCommand;
		private readonly ICommand _makeEditableCommand;
		private readonly ICommand _addItemCommand;
		private readonly ICommand _addStateCommand;
		private readonly ICommand _addAccumulatorCommand;
		private readonly ICommand _addParameterGroupCommand;
		private readonly ICommand _addNewEquipmentFieldCommand;
		private readonly ICommand _copyToProjectCommand;
		private readonly ICommand _linkGenieCommand;
		private readonly ICommand _refreshGenieCommand;
		private readonly ICommand _openCommand;

		private ProjectViewModel _projectViewModel;
		private ItemViewModel _selectedItem;
		/// <summary>
		/// The view model for the type's single States item, kept out of Items so Save's item
		/// rebuild never touches it; InitializeItems creates a new one each time it runs.
		/// </summary>
		private ItemViewModel _states;
		private GenieViewModel _selectedGenie;
		private bool _isRenaming;
		private bool _isOpen;
		private EquipmentFieldViewModel _selectedField;
		
		public EquipmentTypeViewModel(EquipmentType type, ProjectViewModel projectViewModel)
		{
			Icon = TypeIcon;
			Icon.Freeze();
			SelectedIcon = SelectedTypeIcon;
			SelectedIcon.Freeze();
			_type = type;
			_projectViewModel = projectViewModel;

			_moveCommand = new Util.DelegateCommand(o => this.DoMove());
			_cloneCommand = new Util.DelegateCommand(o => this.Duplicate());
			_makeEditableCommand = new Util.DelegateCommand(o => this.MakeEditable());
			_addItemCommand = new Util.DelegateCommand(o => this.AddItem());
			_addStateCommand = new Util.DelegateCommand(o => this.AddState());
			_addAccumulatorCommand = new Util.DelegateCommand(o => this.AddAccumulatorItem());
			_addParameterGroupCommand = new Util.DelegateCommand(o => this.AddParameterGroup());
			_addNewEquipmentFieldCommand = new Util.DelegateCommand(_ => this.AddEquipmentField());
			_copyToProjectCommand = new Util.DelegateCommand(o => this.CopyToProject());
			_linkGenieCommand = new Util.DelegateCommand(o => this.LinkGenie());
			_refreshGenieCommand = new Util.DelegateCommand(o => this.RefreshGenie());
			_openCommand = new Util.DelegateCommand(o => this.Open());

			InitializeType();

			// After initialisation, we only want to watch for collection changes...
			_parameterGroups.CollectionChanged += delegate { IsDirty = true; };
			// Named handlers are used here so that Delete can detach them; the anonymous
			// parameter-group handler above cannot be detached.
			Items.CollectionChanged += ItemsOnCollectionChanged;
			Genies.CollectionChanged += GeniesOnCollectionChanged;
		}

		#region Public Properties
		public string Name
		{
			get { return _type.Name; }
			// A valid name is persisted, the file name is updated and the type is saved; an
			// invalid one only records a validation error and leaves the model unchanged.
			set
			{
				if (IsValidName(value))
				{
					// Remove the name validation error in case we have validated and corrected
					ValidationErrors.Remove("Name");

					this.SetPersistedProperty(_type, () => _type.Name, value, () => Name);
					
					_type.UpdateFileName();

					this.Save();
				}
				else
				{
					ValidationErrors["Name"] = Strings.ValidationMessages_NameIsNotUnique;
				}
			}
		}

		private bool IsValidName(string name)
		{
			// Blank names fail; otherwise the name is compared, ignoring case, with every type in
			// every open project except this one (Self wraps this in a one-element sequence for
			// Except). Renaming "Pump" to "PUMP" on itself passes, but "PUMP" fails if any other
			// project holds "Pump".
			return !string.IsNullOrWhiteSpace(name) && !Project.Editor.AllProjects.SelectMany(p => p.Types).Except(Self).Any(e => e.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
		}

		public bool IsRenaming
		{
			get { return _isRenaming; }
			set { this.SetProperty(ref _isRenaming, value, () => IsRenaming); }
		}

		public string Description
		{
			get { return _type.Description; }
			set { this.SetPersistedProperty(_type, () => _type.Description, value, () => Description); }
		}

		public bool IsOpen
		{
			get { return _isOpen; }
			set { this.SetProperty(ref _isOpen, value, () => IsOpen); }
		}

		public ProjectViewModel Project
		{
			get { return _projectViewModel; }
			// A null value is ignored, so the model's Project is only ever rebound to a real
			// project here.
			set {
				if (value != null) {
					this.SetProperty(ref _projectViewModel, value, () => Project);
					_type.Project = _projectViewModel.Project;
				}
			}
		}

		public string ProjectPath
		{
			// Requires Project to be set; there is no null check.
			get { return Project.Project.ProjectPath; }
		}

		public ItemViewModel SelectedItem
		{
			get { return _selectedItem; }
			set { this.SetProperty(ref _selectedItem, value, () => SelectedItem); }
		}

		public ItemViewModel States
		{
			get { return _states; }
		}

		public GenieViewModel SelectedGenie
		{
			get { return _selectedGenie; }
			set { this.SetProperty(ref _selectedGenie, value, () => SelectedGenie); }
		}

		public EquipmentFieldViewModel SelectedField
		{
			get { return _selectedField; }
			set { this.SetProperty(ref _selectedField, value, () => SelectedField); }
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// The item name only has to be unique among this type's items, but the element name is
		/// checked across the elements of all its items.
		/// </summary>
		public void AddItem()
		{
			// Need unique item name
			string itemName = GetUniqueItemName(Strings.EquipmentTypeViewModel_DefaultItemName);
			// Need unique element name
			string elementName =
				StringExtensions.MakeUnique(
					Strings.AddElementDialog_NewElementName,
					"{0}_{1}",
					n => Type.Items.SelectMany(i => i.Elements).Any(e => e.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));

			// The model creates and holds the item; Save later rebuilds Type.Items from Items, so
			// both lists must hold it.
			Item item = _type.AddNewItem(DbfDefinitions.DbfNameVariableTags, itemName, elementName);
			ItemViewModel vm = new ItemViewModel(item, this) { IsRenaming = true };

			if (vm.Elements != null && vm.Elements.Any())
			{
				// Add the first Element
				vm.Elements[0].IsExpanded = true;
			}

			// Subscribing before the add means later IsDirty changes on the new item reach this
			// type; the add itself also fires ItemsOnCollectionChanged.
			vm.PropertyChanged += OnChildPropertyChanged;
			Items.Add(vm);
			SelectedItem = vm;
			IsDirty = true;
		}

		/// <summary>
		/// Same steps as AddItem, but with the accumulator DBF name, the accumulator default as the
		/// base for both names, and the view model flagged as an accumulator item.
		/// </summary>
		public void AddAccumulatorItem()
		{
			// Need unique item name
			string itemName = GetUniqueItemName(Strings.EquipmentTypeViewModel_DefaultAccumulatorName);
			// Need unique element name
			string elementName =
				StringExtensions.MakeUnique(
					Strings.EquipmentTypeViewModel_DefaultAccumulatorName,
					"{0}_{1}",
					n => Type.Items.SelectMany(i => i.Elements).Any(e => e.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));

			Item item = _type.AddNewItem(DbfDefinitions.DbfNameAccumulator, itemName, elementName);
			ItemViewModel vm = new ItemViewModel(item, this) { IsRenaming = true, IsAccumulatorItem = true };

			if (vm.Elements != null && vm.Elements.Any())
			{
				// Add the first Element
				vm.Elements[0].IsExpanded = true;
			}
			
			vm.PropertyChanged += OnChildPropertyChanged;
			Items.Add(vm);
			SelectedItem = vm;
			IsDirty = true;
		}

		public void AddState()
		{
			// State names only need to be unique within the States item, compared ignoring case.
			string name = StringExtensions.MakeUnique(
				Strings.EquipmentTypeViewModel_DefaultStateName,
				"{0}_{1}",
				n => Type.States.Elements.Any(e => e.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));

			// The element gets its default fields before it is added to the model, and the model
			// list and the States view list are kept in step by adding to both.
			var stateElement = new Element { DbfName = DbfDefinitions.DbfNameEquipmentStates, Name = name, Item = Type.States, Filter = "'{equipment.type}={type.name}'" };
			stateElement.AddDefaultFields();

			Type.States.Elements.Add(stateElement);

			var elVM = new ElementViewModel(stateElement, _states) { IsExpanded = true };
			elVM.PropertyChanged += OnChildPropertyChanged;

			this.States.Elements.Add(elVM);
			IsDirty = true;
		}

		public void AddParameterGroup()
		{
			// The group is added to the model directly; adding its view model to ParameterGroups
			// then fires the handler that sets IsDirty.
			var newGroup = new Model.ParameterGroup { Name = GetUniqueGroupName(Strings.EquipmentTypeViewModel_DefaultGroupName)};
			_type.AddParameterGroup(newGroup);

			var vm = new ParameterGroupViewModel(newGroup, this) { IsRenaming = true };
			vm.PropertyChanged += OnChildPropertyChanged;
			ParameterGroups.Add(vm);
			vm.IsExpanded = true;
			IsDirty = true;
		}

		public void LinkGenie()
		{
            // Only one genie may be linked to a type, so the dialog is not shown once one exists.
            if (Genies.Count > 0)
            {
				MessageBoxResult loadResult = MessageBox.Show("Cannot link more than one genie", "Link Genie", MessageBoxButton.OK, MessageBoxImage.Asterisk);
				return;
			}
			var dlg = new LinkGenieDialog(Project.Project.GenieNames) { Owner = Application.Current.MainWindow };

			if (dlg.ShowDialog() == true)
			{
				string genieFullName = dlg.GenieName.Trim();
				// Passing true makes AddGenie read the genie's properties from the graphics
				// library before its view model is built.
				this.AddGenie(genieFullName, true);
				IsDirty = true;
			}
		}

		public void AddGenie(string genieFullName, bool retrieveProperties)
		{
			// Properties are read into the model first so the new view model starts with the full
			// property list.
			var genie = _type.AddNewGenie(genieFullName);
			if (retrieveProperties)
			{
				this.ReadGenieProperties(genie);
			}

			GenieViewModel vm = new GenieViewModel(genie, this) { IsRenaming = true };

			if (vm.GenieProperties != null && vm.GenieProperties.Any())
			{
				// Add the first Genie
				vm.GenieProperties[0].IsExpanded = true;
			}

			vm.PropertyChanged += OnChildPropertyChanged;
			Genies.Add(vm);
			SelectedGenie = vm;
		}

		public void RefreshGenie()
		{
			foreach (var vm in Genies)
			{
				// IsDirty is set when any genie has changed, and an earlier dirty flag is kept.
				bool changed = this.ReadGenieProperties(vm.Genie);
				if (changed)
				{
					IsDirty = true;
					// The view model is refreshed only for genies whose property list actually
					// changed.
					vm.RefreshGenieProperties();
					vm.PropertyChanged += OnChildPropertyChanged;
				}
				if (vm.GenieProperties != null && vm.GenieProperties.Any())
				{
					// Add the first Genie
					vm.GenieProperties[0].IsExpanded = true;
				}
			}
		}

		/// <summary>
		/// Reads properties from a genie and adds any missing properties.
		/// </summary>
		/// <param name="genie">The genie.</param>
		/// <returns>True if new properties were added.</returns>
		public bool ReadGenieProperties(Genie genie)
		{
			bool needsSave = false;
			List<string> addedNames = new List<string>();
			try
			{
				// The Ex property calls belong to this interface; a failed cast throws and lands
				// in the catch below.
				var builder = (GraphicsBuilder.IGraphicsBuilder2)new GraphicsBuilder.GraphicsBuilder();
				string name, value;
				builder.LibraryObjectFirstPropertyEx(genie.Project, genie.Library, genie.Name, out name, out value);
				while (name != null)
				{
					addedNames.Add(name);
					if (!genie.HasGenieProperty(name))
					{
						var newProperty = new GenieProperty { Name = name, Value = value, Genie = genie };
						genie.AddGenieProperty(newProperty);
						needsSave = true;
					}
					builder.LibraryObjectNextPropertyEx(out name, out value);
				}
			}
			catch (Exception e)
			{
				log.Error(e.Message);
				// An exception skips the removal pass, so properties added before the failure stay
				// and none are removed.
				return needsSave;
			}
			var removeItems = new List<GenieProperty>();
            foreach (var prop in genie.GenieProperties)
            {
				if (!addedNames.Contains(prop.Name))
				{
					removeItems.Add(prop);
				}
			}
			foreach(var remove in removeItems)
            {
				genie.GenieProperties.Remove(remove);
				needsSave = true;
            }
			return needsSave;
		}

		/// <summary>
		/// Should only be called by the Editor.
		/// </summary>
		public void Delete()
		{
			try
			{
				// The model is deleted first, so if that throws the view model stays in the
				// project, still open and still dirty.
				Type.Delete();
				IsDirty = false;
				IsOpen = false;
				_projectViewModel.DeleteType(this);

				// Now the item has been deleted so will no longer respond to collection changed events
				Items.CollectionChanged -= ItemsOnCollectionChanged;
				Genies.CollectionChanged -= GeniesOnCollectionChanged;
			}
			catch (Exception ex)
			{
				// file deletion failed - inform user
				log.Error("Error deleting equipment type {0} - {1}", Name, ex);
				if (ex.InnerException != null) log.Error("InnerException was {0}", ex.InnerException.ToString());

				MessageBox.Show(Strings.EquipmentTypeDeleteFailedDialog_Text, Strings.EquipmentDeleteFailedDialog_Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		public void DeleteItem(Item item)
		{
			// The index is taken before removal so selection moves to the item that took its
			// place. With items A, B, C, deleting C (index 2) leaves two items and selects
			// Items[Math.Min(2, 1)], which is B.
			var vm = Items.FirstOrDefault(model => model.Item == item);
			int index = Items.IndexOf(vm);

			Items.Remove(vm);
			_type.Items.Remove(item);
			vm.PropertyChanged -= OnChildPropertyChanged;

			// Update the selected item
			if (Items.Count > 0)
			{
				SelectedItem = Items[Math.Min(index, Items.Count - 1)];
			}
			else
			{
				SelectedItem = null;
			}

			IsDirty = true;
		}

		public void DeleteParameterGroup(ParameterGroupViewModel groupViewModel)
		{
			// IsDirty is not set directly; removing from ParameterGroups fires the handler that
			// sets it.
			ParameterGroups.Remove(groupViewModel);
			_type.ParameterGroups.Remove(groupViewModel.ParameterGroup);
		}

		public void DeleteGenie(Genie genie)
		{
			// Follows the same steps as DeleteItem: remove from the view and model lists, detach,
			// then select the genie at the old index or the last one.
			var vm = Genies.FirstOrDefault(model => model.Genie == genie);
			int index = Genies.IndexOf(vm);

			Genies.Remove(vm);
			_type.Genies.Remove(genie);
			vm.PropertyChanged -= OnChildPropertyChanged;

			// Update the selected item
			if (Genies.Count > 0)
			{
				SelectedGenie = Genies[Math.Min(index, Genies.Count - 1)];
			}
			else
			{
				SelectedGenie = null;
			}

			IsDirty = true;
		}

		private void DoMove()
		{
			// OK continues without saving; only Cancel stops the move.
			if (IsDirty)
			{
				// Save the tag?
				MessageBoxResult saveResult = MessageBox.Show(Strings.MessageBox_TabUnsavedChanges_Text, Strings.MessageBox_TabUnsavedChanges_Title, MessageBoxButton.OKCancel);
				if (saveResult == MessageBoxResult.Cancel)
				{
					return;
				}
			}
			var dlg = new AddTypeDialog(Name, Project.Editor.AllProjects, Project) { Owner = Application.Current.MainWindow };
			if (dlg.ShowDialog() == true)
			{
				ProjectViewModel newProj = dlg.SelectedProject;

				// Need to check if the project are the same, which is always the case for mirror project
				if (Project != newProj)
				{
					// Need unique name
					string name = StringExtensions.MakeUnique(
						dlg.TypeName, "{0}_{1}",
						n => newProj.Types.Any(t => t.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));

					EquipmentType moveType = Type.Duplicate(name, false);
					moveType.Project = newProj.Project;

					// The copy starts dirty because Save writes nothing unless IsDirty is set.
					var copyVM = new EquipmentTypeViewModel(moveType, newProj){ IsDirty = true };

					// This view model is closed and removed and its model deleted before the copy
					// is added, opened and saved in the target project.
					IsOpen = false;
					Project.DeleteType(this);
					Type.Delete();

					newProj.AddChild(copyVM);
					copyVM.IsOpen = true;
					copyVM.Save();
					newProj.Save();
				}
			}
		}

		public void CopyToProject()
		{
			// There is no unsaved-changes prompt here, and the original stays in its project.
			var dlg = new AddTypeDialog(Name, Project.Editor.AllProjects, Project) { Owner = Application.Current.MainWindow };
			if (dlg.ShowDialog() == true)
			{
				ProjectViewModel newProj = dlg.SelectedProject;
				EquipmentType type = Type.Duplicate(dlg.TypeName, true);
				type.Project = newProj.Project;
				var copyVM = new EquipmentTypeViewModel(type, newProj);
				// Assigning through Name runs the rename path: validation, file-name update and
				// Save. Because the name is made unique across every project, the uniqueness check
				// always passes.
				copyVM.Name = StringExtensions.MakeUnique(copyVM.Name, "{0}_{1}",
				n => copyVM.Project.Editor.AllProjects.SelectMany(p => p.Types).Any(t => t.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));

				copyVM.Project.AddChild(copyVM);
				// Set after the rename so the Save calls below actually write the copy.
				copyVM.IsDirty = true;
				copyVM.IsOpen = true;
				copyVM.Save();
				copyVM.Project.Save();
			}
		}

		public void OnChildPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			// If one of our child properties has changed dirty state (e.g. item or constraint) then consider type
			// to have unsaved changes.
			if (propertyChangedEventArgs.PropertyName.Equals("IsDirty"))
			{
				IsDirty = true;
			}
			else if (sender is EquipmentFieldViewModel && propertyChangedEventArgs.PropertyName.Equals("Name"))
			{
				// A field's name change alters the list AvailableFields returns, so bindings on it
				// must be told to refresh.
				this.OnPropertyChanged(() => AvailableFields);
			}
		}

		public void Save()
		{
			// Read-only types are never written, even when dirty.
			if (IsDirty && IsNotReadOnly)
			{
				// The backup is taken before any model list is rebuilt or written.
				Backup();
				// Update the items
				Type.Items.Clear();
				foreach (ItemViewModel vm in Items)
				{
					Type.Items.Add(vm.Item);
				}

				// If the parameter defaults have changed ensure the old default is in the options list so that old items won't be corrupted.
				foreach (ParameterGroupViewModel vm in ParameterGroups)
				{
					foreach (ParameterViewModel paramVm in vm.Parameters)
					{
						if (!String.IsNullOrWhiteSpace(paramVm.Default))
						{
                            // The default is moved to the front and any entries equal to it,
                            // ignoring case, are dropped. With default "High" and options "Low",
                            // "high", "Mid", the result is "High", "Low", "Mid". With no options
                            // at all, the list becomes just the default.
                            List<string> options = new List<string>();
							options.Add(paramVm.Default);
			                
                            if (paramVm.Parameter.Options != null) // must have options or it wouldn't have a default
                            {
                                options.AddRange(paramVm.Parameter.Options.Where(o => !string.Equals(o, paramVm.Default, StringComparison.InvariantCultureIgnoreCase)));
                                paramVm.Parameter.Options.Clear();
                            }

                            paramVm.Parameter.Options = options;
							paramVm.UpdateAvailableValues();
						}
					}
				}

				// Update the Genies
				Type.Genies.Clear();
				foreach (GenieViewModel vm in Genies)
				{
					Type.Genies.Add(vm.Genie);
				}

				try
				{
					Type.Save();
					// IsDirty is cleared only on success, so a failed save leaves the type dirty
					// and the next Save tries again.
					IsDirty = false;
				}
				catch (Exception ex)
				{
					log.Error("Error saving equipment type {0}", Name);
					if (ex.InnerException != null) log.Error("InnerException was {0}", ex.InnerException.ToString());

					MessageBox.Show(Strings.EquipmentTypeSaveFailedDialog_Text, Strings.EquipmentSaveFailedDialog_Title, MessageBoxButton.OK, MessageBoxImage.Error);
				}

				// need to refresh label using new instance and definition text
				this.OnPropertyChanged(() => HasItemsGeneratedByEquipmentEditor);
				foreach (ElementViewModel e in States.Elements)
				{
					e.RefreshElementTypeLabel();
				}
			}
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Backup the type file 
		/// </summary>
		public void Backup()
		{
			Type.Backup();
		}

		public void RevertChanges()
		{
			// A type whose name is found in the project's model list (current culture, ignoring
			// case) is reloaded; otherwise it has never been saved and is removed from the project
			// instead.
			if (_projectViewModel.Project.EquipmentTypes.Any(type => string.Compare(type.Name, _type.Name, StringComparison.CurrentCultureIgnoreCase) == 0))
			{
				_type.ReloadOutputGenieSectionAndDescriptionFromTemplate();

				// reload stuff for items 
				_items.Clear();
				InitializeItems();
				// InitializeItems replaced _states, and the States property raises no change
				// notice of its own.
				this.OnPropertyChanged(() => States);

				// reload stuff for genies
				_genies.Clear();
				InitializeGenies();
			}
			else
			{
				// The file not saved yet - remove from explorer
				_projectViewModel.DeleteType(this);
			}

			// Runs last so that dirty flags set by the rebuild above are cleared.
			IsDirty = false;
		}


		/// <summary>
		/// Initializes all data into the type
		/// </summary>
		private void InitializeType()
		{
			// Called from the constructor before any collection handlers are attached, so filling
			// the collections here does not mark the type dirty.
			InitializeParameters();
			InitializeFields();
			InitializeItems();
			InitializeGenies();
		}

		/// <summary>
		/// Initializes the parameters contained with in the type.
		/// </summary>
		private void InitializeParameters()
		{
			// Parameters
			ParameterGroups.AddRange(_type.ParameterGroups.Select(g =>
			{
				var vm = new ParameterGroupViewModel(g, this);
				vm.PropertyChanged += OnChildPropertyChanged;
				return vm;
			}));
			if (ParameterGroups.Any())
			{
				var vm = ParameterGroups.First();
				vm.IsExpanded = true;
			}
		}

		/// <summary>
		/// Initializes the fields contains with in the type.
		/// </summary>
		private void InitializeFields()
		{
			// Add any field that have been referenced in the type
			EquipmentFields.AddRange(_type.ReferencedFields.Select(f =>
			{
				var vm = new EquipmentFieldViewModel { Field = f, TypeViewModel = this };
				vm.PropertyChanged += OnChildPropertyChanged;
				return vm;
			}));
		}

		/// <summary>
		/// Initializes all items contained with in the type.
		/// </summary>
		private void InitializeItems()
		{
			// Items
			_type.Items.ForEach(i =>
			{
				var itemViewModel = new ItemViewModel(i, this);
				itemViewModel.PropertyChanged += OnChildPropertyChanged;
				_items.Add(itemViewModel);
			});
			// Select the first item
			if (Items.Count > 0)
			{
				SelectedItem = Items[0];
			}

			// State
			_states = new ItemViewModel(_type.States, this);
			_states.PropertyChanged += OnChildPropertyChanged;
		}

		/// <summary>
		/// Initializes all genies that are within the type.
		/// </summary>
		private void InitializeGenies()
		{
			// Genies
			_type.Genies.ForEach(i =>
			{
				var genieViewModel = new GenieViewModel(i, this);
				genieViewModel.PropertyChanged += OnChildPropertyChanged;
				_genies.Add(genieViewModel);
			});
			// Select the first genie
			if (Genies.Count > 0)
			{
				SelectedGenie = Genies[0];
			}
		}
		#endregion

		#region Duplicate/Create Copy
		/// <summary>
		/// Creates a copy of this equipment type in this same project.
		/// </summary>
		private void Duplicate()
		{
			// Unlike DoMove, OK here goes on to save this type before it is copied.
			if (IsDirty)
			{
				// Save the tag?
				MessageBoxResult saveResult = MessageBox.Show(Strings.MessageBox_TabUnsavedChanges_Text, Strings.MessageBox_TabUnsavedChanges_Title, MessageBoxButton.OKCancel);
				if (saveResult == MessageBoxResult.Cancel)
				{
					return;
				}
			}
			this.Save();

			// The copy's name only has to be unique within this project.
			string name =
				StringExtensions.MakeUnique(
					this.Name,
					"{0}_{1}",
					n => Project.Types.Any(t => t.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));

			EquipmentType dupe = Type.Duplicate(name, true);
			var vm = new EquipmentTypeViewModel(dupe, this.Project) { IsRenaming = true };
			vm.Project.AddChild(vm);
			vm.IsDirty = true;
			vm.Save();
			vm.Project.Save();
		}

		private void MakeEditable()
		{
			// Only the model's flag changes; the two notifications refresh bindings on the
			// properties derived from it.
			_type.IsReadOnly = false;
            OnPropertyChanged(() => IsNotReadOnly);
			OnPropertyChanged(() => IsMakeEditableVisible);
		}

		private void AddEquipmentField()
        {
	        // Nothing is added when every referenceable field is already referenced.
	        if (!AvailableFields.Any())
	        {
		        return;
	        }
	        var vm = new EquipmentFieldViewModel { TypeViewModel = this };
	        vm.PropertyChanged += OnChildPropertyChanged;
	        EquipmentFields.Add(vm);
	        // Field is set only after the view model is subscribed and added, so any notice raised
	        // by that assignment reaches OnChildPropertyChanged.
	        vm.Field = AvailableFields.First();
        }

		public void DeleteEquipmentField(EquipmentFieldViewModel fieldViewModel)
        {
            EquipmentFields.Remove(fieldViewModel);
            _type.ReferencedFields.Remove(fieldViewModel.Field);
            // The removed field becomes available again, so AvailableFields is re-announced.
            OnPropertyChanged(() => AvailableFields);
            IsDirty = true;
        }

		public IEnumerable<EquipmentTypeViewModel> Self
		{
			// A one-element sequence so that IsValidName can exclude this instance with Except.
			get { return new[] { this }; }
		}

		public IEnumerable<Field> AvailableFields
		{
			get
			{
				// A new list on each call: referenceable fields not already referenced and with a
				// non-blank FriendliestName. It is empty when AllEquipmentFields is null.
				var available = new List<Field>();
				if (DbfDefinitions.AllEquipmentFields != null)
				{
					available.AddRange(DbfDefinitions.ReferenceableEquipmentFields.Except(Type.ReferencedFields).Where(f => !string.IsNullOrWhiteSpace(f.FriendliestName)));
				}
				return available;
			}
		}

		public bool IsNotReadOnly
		{
			get { return !(_type.IsReadOnly); }
		}

		public bool IsMakeEditableVisible
		{
			// True only when the type is read-only and IsReadOnlyfile is false.
			get { return _type.IsReadOnly && !(_type.IsReadOnlyfile); }
		}

		// Used to update the toolbar allow / disallow add genie
		public bool HasGeniesToLink
        {
            get
            {
				return Project.Project.GenieNames.Count > 0;
            }
        }

		public bool CanLinkGenie
        {
            // Both the project must have genie names and the type must be editable.
            get { return HasGeniesToLink & IsNotReadOnly;  }
        }

		public bool HasItemsGeneratedByEquipmentEditor
		{
			get { return Type.HasItemsGeneratedByEquipmentEditor; }
		}

		/// <summary>
		/// These name helpers check the view collections, ignoring case, not the model lists.
		/// </summary>
		private string GetUniqueGroupName(string baseName)
		{
			return StringExtensions.MakeUnique(baseName, "{0}_{1}", n => ParameterGroups.Any(g => g.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));
		}

		private string GetUniqueItemName(string baseName)
		{
			return StringExtensions.MakeUnique(baseName, "{0}_{1}", n => Items.Any(i => i.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));
		}

		private string GetUniqueGenieName(string baseName)
		{
			return StringExtensions.MakeUnique(baseName, "{0}_{1}", n => Genies.Any(i => i.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));
		}

		public ParameterGroupViewModel GetParameterGroupViewModel(ParameterGroup group)
		{
			// Matches by reference and returns null when no view model wraps the group.
			return ParameterGroups.FirstOrDefault(g => g.ParameterGroup == group);
		}

		private void ItemsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
		{
			IsDirty = true;
		}

		private void GeniesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
		{
			IsDirty = true;
		}

		public ObservableCollection<ItemViewModel> Items
		{
			get { return _items; }
		}

		public ObservableCollection<ParameterGroupViewModel> ParameterGroups
		{
			get { return _parameterGroups; }
		}

		public ObservableCollection<EquipmentFieldViewModel> EquipmentFields
        {
            get { return _equipmentFields; }
        }

		public ObservableCollection<GenieViewModel> Genies
		{
			get { return _genies; }
		}

		public ICommand MoveCommand
		{
			get { return _moveCommand; }
		}

		public ICommand CloneCommand
		{
			get { return _cloneCommand; }
		}

		public ICommand MakeEditableCommand
		{
			get { return _makeEditableCommand; }
		}

		public ICommand AddItemCommand
		{
			get { return _addItemCommand; }
		}

		public ICommand AddStateCommand
		{
			get { return _addStateCommand; }
		}

		public ICommand AddAccumulatorCommand
		{
			get { return _addAccumulatorCommand; }
		}

		public ICommand AddParameterGroupCommand
		{
			get { return _addParameterGroupCommand; }
		}

		public ICommand CopyToProjectCommand
		{
			get { return _copyToProjectCommand; }
		}

		public ICommand AddNewEquipmentFieldCommand
        {
			get { return _addNewEquipmentFieldCommand; }
        }

		public ICommand LinkGenieCommand
		{
			get { return _linkGenieCommand; }
		}

		public ICommand RefreshGenieCommand
		{
			get { return _refreshGenieCommand; }
		}

		public ICommand OpenCommand
		{
			get { return _openCommand; }
		}

		public EquipmentType Type
        {
            get
            {
                return _type;
            }
        }

		#region ISaveable members
		public void Open()
		{
			// Does nothing when there is no project or editor to open the type in.
			if (Project != null && Project.Editor != null)
			{
				Project.Editor.OpenType(this, true);
			}
		}
		#endregion

		#region IDeletable members

		public string DeleteConfirmMessage
		{
			get
			{
				// When any instances exist, the confirmation text warns about them.
				if (Type.InstanceCount > 0)
				{
					return string.Format(Strings.MessageBox_ConfirmDeleteEquipmentType_InstanceFound_Text, Name);
				}

				return string.Format(Strings.MessageBox_ConfirmDeleteEquipmentType_Text, Name);
			}
		}

		public bool CanDelete
		{
			// Read-only types cannot be deleted.
			get { return IsNotReadOnly; }
		}
		#endregion

		#endregion
	}
}
