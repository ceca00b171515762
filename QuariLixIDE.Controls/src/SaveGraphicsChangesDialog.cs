/*
 * Shows a modal dialog listing the editors with unsaved changes, offering Save All, Discard All or
 * Cancel. The constructor turns each dirty editor entry into a pair of object name and display
 * path through the repository factory. Save All runs the editor's save on a worker thread inside
 * the base class's busy work and maps its boolean to a success or error result. Discard All closes
 * the editors of each stored project. Both actions share the project list, which is empty when
 * none is passed.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using JaldeMex.ValraRio.Services;
    using JaldeMex.Graphics.Common;
    using JaldeMex.Common.DialogService;

    /// <summary>
    /// The save graphics changes dialog to save changes to multiple editor or discard.
    /// </summary>
    public sealed class SaveGraphicsChangesDialog : BusyModalDialogBase
    {
        private readonly IGraphicsEditor graphicsEditor;
        private readonly IGalaxyRepositoryFactory galaxyRepositoryFactory;
        /// <summary>
        /// Set to an empty array when null is passed, so both actions can iterate it without a null
        /// check.
        /// </summary>
        private readonly string[] projects;

        public SaveGraphicsChangesDialog(IGraphicsEditor graphicsEditor, IGalaxyRepositoryFactory galaxyRepositoryFactory, string[] dirtyEditors, string[] projects = null)
            : base(true)
        {
            this.graphicsEditor = graphicsEditor;
            this.galaxyRepositoryFactory = galaxyRepositoryFactory;
            // GetDirtyEditor reads galaxyRepositoryFactory, so the factory must be assigned before
            // this line runs.
            this.DirtyEditors = this.GetDirtyEditor(dirtyEditors);
            this.projects = projects ?? new string[] { };
        }

        /// <inheritdoc />
        public override string Title => Resources.SaveGraphicsChangesDialog_Save_Label;

        /// <summary>
        /// Gets the editors with changes.
        /// </summary>
        public IEnumerable<System.Tuple<string, string>> DirtyEditors { get; }

        /// <inheritdoc />
        public override IEnumerable<DialogResponseButton> ResponseButtons => new[]
        {
            new DialogResponseButton("YesButton", this.SaveAllAction)
                {
                    Text = Resources.SaveGraphicsChangesDialog_SaveAll_Label,
                },
            new DialogResponseButton("NoButton", this.DiscardAllAction)
                {
                    Text = Resources.SaveGraphicsChangesDialog_DiscardAll_Label,
                },
            new DialogResponseButton("CancelButton"),
        };

        /// <inheritdoc />
        public override string DefaultResponseButtonId => "YesButton";

        /// <inheritdoc />
        public override IEnumerable<DialogResponseButton> NotificationResponseButtons => new[]
        {
            new DialogResponseButton("CloseButton"),
        };

        /// <summary>
        /// Closes the editors of every stored project and returns true; with an empty project list
        /// nothing is closed.
        /// </summary>
        private bool DiscardAllAction()
        {
            foreach (var project in this.projects)
            {
                this.graphicsEditor.CloseEditors(project);
            }

            return true;
        }

        /// <summary>
        /// The boolean result comes from the base class's DoWorkAsync, which is given the busy
        /// message, an empty second text and SaveAll as the work.
        /// </summary>
        private async Task<bool> SaveAllAction()
        {
            return await this.DoWorkAsync(Resources.SaveGraphicsChangesDialog_BusyMessage, string.Empty, async () => await this.SaveAll());
        }

        private async Task<IDialogTaskResult> SaveAll()
        {
            // Task.Run moves the editor's save off the calling thread; the method resumes here
            // when it finishes.
            bool saveSuccess = await Task.Run(() => this.graphicsEditor.SaveAll(this.projects));

            if (saveSuccess)
            {
                return new DialogTaskResult(DialogTaskResultCode.Success, null);
            }

            // A false save becomes an error code with a resource message, while success carries no
            // message.
            return new DialogTaskResult(DialogTaskResultCode.Error, Resources.SaveGraphicsChangesDialog_ErrorMessage);
        }

        /// <summary>
        /// Each entry is split on '.', the first part choosing the repository and the second the
        /// object; parts after the second are ignored. For "Proj.Tank1" in folder "A\B" the result
        /// is ("Tank1", "Proj ▸ A ▸ B"); with a FolderId of zero or less it is ("Tank1", "Proj").
        /// </summary>
        private IEnumerable<System.Tuple<string, string>> GetDirtyEditor(string[] dirtyEditors)
        {
            var dirtyEditorFolder = new List<System.Tuple<string, string>>();
            foreach (var dirtyProject in dirtyEditors)
            {
                string treeItemPath;
                string[] splittedItem = dirtyProject.Split('.');

                var galaxyRepository = this.galaxyRepositoryFactory.GetRepository(splittedItem[0]);

                var objInfo = galaxyRepository.GetObjectInfo(splittedItem[1]);

                if (objInfo.FolderId > 0)
                {
                    string folderName = galaxyRepository.GetFolderFullName(objInfo.FolderId);

                    // Each backslash in the folder's full name becomes the same arrow separator,
                    // so the path reads as one breadcrumb after the repository name.
                    treeItemPath = splittedItem[0] + " ▸ " + folderName.Replace('\\'.ToString(), " ▸ ");
                }
                else
                {
                    treeItemPath = splittedItem[0];
                }

                dirtyEditorFolder.Add(System.Tuple.Create(splittedItem[1], treeItemPath));
            }

            return dirtyEditorFolder;
        }
    }
}
