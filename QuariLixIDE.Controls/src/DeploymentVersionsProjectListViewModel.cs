using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Data;

using GalaSoft.MvvmLight;
using JaldeMex.ConfigBrowseProvider.Entities;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Provide a ViewModel for the list of projects displayed on Deploy Versions view
    /// </summary>
    public class DeploymentVersionsProjectListViewModel : ViewModelBase
    {
        #region Fields

        private ObservableCollection<ProjectSummaryDetailsModel> projectDetails;
        private bool showIncludes;

        private ICollectionView projectDetailsSingle;
        private ICollectionView projectDetailsAll;
        private ICollectionView projectDetailsView;
        private bool hasMultipleProjects;
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for DeploymentVersionsProjectListViewModel
        /// </summary>
        public DeploymentVersionsProjectListViewModel()
        {
            // Runs before any project list is set, so both views are still null and
            // ProjectDetailsFiltered starts as null.
            this.ShowIncludes = false;
        }

        #endregion

        #region Events
            /// <summary>
            /// Event fired when the the Show Includes is changed
            /// </summary>
        public event EventHandler ShowIncludesEventHandler;
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether to show all of the includes
        /// </summary>
        public bool ShowIncludes
        {
            get
            {
                return this.showIncludes;
            }

            set
            {
                // The view is swapped and the event is raised even when the value is unchanged,
                // because Set's result is ignored.
                this.Set(() => this.ShowIncludes, ref this.showIncludes, value);

                this.ProjectDetailsFiltered = showIncludes ? this.projectDetailsAll : projectDetailsSingle;
                if (this.ShowIncludesEventHandler != null)
                {
                    this.ShowIncludesEventHandler(this, null);
                }
            }
        }

        public ICollectionView ProjectDetailsFiltered
        {
            get
            {
                return this.projectDetailsView;
            }

            private set
            {
                this.Set(() => this.ProjectDetailsFiltered, ref this.projectDetailsView, value);
            }
        }

        /// <summary>
        /// Gets or sets the list of all projects, including includes
        /// </summary>
        public ObservableCollection<ProjectSummaryDetailsModel> ProjectDetails
        {
            get
            {
                return this.projectDetails;
            }

            set
            {
                this.Set(() => this.ProjectDetails, ref this.projectDetails, value);

                // The main project is kept first and only the includes are sorted by name. For
                // example, [Main, Zeta, Alpha] shows Main, Alpha, Zeta. The views are built over
                // LINQ queries, not over the ObservableCollection, so items added later do not
                // appear until ProjectDetails is set again.
                this.projectDetailsAll = new CollectionViewSource { Source = projectDetails.Take(1).Concat(projectDetails.Skip(1).OrderBy(p => p.Name)) }.View;
                // Only the main project is shown; an empty list gives an empty view.
                this.projectDetailsSingle = new CollectionViewSource { Source = projectDetails.Take(1) }.View;

                this.ProjectDetailsFiltered = showIncludes ? this.projectDetailsAll : this.projectDetailsSingle;

                // Throws on a null value, since projectDetails is read here and above without a
                // null check.
                this.HasMultipleProjects = this.projectDetails.Count > 1;
            }
        }
        
        /// <summary>
        /// Get whether or not the list has more than one project
        /// </summary>
        public bool HasMultipleProjects
        {
            get { return hasMultipleProjects; }
            private set { this.Set(() => this.HasMultipleProjects, ref this.hasMultipleProjects, value); }
        }

        #endregion
    }
}
