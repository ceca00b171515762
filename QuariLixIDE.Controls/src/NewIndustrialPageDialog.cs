/*
 * Dialog that creates an industrial graphics page in a chosen project at a chosen resolution. The
 * public constructor derives a naming service from the names of all existing items and chains to
 * the internal one, which sets the default name, project and resolution. Name validation drives
 * IsCreateEnabled, which enables the Create button; Create runs the repository call in the busy
 * state and closes the dialog only once the page exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.DialogService;
using JaldeMex.Graphics.Analyzer;
using JaldeMex.Graphics.Browser;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Model;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls
{
    public sealed class NewIndustrialPageDialog : BusyModalDialogBase
    {
        private readonly ICanHelpService helpProvider;
        private readonly IDialogService dialogService;
        private readonly IGalaxyRepositoryFactory repositoryFactory;
        private readonly INamingService namingService;

        private string name;
        private bool isSystemProjectSelected;
        private string selectedProject;
        private Size resolution;

        public NewIndustrialPageDialog(
            IDataAccess dataAccess,
            ICanHelpService canHelpService,
            IDialogService dialogService,
            IGalaxyRepositoryFactory repositoryFactory,
            ISystem scadaSystem,            
            IEnumerable<string> availableProjects,
            string selectedProject,
            Size? previousResolution)
            : this(
                  canHelpService,
                  dialogService,
                  repositoryFactory,
                  InitNamingService(dataAccess),
                  scadaSystem,
                  availableProjects,
                  selectedProject,
                  previousResolution)
        {
        }

        /// <summary>
        /// Takes the naming service directly. The resolution is chosen in this order: the previous
        /// resolution if given, else the resolution stored on the project whose name matches
        /// selectedProject ignoring case, else 1920 by 1080 when neither produced a non-zero size.
        /// </summary>
        internal NewIndustrialPageDialog(
            ICanHelpService helpProvider,
            IDialogService dialogService,
            IGalaxyRepositoryFactory repositoryFactory,
            INamingService namingService,
            ISystem scadaSystem,
            IEnumerable<string> availableProjects,
            string selectedProject,
            Size? previousResolution)
                : base(isCloseButtonVisible: true)
        {
            this.helpProvider = helpProvider;
            this.dialogService = dialogService;
            this.repositoryFactory = repositoryFactory;
            this.namingService = namingService;

            MinWidth = 0;
            // Goes through the Name setter, so the generated default is validated and sets
            // IsNameValid just as user input does.
            Name = this.namingService.GenerateDefaultName(Resources.Browse_NewIndustrialGraphicsPage_DefaultName);
            SelectedProject = selectedProject;
            Projects = availableProjects.ToList();

            if (previousResolution != null)
            {
                Resolution = previousResolution.Value;
            }
            else
            {
                var project = scadaSystem.GetProjects().FirstOrDefault(p => string.Equals(p.GetProjectName(), this.SelectedProject, StringComparison.CurrentCultureIgnoreCase));
                if (project != null)
                {
                    // The project's "Resolution" value is cast to int and then to the Resolution
                    // enum before ResolutionViewModel maps it to a Size.
                    Resolution = ResolutionViewModel.GetResolution((JaldeMex.Graphics.Model.Resolution)(int)project["Resolution"].Value);
                }
                // Covers both a project that was not found and a mapping that yields a zero size.
                if (Resolution == default(Size))
                {
                    Resolution = new Size(1920, 1080);
                }
            }
        }

        public LibraryPage NewPageIdentity { get; private set; }

        public Func<char, bool> ValidateNameCharacter => namingService.IsValidCharacter;

        public int MaxNameLength => namingService.MaxNameLength;

        public string Name
        {
            get { return name; }

            // Invalid input throws ArgumentException, with the naming service's message, after
            // marking the name invalid and raising IsCreateEnabled; the stored name keeps its last
            // valid value while Create is disabled.
            set
            {
                var validationResult = namingService.ValidateName(value);
                if (validationResult != ValidateNameResult.Ok)
                {
                    IsNameValid = false;
                    RaisePropertyChanged(nameof(this.IsCreateEnabled));
                    throw new ArgumentException(namingService.GetErrorMessage(validationResult));
                }

                name = value;
                RaisePropertyChanged(nameof(Name));
                IsNameValid = true;
                RaisePropertyChanged(nameof(this.IsCreateEnabled));
            }
        }

        public bool IsSystemProjectSelected
        {
            get
            {
                return isSystemProjectSelected;
            }

            private set
            {
                if (isSystemProjectSelected != value)
                {
                    isSystemProjectSelected = value;
                    RaisePropertyChanged(nameof(IsSystemProjectSelected));
                }
            }
        }

        public string SelectedProject
        {
            get
            {
                return selectedProject;
            }

            // Recomputes the system-project flag from Constants.BuiltInProjects on each set; no
            // change notification is raised for SelectedProject itself.
            set
            {
                selectedProject = value;
                IsSystemProjectSelected = Constants.BuiltInProjects.Contains(SelectedProject);
            }
        }

        public IEnumerable<string> Projects { get; }

        public Size Resolution
        {
            get { return resolution; }

            set { SetProperty(ref resolution, value); }
        }

        public IEnumerable<ResolutionViewModel> Resolutions
        {
            get { return ResolutionViewModel.LandscapeResolutions; }
        }

        public bool IsCreateEnabled => IsNameValid;

        public override string Title => Resources.NewIndustrialGraphicsPage_Label;

        public override IEnumerable<DialogResponseButton> ResponseButtons
        {
            get
            {
                yield return new DialogResponseButton("OkButton", CreateAction)
                {
                    Text = Resources.Create_Label,
                    IsEnabledProperty = nameof(IsCreateEnabled)
                };

                yield return new DialogResponseButton("CancelButton");

                yield return new DialogResponseButton("HelpButton", HelpAction);
            }
        }

        internal bool IsNameValid { get; set; }

        /// <summary>
        /// Collects the page names of all items once, compared ignoring case under the current
        /// culture, so names created after the dialog opens are not seen by the uniqueness check.
        /// </summary>
        private static INamingService InitNamingService(IDataAccess dataAccess)
        {
            var itemNames = new HashSet<string>(dataAccess.GetAllItems().Select(i => i.Page.PageName), StringComparer.CurrentCultureIgnoreCase);
            bool IsUniqueName(string name) => !itemNames.Contains(name);

            return new IndustrialGraphicNamingService(IsUniqueName);
        }

        /// <summary>
        /// success is set only after CreatePage completes and NewPageIdentity is set; a null
        /// repository or a GalaxyException leaves it false. The inner task reports Succeeded either
        /// way, so success, not the task result, decides the outcome.
        /// </summary>
        private async Task<bool> CreateAction()
        {
            bool success = false;
            await base.DoWorkAsync(Resources.NewPageDialog_CreatingPage_Message, null, async () =>
            {
                try
                {
                    var repo = repositoryFactory.GetRepository(SelectedProject);
                    if (repo != null)
                    {
                        // Width and height are cast to int, so 1920.0 by 1080.0 becomes 1920 and
                        // 1080.
                        await repo.CreatePage(name, (int)Resolution.Width, (int)Resolution.Height);
                        NewPageIdentity = new LibraryPage(SelectedProject, string.Empty, Name, GraphicType.IndustrialGraphics);
                        success = true;
                    }
                }
                catch (GalaxyException)
                {
                    // The page hasn't been created
                }
                return new DialogTaskResult(DialogTaskResultCode.Succeeded);
            });
            // If the page has been created, the dialog can be closed
            if (success)
            {
                return true;
            }
            // If an exception has been raised, allows user to change inputs
            else
            {
                // Returns the dialog to idle before the error notification, so the inputs are
                // editable again.
                State = DialogState.Idle;
                NotificationHelper.DisplayNotificationDialog(dialogService, Resources.Browse_NewPage_Error, Resources.NewIndustrialGraphicsPage_Label);
                return false;
            }
        }

        /// <summary>
        /// Shows the new page help topic and returns false, like the failed create path, so the
        /// dialog stays open.
        /// </summary>
        private bool HelpAction()
        {
            helpProvider.ShowHelp(HelpTopicId.NewPageDialog);
            return false;
        }
    }
}
