/*
 * Wraps one node of a project tree and builds a child view model for each child model, so the
 * whole tree shares one projects view model. Most properties read and write named fields on the
 * node's project entity and raise change notifications. Each node listens to the projects view
 * model: a projects change re-points the node to the matching model by path and reconciles
 * children by name, and a filter change recomputes the visible subset. IncludeProjects holds every
 * child, while IncludeProjectsFiltered holds those whose IsVisible was true at the last update.
 * RemovedFromTree detaches a node and its descendants from those events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ArchestrA.Visualization.Controls;
using JaldeMex.ValraRio.Services;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls
{
	internal class ProjectTreeViewModel : ViewModelBase
	{
		/// <summary>
		/// Null for a root; the quick filter and the search both rely on this to find the root.
		/// </summary>
		private readonly ProjectTreeViewModel parent;
		private readonly ProjectsViewModel projectsViewModel;
		private IProjectTree model;
		private ObservableCollection<ProjectTreeViewModel> includeProjectsFiltered;

		public ProjectTreeViewModel(IProjectTree model, ProjectTreeViewModel parent, ProjectsViewModel projectsViewModel)
		{
			this.model = model;
			this.parent = parent;
			this.projectsViewModel = projectsViewModel;

			// Computed once here; a later Model change from the projects event does not recompute
			// it.
			IsBuiltInProject = Constants.BuiltInProjects.Any(p => string.Equals(p, this.Model.ProjectName, StringComparison.OrdinalIgnoreCase));

			// These subscriptions keep the node reachable from the projects view model until
			// RemovedFromTree detaches them.
			this.projectsViewModel.PropertyChanged += this.OnPropertyChangedProjectsViewModel;
			this.projectsViewModel.FilterChanged += this.OnFilterChangedProjectsViewModel;
			this.projectsViewModel.ProjectsChanged += this.OnProjectsChangedProjectsViewModel;

			this.IncludeProjects = new ObservableCollection<ProjectTreeViewModel>();
			this.includeProjectsFiltered = new ObservableCollection<ProjectTreeViewModel>();
			// Each child's constructor builds its own children in turn, so the whole subtree is
			// created recursively from here.
			this.model.Children.ToList().ForEach(p => this.CreateIncludeProjectsRecursive(p, this));
		}

		public ObservableCollection<ProjectTreeViewModel> IncludeProjects { get; private set; }

		public ICollection<ProjectTreeViewModel> IncludeProjectsFiltered => this.includeProjectsFiltered;

		public IProjectTree Model
		{
			get { return this.model; }
			private set { this.model = value; }
		}

		public IEntity ProjectEntity => this.model.ProjectEntity;

		public string ProjectName
		{
			get
			{
				return this.model.ProjectEntity["PROJECTNAME"].Value.ToString();
			}
			set
			{
				this.model.ProjectEntity["PROJECTNAME"].Value = value;
				OnPropertyChanged("ProjectName");
			}
		}

		// To display if project has been compiled or not
		public bool IsCompiled
		{
			get
			{
				return (bool)this.model.ProjectEntity["IsCompiled"].Value;

			}
			set
			{
				this.model.ProjectEntity["IsCompiled"].Value = value;
				OnPropertyChanged("IsCompiled");
			}
		}

		public string MajorRevision
		{
			set
			{
				this.model.ProjectEntity["MajorRevision"].Value = value;
				// Raises Version because that getter combines both revision fields.
				OnPropertyChanged("Version");
			}
		}

		public string MinorRevision
		{
			set
			{
				this.model.ProjectEntity["MinorRevision"].Value = value;
				OnPropertyChanged("Version");
			}
		}

		public string Version
		{
			get
			{
				// Both fields are cast to string; for example "2" and "5" give "2.5".
				return ((string)this.model.ProjectEntity["MajorRevision"].Value)
					+ "."
					+ ((string)this.model.ProjectEntity["MinorRevision"].Value);
			}
		}

		public string Date
		{
			get
			{
				return this.model.ProjectEntity["Date"].Value.ToString();
			}
			set
			{
				this.model.ProjectEntity["Date"].Value = value;
				OnPropertyChanged("Date");
			}
		}

		public string IsReadOnly
		{
			get
			{
				// Stored as a bool but exposed as text; the setter uses bool.Parse, so only "true"
				// or "false" in any case is accepted and other text throws FormatException.
				return this.model.ProjectEntity["IsReadOnly"].Value.ToString();
			}
			set
			{
				this.model.ProjectEntity["IsReadOnly"].Value = bool.Parse(value);
				OnPropertyChanged("IsReadOnly");
			}
		}

		public string Description
		{
			get
			{
				return this.model.ProjectEntity["Description"].Value.ToString();
			}
			set
			{
				this.model.ProjectEntity["Description"].Value = value;
				OnPropertyChanged("Description");
			}
		}

		public string Path
		{
			get
			{
				return this.model.ProjectEntity["Path"].Value.ToString();
			}
			set
			{
				this.model.ProjectEntity["Path"].Value = value;
				OnPropertyChanged("Path");
			}
		}

		public bool IsActiveProject => string.Equals(this.projectsViewModel.ActiveProjectName, this.Model.ProjectName, StringComparison.OrdinalIgnoreCase);

		public bool IsBuiltInProject { get; private set; }

		public bool IsVisible
		{
			get
			{
				// Under the quick filter a root is shown only if its name equals the filter tree's
				// root name, and any node only if its name appears somewhere in the filter tree,
				// ignoring case.
				if (this.projectsViewModel.IsQuickFilterEnabled)
				{
					if (this.parent == null && !this.ProjectName.Equals(this.projectsViewModel.QuickFilterProjectTree.ProjectName, StringComparison.OrdinalIgnoreCase))
					{
						return false;
					}

					if (!this.projectsViewModel.QuickFilterProjectTree.DepthFirstTraversal().Any(x => x.ProjectName.Equals(this.ProjectName, StringComparison.OrdinalIgnoreCase)))
					{
						return false;
					}
				}

				if (!this.projectsViewModel.AreBuiltInProjectsVisible && this.IsBuiltInProject)
				{
					return false;
				}

				if (!string.IsNullOrEmpty(projectsViewModel.SearchString) && !IsInSearch())
				{
					return false;
				}

				return true;
			}
		}

		public void RemovedFromTree()
		{
			this.projectsViewModel.PropertyChanged -= this.OnPropertyChangedProjectsViewModel;
			this.projectsViewModel.FilterChanged -= this.OnFilterChangedProjectsViewModel;
			this.projectsViewModel.ProjectsChanged -= this.OnProjectsChangedProjectsViewModel;

			foreach (var childViewModel in this.IncludeProjects)
			{
				childViewModel.RemovedFromTree();
			}
		}

		private void CreateIncludeProjectsRecursive(IProjectTree model, ProjectTreeViewModel viewModel)
		{
			// The child gets viewModel as its parent and shares its projects view model.
			var childViewModel = new ProjectTreeViewModel(model, viewModel, viewModel.projectsViewModel);
			viewModel.IncludeProjects.Add(childViewModel);

			if (childViewModel.IsVisible)
			{
				// Both call sites pass this as viewModel, so this is the same node's filtered
				// list.
				this.IncludeProjectsFiltered.Add(childViewModel);
			}
		}

		/// <summary>
		/// Walks up to the root and matches the search text as a case-insensitive substring of its
		/// name; for example, "pump" matches root "MainPumpStation", so every node under that root
		/// passes.
		/// </summary>
		private bool IsInSearch()
		{
			var project = this;
			while (project.parent != null)
			{
				project = project.parent;
			}

			return project.model.ProjectName.IndexOf(projectsViewModel.SearchString, StringComparison.OrdinalIgnoreCase) != -1;
		}

		#region IProjectsViewModel Event Handlers
		private void OnPropertyChangedProjectsViewModel(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			OnPropertyChanged("IsActiveProject");
		}

		private void OnProjectsChangedProjectsViewModel(object sender, EventArgs eventArgs)
		{
			// Matches on the string form of each entity's Path field, ignoring case; if nothing
			// matches, the node keeps its old model and children.
			var matchingProject = this.projectsViewModel.Model.FirstOrDefault(x => x.ProjectEntity["Path"].ToString().Equals(this.ProjectEntity["Path"].ToString(), StringComparison.OrdinalIgnoreCase));
			if (matchingProject == null)
			{
				return;
			}

			this.Model = matchingProject;
			// An empty name tells bindings that every property may have changed.
			OnPropertyChanged(string.Empty);

			// Iterates a copy so children can be removed inside the loop; children whose name is
			// no longer among the model's children are dropped and detached.
			foreach (var project in this.IncludeProjects.ToList())
			{
				if (!this.Model.Children.Any(x => x.ProjectName.Equals(project.ProjectName, StringComparison.OrdinalIgnoreCase)))
				{
					this.IncludeProjects.Remove(project);
					project.RemovedFromTree();
				}
			}

			// Then creates view models for model children that have no existing child of the same
			// name, ignoring case.
			this.Model.Children.Where(x => !this.IncludeProjects.Any(y => y.ProjectName.Equals(x.ProjectName, StringComparison.OrdinalIgnoreCase))).ToList().ForEach(p => this.CreateIncludeProjectsRecursive(p, this));
			UpdateFilteredProjects();
		}

		private void OnFilterChangedProjectsViewModel(object sender, EventArgs eventArgs)
		{
			UpdateFilteredProjects();
		}
		#endregion

		private void UpdateFilteredProjects()
		{
			// Drops filtered entries that are no longer among the children.
			foreach (var project in this.includeProjectsFiltered.ToList())
			{
				if (!this.IncludeProjects.Contains(project))
				{
					this.includeProjectsFiltered.Remove(project);
					project.RemovedFromTree();
				}
			}

			// Adds children that are now visible and removes those now hidden; new entries are
			// appended, so the filtered order follows when each became visible rather than the
			// order of IncludeProjects.
			foreach (var project in this.IncludeProjects)
			{
				if (!this.includeProjectsFiltered.Contains(project) && project.IsVisible)
				{
					this.includeProjectsFiltered.Add(project);
				}

				if (this.includeProjectsFiltered.Contains(project) && !project.IsVisible)
				{
					this.includeProjectsFiltered.Remove(project);
				}
			}
		}
	}
}
