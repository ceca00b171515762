namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    using JaldeMex.ValraRio.Services;
    using JaldeMex.Common.DialogService;
    using JaldeMex.Graphics.Analyzer;
    using JaldeMex.Graphics.Browser;
    using JaldeMex.Graphics.Common;
    using JaldeMex.Graphics.Model;

    /// <summary>Defines a class that implements the dialog view model for create new industrial library.</summary>
    public sealed class NewIndustrialLibraryDialog : BusyModalDialogBase, IDataErrorInfo
    {
        #region Fields

        private readonly ICanHelpService canHelpService;
        private readonly IDialogService dialogService;
        private readonly IGalaxyRepositoryFactory repositoryFactory;
        private readonly INamingService namingService;
        /// <summary>
        /// Names of the sibling libraries under the selected parent, compared case-insensitively;
        /// refilled on every selection change.
        /// </summary>
        private readonly ICollection<string> libraryNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        private string name;
        private bool isSystemProjectSelected;
        private bool isMaxDepthExceeded;
        private string error;
        private bool isNameValid;

        #endregion

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="NewIndustrialLibraryDialog" /> class.</summary>
        /// <param name="canHelpService">An instance of an object implementing <see cref="ICanHelpService" />.</param>
        /// <param name="dialogService">An instance of an object implementing <see cref="IDialogService" />.</param>
        /// <param name="repositoryFactory">An instance of an object implementing <see cref="IGalaxyRepositoryFactory" />.</param>
        /// <param name="projectAndLibraryViewModel">An instance of an object implementing <see cref="IProjectAndLibraryViewModel" />.</param>
        public NewIndustrialLibraryDialog(ICanHelpService canHelpService, IDialogService dialogService, IGalaxyRepositoryFactory repositoryFactory, IProjectAndLibraryViewModel projectAndLibraryViewModel)
            : this(canHelpService, dialogService, repositoryFactory, projectAndLibraryViewModel, null)
        {
        }

        internal NewIndustrialLibraryDialog(ICanHelpService canHelpService, IDialogService dialogService, IGalaxyRepositoryFactory repositoryFactory, IProjectAndLibraryViewModel projectAndLibraryViewModel, INamingService namingService)
            : base(true)
        {
            this.canHelpService = canHelpService;
            this.dialogService = dialogService;
            this.repositoryFactory = repositoryFactory;
            this.ProjectAndLibrary = projectAndLibraryViewModel;
            // The default naming service checks the live libraryNames set, so refilling that set
            // changes what counts as a duplicate.
            this.namingService = namingService ?? new IndustrialLibraryNamingService(n => !this.libraryNames.Contains(n));
            this.ProjectAndLibrary.SelectionChanged += this.OnProjectAndLibrarySelectionChanged;
            // The handler runs before Name is set, so the sibling names are loaded before the
            // default name is generated and checked; it validates this.Name while it is still
            // null.
            this.OnProjectAndLibrarySelectionChanged(null, null);
            this.Name = this.namingService.GenerateDefaultName(Resources.Browse_NewIndustrialLibrary_DefaultName);
        }

        #endregion

        #region Properties

        /// <summary>Gets the ID of the newly created library.</summary>
        public LibraryPage NewLibraryIdentity { get; private set; }

        /// <summary>Gets an instance of an object implementing <see cref="IProjectAndLibraryViewModel" />.</summary>
        public IProjectAndLibraryViewModel ProjectAndLibrary { get; }

        /// <summary>Gets the predicate used to validate individual characters in the Name property.</summary>
        public Func<char, bool> ValidateNameCharacter
        {
            get { return this.namingService.IsValidCharacter; }
        }

        /// <summary>Gets the maximum length of the Name property.</summary>
        public int MaxNameLength
        {
            get { return this.namingService.MaxNameLength; }
        }

        /// <summary>Gets the maximum library depth.</summary>
        public int MaxLibraryDepth
        {
            get
            {
                // With a depth of 10, a library path already holding 9 backslashes (10 levels)
                // cannot get a child.
                return 10;
            }
        }

        /// <summary>Gets or sets the name.</summary>
        public string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                // The raw text is stored before validation so the typed value stays shown even
                // when the setter throws; only a trimmed copy is checked.
                this.name = value;
                var result = this.namingService.ValidateName(value.Trim());
                // Setting Error also sets IsNameValid, which raises the Create state.
                this.Error = this.namingService.GetErrorMessage(result);
                if (result != ValidateNameResult.Ok)
                {
                    throw new ArgumentException(this.Error);
                }
            }
        }

        /// <summary>Gets a value indicating whether the selected project is a system project (i.e. not editable or persistable).</summary>
        public bool IsSystemProjectSelected
        {
            get
            {
                return this.isSystemProjectSelected;
            }

            private set
            {
                if (this.isSystemProjectSelected != value)
                {
                    this.isSystemProjectSelected = value;
                    this.RaisePropertyChanged(@"IsSystemProjectSelected");
                }
            }
        }

        /// <summary>Gets a value indicating whether the selected library has reached the maximum depth.</summary>
        public bool IsMaxDepthExceeded
        {
            get
            {
                return this.isMaxDepthExceeded;
            }

            private set
            {
                if (this.isMaxDepthExceeded != value)
                {
                    this.isMaxDepthExceeded = value;
                    this.RaisePropertyChanged(@"IsMaxDepthExceeded");
                    this.RaisePropertyChanged(@"IsCreateEnabled");
                }
            }
        }

        /// <summary>Gets a value indicating whether a library can be created with the current values.</summary>
        public bool IsCreateEnabled
        {
            get { return this.IsNameValid && !this.IsMaxDepthExceeded; }
        }

        /// <summary>Gets the dialog title.</summary>
        public override string Title
        {
            get { return Resources.NewLibrary_Label; }
        }

        /// <summary>Gets the list of <see cref="DialogResponseButton" />.</summary>
        public override System.Collections.Generic.IEnumerable<DialogResponseButton> ResponseButtons
        {
            get
            {
                return new[]
                {
                    new DialogResponseButton("OkButton", this.CreateAction) { Text = Resources.Create_Label, IsEnabledProperty = "IsCreateEnabled" },
                    new DialogResponseButton("CancelButton"),
                    new DialogResponseButton("HelpButton", this.HelpAction),
                };
            }
        }

        /// <summary>Gets an error message indicating what is wrong with this object.</summary>
        /// <returns>An error message indicating what is wrong with this object.</returns>
        string IDataErrorInfo.Error
        {
            get
            {
                return this.Error;
            }
        }

        internal bool IsNameValid
        {
            get
            {
                return this.isNameValid;
            }

            set
            {
                if (this.isNameValid != value)
                {
                    this.isNameValid = value;
                    // Raising Name makes the binding query the IDataErrorInfo indexer again so the
                    // shown error follows validity.
                    this.RaisePropertyChanged(@"Name");
                    this.RaisePropertyChanged(@"IsCreateEnabled");
                }
            }
        }

        private string Error
        {
            get
            {
                return this.error;
            }

            set
            {
                if (this.error != value)
                {
                    this.error = value;
                    // An empty or null message means the name is valid.
                    this.IsNameValid = string.IsNullOrEmpty(this.error);
                }
            }
        }

        /// <summary>Gets an error message indicating what is wrong with a property.</summary>
        /// <param name="columnName">The name of the property to get an error message for.</param>
        /// <returns>An error message indicating what is wrong with the specified property. The default is an empty string ("").</returns>
        public string this[string columnName]
        {
            get
            {
                if (columnName == "Name")
                {
                    return this.Error;
                }

                return string.Empty;
            }
        }

        #endregion

        #region Functions

        private bool CreateAction()
        {
            try
            {
                var (repository, folderId) = this.GetSelectedRepositoryAndLibrary();
                // -1 is treated as a missing parent folder and leads to the error notice.
                if (repository is { } repo && folderId != -1)
                {
                    var folder = repo.CreateFolder(this.Name.Trim(), folderId);

                    // The identity holds the folder's full path with an empty page name, which the
                    // symbol dialog uses to select the new library.
                    this.NewLibraryIdentity = new LibraryPage(repo.Project, repo.GetFolderFullName(folder), string.Empty, GraphicType.Symbol);
                    return true;
                }
            }
            catch (GalaxyException)
            {
            }

            NotificationHelper.DisplayNotificationDialog(this.dialogService, Resources.Browse_NewLibrary_Error, Resources.NewLibrary_Label);
            return false;
        }

        private bool HelpAction()
        {
            this.canHelpService.ShowHelp(HelpTopicId.NewIndustrialLibrary);
            return false;
        }

        private void OnProjectAndLibrarySelectionChanged(object sender, EventArgs e)
        {
            this.IsSystemProjectSelected = Constants.BuiltInProjects.Contains(this.ProjectAndLibrary.SelectedProject);
            if (this.ProjectAndLibrary.SelectedLibrary != null)
            {
                this.IsMaxDepthExceeded =
                    this.ProjectAndLibrary.SelectedLibrary.Count(x => x == '\\') >= this.MaxLibraryDepth - 1;
            }

            // Clearing comes first so names from a previously selected parent never count as
            // duplicates.
            this.libraryNames.Clear();
            var (repository, folderId) = this.GetSelectedRepositoryAndLibrary();
            if (repository is { } repo)
            {
                this.libraryNames.AddRange(repo.GetFolders(folderId).Select(f => f.FolderName));
            }

            // The current name is checked again against the new siblings, because a name valid in
            // one library can clash in another.
            this.Error = this.namingService.GetErrorMessage(this.namingService.ValidateName(this.Name));
        }

        private (IGalaxyRepository, int) GetSelectedRepositoryAndLibrary()
        {
            // Folder 0 stands for the project root; it is used when the library is "*" or when no
            // project or repository exists.
            var folderId = 0;
            IGalaxyRepository repository = null;

            if (this.ProjectAndLibrary.SelectedProject != null)
            {
                repository = this.repositoryFactory.GetRepository(this.ProjectAndLibrary.SelectedProject);
                if (repository is { } repo && this.ProjectAndLibrary.SelectedLibrary != "*")
                {
                    folderId = repo.GetFolderID(this.ProjectAndLibrary.SelectedLibrary);
                }
            }

            return (repository, folderId);
        }

        #endregion
    }
}
