/*
 * Supplies the industrial-graphics flavour of the graphics browser, working through the galaxy
 * repository of each graphic's project. Opening goes to AigHelper, deleting first closes open
 * editors and then deletes by repository id, and renaming runs a modal dialog and, on success,
 * calls the OnItemRenamed hook for subclasses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.Util;
using JaldeMex.Graphics.Analyzer;
using JaldeMex.Graphics.Browser;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Model;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Defines the basic logic for operating on industrial graphics.
    /// </summary>
    internal abstract class BrowseIndustrialGraphicsViewModel : BrowseGraphicsViewModel
    {
        #region Construction
        protected BrowseIndustrialGraphicsViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }
        #endregion

        #region Commands
        /// <summary>
        /// Only enabled with exactly one selected item and no update running; a duplicate item is
        /// reported using the main project and a title resource named after the graphic type, e.g.
        /// RenameSymbol_Title.
        /// </summary>
        public ICommand RenameCommand => new RelayCommand(async () =>
        {
            var selectedItem = Browser.ItemList.SelectedItems.First();
            if (Browser.DataAccess.IsDuplicateItem(selectedItem.Model))
            {
                NotificationHelper.DisplayNotificationDialog(DialogService,
                    string.Format(Resources.Browse_RenameGraphic_DuplicateItem_Message, (await AvailableProjects.GetProjectsAsync()).MainProject, selectedItem.Name),
                    Resources.ResourceManager.GetString($"Rename{selectedItem.GraphicType}_Title"));
                return;
            }

            var repository = AsbClientManager.GalaxyRepositoryFactory.GetRepository(selectedItem.Identity.ProjectName);
            var details = repository?.GetObjectInfo(selectedItem.Name);
            // A missing repository or an unknown object ends the command without any message.
            if (details == null)
            {
                return;
            }

            var dialog = new RenameIndustrialGraphicDialog(Browser.DataAccess, DialogService, repository, ServiceProvider, details, selectedItem.GraphicType, CurrentProjects);
            // Only the OkButton result counts as a completed rename.
            if (DialogService.DisplayModalDialog(dialog) == "OkButton")
            {
                OnItemRenamed(details.Name, dialog.Name);
            }
        }, () => !IsUpdating && Browser.ItemList.SelectedItems?.Count == 1);
        #endregion

        #region Implementation
        protected override BrowserType BrowserType => BrowserType.IndustrialGraphics;

        protected override Task OpenItem(LibraryPage identity)
        {
            return AigHelper.OpenEditor(identity.ProjectName, identity.PageName, ServiceProvider);
        }

        /// <summary>
        /// Graphics are handled per project: editors for that project's pages are closed on a
        /// worker thread before deleting, then each page name is resolved to a repository id, and
        /// names with no object are skipped.
        /// </summary>
        protected override async Task DeleteItems(IEnumerable<LibraryPage> identities)
        {
            var projects = identities.GroupBy(i => i.ProjectName);
            var graphicsEditor = (IGraphicsEditor)ServiceProvider.GetService(typeof(IGraphicsEditor));

            // Close all editors before attempting to delete graphics
            foreach (var project in projects)
            {
                await Task.Run(() => graphicsEditor.CloseEditors(project.Key, project.Select(i => i.PageName).ToArray()));

                // Resolve the page names into galaxy ids and delete the graphics
                var repository = AsbClientManager.GalaxyRepositoryFactory.GetRepository(project.Key);
                var ids = project.Select(i => repository?.GetObjectInfo(i.PageName)).Where(o => o != null).Select(o => o.Id).ToArray();
                // When the repository is null no ids are found, so this check also keeps
                // DeleteGraphics from being called on it.
                if (ids.Any())
                {
                    await repository.DeleteGraphics(ids);
                }
            }
        }

        /// <summary>
        /// Empty hook run after a confirmed rename, with the old and new names.
        /// </summary>
        protected virtual void OnItemRenamed(string oldName, string newName)
        {
        }
        #endregion
    }
}
