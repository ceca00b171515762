/*
 * Supplies the Torleren-graphics flavour of the graphics browser by turning browser actions into
 * named actions sent to the config operate client. Opening, deleting and the update command each
 * get that client from AsbClientManager and pass argument lists built from a LibraryPage, whose
 * type decides the page reference string through GetPageName. Composite genies are the exception
 * on open: their template is found under the owning project's folder and launched through the
 * shell instead of through the client.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using JaldeMex.ValraRio.Services;
using JaldeMex.Common.Util;
using JaldeMex.Graphics.Analyzer;
using JaldeMex.Graphics.Browser;
using JaldeMex.Graphics.Common;
using JaldeMex.Graphics.Model;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Defines the basic logic for operating on Torleren graphics.
    /// </summary>
    internal abstract class BrowquariLixGraphicsViewModel : BrowseGraphicsViewModel
    {
        #region Construction
        protected BrowquariLixGraphicsViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }
        #endregion

        #region Commands
        /// <summary>
        /// A new RelayCommand is built on every read of this property; it asks the graphics builder
        /// to run UpdatePages for the active project and is only enabled while no update is in
        /// progress.
        /// </summary>
        public ICommand UpdateCommand => new RelayCommand(async () =>
        {
            await ExecuteGraphicsBuilderCommand("UpdatePages");
        }, () => !IsUpdating);
        #endregion

        #region Implementation
        protected override BrowserType BrowserType => BrowserType.TorlerenGraphics;

        /// <summary>
        /// Composite genies have no case in GetPageName, so they go to the template launcher; every
        /// other type is opened by name through the Config.GoToGraphic action.
        /// </summary>
        protected override async Task OpenItem(LibraryPage identity)
        {
            if (identity.Type == GraphicType.CompositeGenie)
            {
                await OpenCompositeGenie(identity);
            }
            else
            {
                var operateClient = await AsbClientManager.GetConfigOperateClient();
                await operateClient.ExecuteActionAsync("ConfigProvider", "Config.GoToGraphic",
                    new ReadOnlyCollection<object>(new object[] { GetPageName(identity), string.Empty, identity.ProjectName, string.Empty, (short)0, 0 }));
            }
        }

        /// <summary>
        /// Deletes one graphic per action call and awaits each before sending the next; a type
        /// GetPageName does not support throws and stops the remaining deletions.
        /// </summary>
        protected override async Task DeleteItems(IEnumerable<LibraryPage> identities)
        {
            var operateClient = await AsbClientManager.GetConfigOperateClient();
            foreach (var identity in identities)
            {
                await operateClient.ExecuteActionAsync("ConfigProvider", "Config.DeleteGraphic",
                    new ReadOnlyCollection<object>(new object[] { GetPageName(identity), identity.ProjectName }));
            }
        }

        /// <summary>
        /// The project is read when the call runs, so the command targets whichever project is
        /// active at that moment.
        /// </summary>
        protected async Task ExecuteGraphicsBuilderCommand(string command)
        {
            var projectManager = await AsbClientManager.GetProjectManager();
            var activeProject = await projectManager.GetActiveProjectAsync();
            var project = activeProject.GetProjectName();
            var operateClient = await AsbClientManager.GetConfigOperateClient();
            await operateClient.ExecuteActionAsync("ConfigProvider", "Config.ExecuteGraphicsCommand",
                new ReadOnlyCollection<object>(new object[] { command, project }));
        }

        /// <summary>
        /// Builds the reference as a type prefix and a name: a Page uses only its page name, while
        /// the other listed types qualify it with the file name, e.g. a Symbol with FileName lib
        /// and PageName pump gives Symbol:lib.pump.
        /// </summary>
        private static string GetPageName(LibraryPage identity)
        {
            string pageName;
            switch (identity.Type)
            {
                case GraphicType.Page:
                    pageName = "Page:" + identity.PageName;
                    break;
                case GraphicType.Genie:
                case GraphicType.PopupGenie:
                    pageName = "Genie:" + identity.FileName + "." + identity.PageName;
                    break;
                case GraphicType.Symbol:
                    pageName = "Symbol:" + identity.FileName + "." + identity.PageName;
                    break;
                case GraphicType.Template:
                    pageName = "Template:" + identity.FileName + "." + identity.PageName;
                    break;
                case GraphicType.Panel:
                    pageName = "Panel:" + identity.FileName + "." + identity.PageName;
                    break;
                default:
                    throw new NotSupportedException();
            }

            return pageName;
        }

        /// <summary>
        /// When no matching project is found the path is null, and nothing is opened or reported.
        /// </summary>
        private async Task OpenCompositeGenie(LibraryPage identity)
        {
            var path = await GetCompositeGenieTemplatePath(identity);
            if (path != null)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
                catch (Win32Exception)
                {
                    // The error dialog's title depends on whether PowerSCADA is installed.
                    var title = PowerScadaUtilities.IsPowerScadaInstalled() ? Resources.PowerSCADAEngineeringEnvironment_Label : Resources.TorlerenEngineeringEnvironment_Label;
                    NotificationHelper.DisplayNotificationDialog(DialogService,
                        string.Format(CultureInfo.CurrentCulture, Resources.Browse_OpenCompositeGenie_Error, path), title);
                }
            }
        }

        /// <summary>
        /// The project is matched by name ignoring case; the last path segment is the page name
        /// after its first @, e.g. lib@tank gives tank, and a name without @ is used whole because
        /// IndexOf returns -1.
        /// </summary>
        private async Task<string> GetCompositeGenieTemplatePath(LibraryPage identity)
        {
            var system = await AsbClientManager.GetSystem();
            var project = system.GetProjects().FirstOrDefault(p => string.Equals(p.GetProjectName(), identity.ProjectName, StringComparison.CurrentCultureIgnoreCase));
            if (project == null)
            {
                return null;
            }

            return Path.Combine((string)project["Path"].Value, "Composite Genies", identity.FileName, identity.PageName.Substring(identity.PageName.IndexOf('@') + 1));
        }
        #endregion
    }
}
