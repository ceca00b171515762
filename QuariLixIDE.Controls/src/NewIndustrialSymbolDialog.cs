namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;

    using JaldeMex.ValraRio.Services;
    using JaldeMex.Common.DialogService;
    using JaldeMex.Graphics.Analyzer;
    using JaldeMex.Graphics.Browser;
    using JaldeMex.Graphics.Common;
    using JaldeMex.Graphics.Model;

    /// <inheritdoc />
    /// <summary>Defines a class that implements the dialog view model for create new symbols.</summary>
    public sealed class NewIndustrialSymbolDialog : BusyModalDialogBase
    {
        #region Fields

        private readonly ICanHelpService canHelpService;
        private readonly IDialogService dialogService;
        private readonly IGalaxyRepositoryFactory repositoryFactory;
        private readonly INamingService namingService;
        private string name;
        private bool isSystemProjectSelected;
        private bool isProjectSelected;

        #endregion

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="NewIndustrialSymbolDialog" /> class.</summary>
        /// <param name="dataAccess">An instance of an object implementing <see cref="IDataAccess" />.</param>
        /// <param name="canHelpService">An instance of an object implementing <see cref="ICanHelpService" />.</param>
        /// <param name="dialogService">An instance of an object implementing <see cref="IDialogService" />.</param>
        /// <param name="repositoryFactory">An instance of an object implementing <see cref="IGalaxyRepositoryFactory" />.</param>
        /// <param name="projectAndLibraryViewModel">An instance of an object implementing <see cref="IProjectAndLibraryViewModel" />.</param>
        /// PRQA S 2326 2 # False positive due to constructor chaining.
        public NewIndustrialSymbolDialog(IDataAccess dataAccess, ICanHelpService canHelpService, IDialogService dialogService, IGalaxyRepositoryFactory repositoryFactory, IProjectAndLibraryViewModel projectAndLibraryViewModel)
            : this(canHelpService, dialogService, repositoryFactory, projectAndLibraryViewModel, InitNamingService(dataAccess))
        {
        }

        internal NewIndustrialSymbolDialog(ICanHelpService canHelpService, IDialogService dialogService, IGalaxyRepositoryFactory repositoryFactory, IProjectAndLibraryViewModel projectAndLibraryViewModel, INamingService namingService)
            : base(true)
        {
            this.canHelpService = canHelpService;
            this.dialogService = dialogService;
            this.repositoryFactory = repositoryFactory;
            this.ProjectAndLibrary = projectAndLibraryViewModel;
            this.namingService = namingService;

            // The default name is validated by the Name setter, so a default the naming service
            // rejects throws here and the dialog is never built.
            this.Name = this.namingService.GenerateDefaultName(Resources.Browse_NewIndustrialSymbol_DefaultName);

            this.ProjectAndLibrary.SelectionChanged += this.OnProjectAndLibrarySelectionChanged;
            // Runs the handler once by hand so the selection flags match the initial selection
            // before the view binds; it passes null for sender and arguments, so the handler must
            // never read them.
            this.OnProjectAndLibrarySelectionChanged(null, null);
        }

        #endregion

        #region Properties

        /// <summary>Gets the ID of the newly created symbol.</summary>
        public LibraryPage NewSymbolIdentity { get; private set; }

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

        /// <summary>Gets or sets the name.</summary>
        public string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                // The name is validated without trimming here, unlike the library dialogs, so
                // surrounding spaces reach the naming service as typed.
                var result = this.namingService.ValidateName(value);
                if (result != ValidateNameResult.Ok)
                {
                    // On a rejected name the old name stays stored but the flag drops, so Create
                    // turns off while the binding shows the thrown message.
                    this.IsNameValid = false;
                    this.RaisePropertyChanged(@"IsCreateEnabled");
                    // Throwing from the setter is what makes a binding with exception validation
                    // show the message; the field is left unchanged.
                    throw new ArgumentException(this.namingService.GetErrorMessage(result));
                }

                this.name = value;
                this.RaisePropertyChanged(@"Name");
                this.IsNameValid = true;
                this.RaisePropertyChanged(@"IsCreateEnabled");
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

        /// <summary>Gets a value indicating whether a symbol can be created in the current selected project. Only libraries are selectable.</summary>
        public bool IsProjectSelected
        {
            get
            {
                return this.isProjectSelected;
            }

            internal set
            {
                if (this.isProjectSelected != value)
                {
                    this.isProjectSelected = value;
                    this.RaisePropertyChanged(@"IsProjectSelected");
                    this.RaisePropertyChanged(@"IsCreateEnabled");
                }
            }
        }

        /// <summary>Gets a value indicating whether a symbol can be created with the current values.</summary>
        public bool IsCreateEnabled
        {
            // IsProjectSelected is true when only a project, not a library, is chosen, so Create
            // needs it to be false.
            get { return this.IsNameValid && !this.IsProjectSelected; }
        }

        /// <summary>Gets the dialog title.</summary>
        public override string Title
        {
            get { return Resources.NewSymbolDialog_Title; }
        }

        /// <summary>Gets the list of <see cref="DialogResponseButton" />.</summary>
        public override System.Collections.Generic.IEnumerable<DialogResponseButton> ResponseButtons
        {
            get
            {
                return new[]
                {
                    new DialogResponseButton("NewLibrary", this.NewLibraryAction) { Text = Resources.NewLibrary_Label, IsLeftAligned = true },
                    new DialogResponseButton("OkButton", this.CreateAction) { Text = Resources.Create_Label, IsEnabledProperty = "IsCreateEnabled" },
                    new DialogResponseButton("CancelButton"),
                    new DialogResponseButton("HelpButton", this.HelpAction),
                };
            }
        }

        internal bool IsNameValid { get; set; }

        #endregion

        #region Functions

        /// <inheritdoc />
        /// <summary>Defines an override to handle actions raised after the dialog is shown.</summary>
        public override void OnDialogShown()
        {
            // The prompt offering a new library appears only when a project without a library is
            // selected when the dialog opens.
            if (!this.IsProjectSelected)
            {
                return;
            }

            var confirm = new ConfirmationDialogParameters()
            {
                Title = this.Title,
                ConfirmText = string.Format(
                    Resources.Browse_ProjectContainsNoLibraries_Prompt,
                    this.ProjectAndLibrary.SelectedProject),
                IsCloseButtonVisible = false,
                Commands =
                {
                    new ConfirmationDialogSimpleCommand("YesButton", Services.Resources.YesButton_Label, true),
                    new ConfirmationDialogSimpleCommand("NoButton", Services.Resources.NoButton_Label, false)
                }
            };
            // Any answer other than the Yes command id, including closing the prompt, leaves the
            // dialog as it is.
            if (this.dialogService.DisplayConfirmationSimpleDialog(confirm) == "YesButton")
            {
                this.NewLibraryAction();
            }
        }

        private static INamingService InitNamingService(IDataAccess dataAccess)
        {
            // Existing page names are gathered once, case-insensitively in the current culture, so
            // "Pump" and "PUMP" clash; pages added later while the dialog is open are not seen.
            var itemNames = dataAccess.GetAllItems()
                .Select(i => i.Page.PageName)
                .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
            return new IndustrialGraphicNamingService(n => !itemNames.Contains(n));
        }

        private bool NewLibraryAction()
        {
            // The library dialog gets a clone with the same selection, so browsing inside it does
            // not move this dialog's selection until the new library is selected on OK.
            var vm = new NewIndustrialLibraryDialog(this.canHelpService, this.dialogService, this.repositoryFactory, this.ProjectAndLibrary.Clone(this.ProjectAndLibrary.Options, useSameSelectionAsClonedObject: true));
            if (this.dialogService.DisplayModalDialog(vm) == "OkButton")
            {
                this.ProjectAndLibrary.SelectItem(vm.NewLibraryIdentity);
            }

            // Returning false keeps this dialog open after the library dialog closes.
            return false;
        }

        private async Task<bool> CreateAction()
        {
            bool success = false;
            // The inner task always reports Ok; the outcome is carried out through the captured
            // success flag instead.
            await this.DoWorkAsync(Resources.NewSymbolDialog_CreatingSymbol_Message, null, async () =>
            {
                try
                {
                    var repository = this.repositoryFactory.GetRepository(this.ProjectAndLibrary.SelectedProject);
                    // A null repository leaves success false and ends in the same error notice as
                    // a failed create.
                    if (repository is { } repo)
                    {
                        int folderId = repo.GetFolderID(this.ProjectAndLibrary.SelectedLibrary);

                        await repository.CreateSymbol(this.Name, folderId);

                        this.NewSymbolIdentity =
                            new LibraryPage(
                                repo.Project,
                                this.ProjectAndLibrary.SelectedLibrary,
                                this.Name,
                                GraphicType.Symbol);
                        success = true;
                    }
                }
                catch (GalaxyException)
                {
                }

                return new DialogTaskResult(DialogTaskResultCode.Ok);
            });

            if (success)
            {
                return true;
            }

            // The state goes back to editable before the notice so the user can change the name
            // and try again.
            this.State = DialogState.Editable;
            NotificationHelper.DisplayNotificationDialog(this.dialogService, Resources.Browse_NewSymbol_Error, Resources.NewSymbolDialog_Title);
            return false;
        }

        private bool HelpAction()
        {
            this.canHelpService.ShowHelp(HelpTopicId.NewIndustrialSymbol);
            return false;
        }

        private void OnProjectAndLibrarySelectionChanged(object sender, EventArgs e)
        {
            this.IsSystemProjectSelected = Constants.BuiltInProjects.Contains(this.ProjectAndLibrary.SelectedProject);
            // "*" as the library means the project itself is selected rather than a library in it.
            this.IsProjectSelected = this.ProjectAndLibrary.SelectedProject != null && this.ProjectAndLibrary.SelectedLibrary == "*";
        }

        #endregion
    }
}
