namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using JaldeMex.ValraRio.Services;
    using JaldeMex.Common.DialogService;
    using JaldeMex.Graphics.Common;

    /// <summary>Defines a class that implements the dialog view model for renaming an industrial library.</summary>
    public sealed class RenameIndustrialLibraryDialog : BusyModalDialogBase
    {
        #region Fields

        private readonly IDialogService dialogService;
        private readonly IGalaxyRepository repository;
        private readonly INamingService namingService;
        private readonly FolderDetails folder;
        private string name;

        #endregion

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="RenameIndustrialLibraryDialog" /> class.</summary>
        /// <param name="dialogService">An instance of an object implementing <see cref="IDialogService" />.</param>
        /// <param name="repository">An instance of an object implementing <see cref="IGalaxyRepository" />.</param>
        /// <param name="folder">The folder to rename.</param>
        public RenameIndustrialLibraryDialog(IDialogService dialogService, IGalaxyRepository repository, FolderDetails folder)
            : this(dialogService, repository, folder, null)
        {
        }

        internal RenameIndustrialLibraryDialog(IDialogService dialogService, IGalaxyRepository repository, FolderDetails folder, INamingService namingService)
            : base(true)
        {
            this.dialogService = dialogService;
            this.repository = repository;
            this.folder = folder;
            // The folder's own current name is left out of the sibling set, so keeping it or
            // changing only its case does not count as a duplicate.
            var libraryNames = this.repository.GetFolders(this.folder.ParentId)
                .Select(f => f.FolderName)
                .Exclude(this.folder.FolderName, StringComparer.CurrentCultureIgnoreCase)
                .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
            this.namingService = namingService ?? new IndustrialLibraryNamingService(n => !libraryNames.Contains(n));
            // The starting name is the current one, so Rename starts off disabled by
            // IsRenameEnabled.
            this.Name = this.folder.FolderName;
        }

        #endregion

        #region Properties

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

        /// <summary>Gets a value indicating whether a library can be renamed with the current values.</summary>
        public bool IsRenameEnabled
        {
            // A name that differs only in case or in surrounding spaces counts as unchanged, so
            // Rename stays off.
            get { return this.IsNameValid && !string.Equals(this.folder.FolderName, this.Name.Trim(), StringComparison.CurrentCultureIgnoreCase); }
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
                var result = this.namingService.ValidateName(value.Trim());
                if (result != ValidateNameResult.Ok)
                {
                    this.IsNameValid = false;
                    this.RaisePropertyChanged(@"IsRenameEnabled");
                    // The stored name stays at its last valid value; the message is shown through
                    // the binding.
                    throw new ArgumentException(this.namingService.GetErrorMessage(result));
                }

                this.name = value;
                this.RaisePropertyChanged(@"Name");
                this.IsNameValid = true;
                this.RaisePropertyChanged(@"IsRenameEnabled");
            }
        }

        /// <summary>Gets the dialog title.</summary>
        public override string Title
        {
            get { return Resources.RenameLibrary_Label; }
        }

        /// <summary>Gets the list of <see cref="DialogResponseButton" />.</summary>
        public override System.Collections.Generic.IEnumerable<DialogResponseButton> ResponseButtons
        {
            get
            {
                return new[]
                {
                    new DialogResponseButton("OkButton", this.RenameAction) { Text = Resources.Rename_Label, IsEnabledProperty = "IsRenameEnabled" },
                    new DialogResponseButton("CancelButton"),
                };
            }
        }

        internal bool IsNameValid { get; set; }

        #endregion

        #region Functions

        private bool RenameAction()
        {
            try
            {
                if (this.folder.FolderId != -1 && this.repository != null)
                {
                    this.repository.RenameFolder(this.folder.FolderId, this.Name.Trim());
                    return true;
                }

                // Returning false without a notice keeps the dialog open and says nothing when the
                // folder id is -1 or there is no repository.
                return false;
            }
            catch (GalaxyException)
            {
            }

            NotificationHelper.DisplayNotificationDialog(this.dialogService, Resources.Browse_RenameLibrary_Error, Resources.RenameLibrary_Label);
            return false;
        }

        #endregion
    }
}
