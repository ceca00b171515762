/*
 * Opens an editor for a symbol moniker: it takes the stored project together with its included
 * projects, finds the first repository holding the moniker, and asks the editor manager to open it
 * there. Any failure, whether a SCADASystemException, no matching repository or a result other
 * than Ok, ends in a notification dialog owned by the stored window handle and a false result.
 */
namespace JaldeMex.Graphics.Editor
{
    using System;
    using ArchestrA.IDE;
    using JaldeMex.Common.DialogService;
    using JaldeMex.Graphics.Common;
    using Resources;
    using SCADASystem;

    /// <summary>
    /// This service is called from the security client (through the IDE extension)
    /// in order to open the editor.
    /// </summary>
    internal class OpenEditorService : IaaOpenEditorService
    {
        private readonly IServiceProvider serviceProvider;
        private readonly string project;
        private readonly IntPtr windowHandle;

        public OpenEditorService(
            IServiceProvider serviceProvider,
            string project,
            IntPtr windowHandle)
        {
            this.serviceProvider = serviceProvider;
            this.project = project;
            this.windowHandle = windowHandle;
        }

        #pragma warning disable CS0067 // Event is never used
        /// <summary>
        /// The add and remove accessors discard handlers, so subscribers are never called.
        /// </summary>
        public event EventHandler<EditorClosedEventArgs> EditorClosed { add { } remove { } }
        #pragma warning restore CS0067 // Event is never used

        public bool OpenEditor(IaaEditorInfo editorInfo)
        {
            var system = serviceProvider.GetService<ISystem>();
            var repositoryFactory = serviceProvider.GetService<IGalaxyRepositoryFactory>();
            var editorManager = serviceProvider.GetService<IEditorManager>();

            bool applicationOpened = false;

            try
            {
                var relatedProjects = system.GetIncludedProjects(project);

                // The search covers the project and the projects it includes; a null result leaves
                // applicationOpened false.
                var repository = repositoryFactory.GetFirstRepositoryContainingSymbol(relatedProjects, editorInfo.Moniker);

                if (repository != null)
                {
                    applicationOpened = editorManager.OpenEditor(repository.Project, editorInfo.Moniker, editorInfo.ReadOnly) == Common.OpenEditorResult.Ok;
                }
            }
            catch (SCADASystemException)
            {
            }

            // A SCADASystemException swallowed above reaches this same dialog as a missing
            // repository or a failed open.
            if (!applicationOpened)
            {
                var dialogParams = new NotificationDialogParameters()
                {
                    Title = Strings.Application_Title,
                    Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.OpenError_CouldntOpen_Message, editorInfo.Moniker),
                };

                var dialogService = serviceProvider.GetService<IDialogService>();
                // The object returned by SetOwner is disposed right after the dialog is shown, so
                // the owner applies only to this one display.
                using (dialogService.SetOwner(windowHandle))
                {
                    dialogService.DisplayNotificationDialog(dialogParams);
                }

                return false;
            }

            return true;
        }
    }
}
