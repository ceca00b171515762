/*
 * Renames an industrial graphic from a modal dialog. The public constructor builds a naming
 * service that rejects names already used as page names by other items, compared
 * case-insensitively. The Name setter checks each value with that service and keeps IsNameValid
 * current, and IsRenameEnabled controls the OK button. When OK is pressed, RenameAction renames
 * the object in the repository and then updates references in the other current projects. Failures
 * are reported through notification dialogs.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading.Tasks;
    using JaldeMex.ValraRio.Services;
    using JaldeMex.Common.DialogService;
    using JaldeMex.Graphics.Browser;
    using JaldeMex.Graphics.Common;
    using JaldeMex.Graphics.Model;

    /// <summary>
    /// Class RenameIndustrialGraphicDialog
    /// </summary>
    /// <seealso cref="BusyModalDialogBase" />
    public sealed class RenameIndustrialGraphicDialog : BusyModalDialogBase
    {
        private readonly IGalaxyRepository repository;

        private readonly IDialogService dialogService;

        private readonly INamingService namingService;

        private readonly IServiceProvider serviceProvider;

        private readonly ObjectDetails objectDetails;

        private readonly GraphicType graphicType;

        /// <summary>
        /// Project names whose repositories get reference updates after a rename; null repositories
        /// and this dialog's own repository are skipped.
        /// </summary>
        private readonly IEnumerable<string> currentProjects;

        /// <summary>
        /// Last accepted name; a value that fails validation never replaces it.
        /// </summary>
        private string name;

        /// <summary>
        /// Initializes a new instance of the <see cref="RenameIndustrialGraphicDialog" /> class.
        /// </summary>
        /// <param name="dataAccess">The data access.</param>
        /// <param name="dialogService">The dialog service.</param>
        /// <param name="repository">The repository.</param>
        /// <param name="serviceProvider">The service provider.</param>
        /// <param name="objectDetails">Details of the object.</param>
        /// <param name="graphicType">type of the graphic.</param>
        /// <param name="currentProjects">The current projects.</param>
        public RenameIndustrialGraphicDialog(IDataAccess dataAccess, IDialogService dialogService, IGalaxyRepository repository, IServiceProvider serviceProvider, ObjectDetails objectDetails, GraphicType graphicType, IEnumerable<string> currentProjects)
            : this(dialogService, repository, serviceProvider, objectDetails, graphicType, currentProjects, InitNamingService(dataAccess, objectDetails.Name))
        {
        }

        /// <summary>
        /// Takes the naming service ready-made; the public constructor delegates here with a
        /// service derived from the data access.
        /// </summary>
        internal RenameIndustrialGraphicDialog(IDialogService dialogService, IGalaxyRepository repository, IServiceProvider serviceProvider, ObjectDetails objectDetails, GraphicType graphicType, IEnumerable<string> currentProjects, INamingService namingService)
            : base(true)
        {
            this.repository = repository;
            this.dialogService = dialogService;
            this.serviceProvider = serviceProvider;
            this.objectDetails = objectDetails;
            this.graphicType = graphicType;
            this.namingService = namingService;
            // Starts at the original name, and IsNameValid stays false until some value passes the
            // setter, so renaming is disabled at first.
            this.name = objectDetails.Name;
            this.currentProjects = currentProjects;
        }

        /// <summary>
        /// Gets the prompt.
        /// </summary>
        /// <value>The prompt.</value>
        public string Prompt => Resources.ResourceManager.GetString($"Browse_Rename{this.graphicType}_Prompt");

        /// <summary>
        /// Gets the dialog title.
        /// </summary>
        public override string Title => Resources.ResourceManager.GetString($"Rename{this.graphicType}_Title");

        /// <summary>
        /// Gets function returning whether a character is valid.
        /// </summary>
        /// <value>A function returning whether a character is valid.</value>
        public Func<char, bool> ValidateNameCharacter => this.namingService.IsValidCharacter;

        /// <summary>
        /// Gets the maximum name length.
        /// </summary>
        /// <value>The maximum length of the name.</value>
        public int MaxNameLength => this.namingService.MaxNameLength;

        /// <summary>
        /// Gets a value indicating whether the rename operation is enabled.
        /// </summary>
        /// <value><c>true</c> if [is rename enabled]; otherwise, <c>false</c>.</value>
        public bool IsRenameEnabled => this.IsNameValid && !string.Equals(this.objectDetails.Name, this.Name, StringComparison.CurrentCultureIgnoreCase);

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get => this.name;

            set
            {
                // On failure the stored name stays as it was and IsNameValid turns false; both
                // notifications are raised before throwing so bound views and the OK button
                // refresh.
                var nameValidationResult = this.namingService.ValidateName(value);
                if (nameValidationResult != ValidateNameResult.IsValid)
                {
                    this.IsNameValid = false;
                    this.RaisePropertyChanged(nameof(this.Name));
                    this.RaisePropertyChanged(nameof(this.IsRenameEnabled));
                    throw new ArgumentException(this.namingService.GetErrorMessage(nameValidationResult));
                }

                this.name = value;
                this.RaisePropertyChanged(nameof(this.Name));
                // Set before notifying IsRenameEnabled so the notified value is current. With
                // original "Pump1", entering "pump1" passes validation but leaves rename disabled,
                // because the names differ only in case.
                this.IsNameValid = true;
                this.RaisePropertyChanged(nameof(this.IsRenameEnabled));
            }
        }

        /// <summary>
        /// Gets the response buttons.
        /// </summary>
        /// <value>The response buttons.</value>
        public override IEnumerable<DialogResponseButton> ResponseButtons => new[]
        {
            new DialogResponseButton("OkButton", this.RenameAction) { Text = Controls.Resources.RenameSymbol_Label, IsEnabledProperty = nameof(this.IsRenameEnabled) },
            new DialogResponseButton("CancelButton")
        };

        internal bool IsNameValid { get; set; }

        private static INamingService InitNamingService(IDataAccess dataAccess, string excludedName)
        {
            // Page names of all items, minus the graphic's own name under the same
            // case-insensitive comparer, so keeping the name or changing only its case is not seen
            // as a clash.
            var itemNames = dataAccess.GetAllItems().Select(i => i.Page.PageName).Exclude(excludedName, StringComparer.CurrentCultureIgnoreCase).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
            // Predicate is true only for names absent from the set: with {"Tank", "Valve"}, "tank"
            // gives false and "Mixer" gives true.
            return new IndustrialGraphicNamingService(n => !itemNames.Contains(n));
        }

        private async Task<bool> RenameAction()
        {
            try
            {
                var graphicsEditor = (IGraphicsEditor)this.serviceProvider.GetService(typeof(IGraphicsEditor));

                // A graphic open in the editor is not renamed; the user is told why and the method
                // still returns true.
                if (graphicsEditor.IsEditorOpen(this.repository.Project, this.objectDetails.Name))
                {
                    NotificationHelper.DisplayNotificationDialog(this.dialogService, Resources.ResourceManager.GetString($"Rename{this.graphicType}_EditorOpen_Message"), Resources.ResourceManager.GetString($"Rename{this.graphicType}_Title"));
                    return true;
                }

                // The rename must succeed before references are updated with the old and new
                // names. A GalaxyException here skips the reference updates and ends at the error
                // notification with false.
                this.repository.RenameObject(this.objectDetails.Id, this.Name);
                await this.UpdateRenamedReferences();
                return true;
            }
            catch (GalaxyException)
            { }

            // Reached only when a GalaxyException was caught above; per-project reference failures
            // are handled inside UpdateRenamedReferences and never arrive here.
            NotificationHelper.DisplayNotificationDialog(this.dialogService, Resources.ResourceManager.GetString($"Browse_Rename{this.graphicType}_Error"), this.Title);
            return false;
        }

        private async Task UpdateRenamedReferences()
        {
            var failedProjects = new List<string>();
            var repoFactory = ((IAsbClientManager)this.serviceProvider.GetService(typeof(IAsbClientManager))).GalaxyRepositoryFactory;
            // Lazily maps each project name to its repository and drops nulls and the dialog's own
            // repository, compared by reference.
            var otherProjectRepos = this.currentProjects.Select(p => repoFactory.GetRepository(p)).Where(r => r is object && r != this.repository);
            foreach (var repo in otherProjectRepos)
            {
                try
                {
                    // Each project is updated on its own, in turn; a failure records the project
                    // name and the loop continues.
                    await repo.UpdateRenamedReferences(this.objectDetails.Name, this.Name);
                }
                catch (GalaxyException)
                {
                    failedProjects.Add(repo.Project);
                }
            }

            // After all projects are tried, a single log entry lists the failed projects one per
            // line and a single notification is shown; the rename itself is kept.
            if (failedProjects.Any())
            {
                if (Torleren.Platform.Logging.Logger.ShouldLog(0, TraceEventType.Error, "IndustrialGraphics"))
                {
                    Torleren.Platform.Logging.Logger.Write($"Rename '{this.objectDetails.Name}' to '{this.Name}' in '{this.repository.Project}' - there was a problem updating the references in the following projects:\n" + string.Join("\n", failedProjects), 0, TraceEventType.Error, "IndustrialGraphics");
                }

                NotificationHelper.DisplayNotificationDialog(this.dialogService, Resources.Browse_RenameGraphicReferences_Error, this.Title);
            }
        }
    }
}
