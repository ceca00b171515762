/*
 * Presents a modal dialog in which the user picks a source and a target project and copies the
 * source's styles into the target. The Copy button's enabled state is bound by name to
 * IsCopyEnabled, which both project setters re-raise when their value changes. Pressing Copy first
 * asks for a yes/no confirmation through the dialog service, then runs OnRetry. OnRetry resolves
 * both repositories through the factory and calls CopyStylesTo inside the base class's
 * DoWorkAsync. A failed copy yields an error result, and the Retry notification button runs
 * OnRetry again without asking for confirmation.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using JaldeMex.Common.DialogService;
    using JaldeMex.ValraRio.Controls.Properties;
    using JaldeMex.ValraRio.Services;
    using JaldeMex.Graphics.Common;

    /// <summary>
    /// The dialog for copying styles between two projects.
    /// </summary>
    internal sealed class CopyStylesDialog : BusyModalDialogBase
    {
        /// <summary>
        /// Resolves the chosen project names to repositories each time a copy runs.
        /// </summary>
        private readonly IGalaxyRepositoryFactory repoFactory;
        private readonly IDialogService dialogService;
        private readonly ICanHelpService helpProvider;

        private string fromProject;
        private string toProject;

        /// <summary>
        /// Initializes a new instance of the <see cref="CopyStylesDialog"/> class.
        /// </summary>
        /// <param name="projects">list of projects.</param>
        /// <param name="fromProject">The default from project.</param>
        /// <param name="repoFactory">The repo factory instance.</param>
        /// <param name="dialogService">The dialog service instance.</param>
        /// <param name="helpProvider">The ICanHelpService instance.</param>
        public CopyStylesDialog(
            IEnumerable<string> projects,
            string fromProject,
            IGalaxyRepositoryFactory repoFactory,
            IDialogService dialogService,
            ICanHelpService helpProvider)
            : base(true)
        {
            // Materialized once, so the caller's sequence is enumerated only here and later
            // changes to it do not show in the dialog.
            this.Projects = projects.ToList();
            // Assigned through the property so that IsCopyEnabled is notified; ToProject stays
            // null, so Copy starts disabled until a target is chosen.
            this.FromProject = fromProject;
            this.repoFactory = repoFactory;
            this.dialogService = dialogService;
            this.helpProvider = helpProvider;
            this.MaxWidth = this.MinWidth = 450;
        }

        /// <summary>
        /// Gets the title.
        /// </summary>
        /// <value>The title.</value>
        public override string Title
        {
            get { return Resources.CopyStyles_Label; }
        }

        /// <summary>
        /// Gets the projects.
        /// </summary>
        /// <value>The projects.</value>
        public IEnumerable<string> Projects { get; }

        /// <summary>
        /// Gets or sets the from project.
        /// </summary>
        /// <value>The from project.</value>
        public string FromProject
        {
            get { return this.fromProject; }
            set
            {
                // SetProperty returns true only when the value actually changed, so IsCopyEnabled
                // is re-raised only on real changes.
                if (this.SetProperty(ref this.fromProject, value))
                {
                    this.OnPropertyChanged(nameof(this.IsCopyEnabled));
                }
            }
        }

        /// <summary>
        /// Gets or sets the to project.
        /// </summary>
        /// <value>The to project.</value>
        public string ToProject
        {
            get { return this.toProject; }
            set
            {
                if (this.SetProperty(ref this.toProject, value))
                {
                    this.OnPropertyChanged(nameof(this.IsCopyEnabled));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is copy enabled.
        /// </summary>
        public bool IsCopyEnabled
        {
            get
            {
                // Example: From "A" with To null gives false, To "A" gives false, and To "B" gives
                // true. A null FromProject with a non-null ToProject also gives true.
                return this.ToProject != null
                       && this.FromProject != this.ToProject;
            }
        }

        /// <summary>
        /// Gets the response buttons.
        /// </summary>
        /// <value>The response buttons.</value>
        public override IEnumerable<DialogResponseButton> ResponseButtons
        {
            get
            {
                // Only the Copy button has its enabled state tied to a property; Cancel has no
                // handler of its own.
                return new[]
                    {
                        new DialogResponseButton(
                            DialogName.OkButton,
                            this.OnCopy)
                            {
                                Text = Resources.Copy_Label,
                                IsEnabledProperty = nameof(this.IsCopyEnabled)
                            },
                        new DialogResponseButton(
                            DialogName.CancelButton),
                        new DialogResponseButton(
                            DialogName.HelpButton,
                            this.OnHelp)
                    };
            }
        }

        /// <summary>
        /// Gets the notification response buttons.
        /// </summary>
        /// <value>The notification response buttons.</value>
        public override IEnumerable<DialogResponseButton> NotificationResponseButtons
        {
            get
            {
                // Retry reuses the OK button id but calls OnRetry directly, so a retry skips the
                // confirmation step that OnCopy shows.
                return new[]
                    {
                        new DialogResponseButton(
                            DialogName.OkButton,
                            this.OnRetry)
                            {
                                Text = Resources.Retry_Label
                            },
                        new DialogResponseButton(
                            DialogName.CancelButton)
                    };
            }
        }

        /// <summary>
        /// Gets the default notification response button identifier.
        /// </summary>
        /// <value>The default notification response button identifier.</value>
        public override string DefaultNotificationResponseButtonId
        {
            get { return DialogName.OkButton; }
        }

        private Task<bool> OnCopy()
        {
            // ToProject is passed as format argument {0} and FromProject as {1}, so the resource
            // text must place its placeholders in that order.
            ConfirmationDialogParameters confirmParams = new ConfirmationDialogParameters()
                {
                    Title = Resources.CopyStyles_Label,
                    ConfirmText = string.Format(CultureInfo.CurrentCulture, Resources.CopyStyles_Confirm_Message, this.ToProject, this.FromProject),
                    IsCloseButtonVisible = false,
                    Commands =
                        {
                            new ConfirmationDialogSimpleCommand(
                                DialogName.YesButton,
                                JaldeMex.ValraRio.Services.Resources.YesButton_Label,
                                true),
                            new ConfirmationDialogSimpleCommand(
                                DialogName.NoButton,
                                JaldeMex.ValraRio.Services.Resources.NoButton_Label,
                                false),
                        },
                };

            // Only an explicit No stops the copy; any other returned button id falls through to
            // the copy below.
            if (this.dialogService.DisplayConfirmationSimpleDialog(confirmParams) == DialogName.NoButton)
            {
                return Task.FromResult(false);
            }

            return this.OnRetry();
        }

        private Task<bool> OnRetry()
        {
            return this.DoWorkAsync(
                Resources.CopyStyles_Copying_Message,
                null,
                async () =>
                    {
                        // Both repositories are looked up again on every attempt, so a retry does
                        // not reuse a repository resolved by an earlier failed run.
                        IGalaxyRepository fromRepo = this.repoFactory.GetRepository(this.FromProject);
                        IGalaxyRepository toRepo = this.repoFactory.GetRepository(this.ToProject);
                        // Short-circuits, so a missing repository fails without calling
                        // CopyStylesTo. A CopyStylesTo result of false produces the same error
                        // message.
                        if (fromRepo == null
                            || toRepo == null
                            || !await fromRepo.CopyStylesTo(toRepo))
                        {
                            return new DialogTaskResult(
                                       DialogTaskResultCode.Failure,
                                       Resources.CopyStyles_Error_Message);
                        }

                        return new DialogTaskResult(
                                   DialogTaskResultCode.Success,
                                   null);
                    });
        }

        private bool OnHelp()
        {
            this.helpProvider.ShowHelp(HelpTopicId.PelnoVik_workspace_copy_styles);
            return false;
        }
    }
}
