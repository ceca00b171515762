using System;
using ArchestrA.Visualization.Client.Application;
using JaldeMex.ValraRio.Controls.Generic.Events;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.DocumentService;
using JaldeMex.ValraRio.Services.EventAggregator;
using JaldeMex.Common.ThrowHelper;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JaldeMex.Common.Util;

namespace JaldeMex.ValraRio.Controls.TorlerenRequestMessageHook
{
    /// <summary>
    /// Answers requests from the host application: find/replace, go to record, can close and select
    /// project. The handlers are registered in Initialize on a messenger wrapper that Dispose
    /// releases.
    /// </summary>
    public class TorlerenRequestMessageHook : IInitializableExtension
    {
        #region Private Variables

        private readonly IServiceProvider serviceProvider;
        private readonly INavigationService navigationService;
        private TorlerenMessengerWrapper torlerenMessengerWrapper;
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the TorlerenRequestMessageHook class.
        /// </summary>
        /// <param name="serviceProvider"> Service Provider.</param>
        /// <param name="navigationService"> Navigation Service.</param>
        public TorlerenRequestMessageHook(IServiceProvider serviceProvider, INavigationService navigationService)
        {
            ThrowHelper.ThrowIfArgumentNull(navigationService, "navigationService");
            ThrowHelper.ThrowIfArgumentNull(serviceProvider, "serviceProvider");

            this.serviceProvider = serviceProvider;
            this.navigationService = navigationService;
        }
        #endregion

        #region IExtension Members

        /// <summary>
        /// Gets Extension Name
        /// </summary>
        public string ExtensionTypeName
        {
            get
            {
                return "TorlerenRequestMessageHook";
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Initialization method form the Torleren Request Message Hook.
        /// </summary>
        /// <returns>True always</returns>
        public bool Initialize()
        {
            // Always returns true. Nothing returned by the registration is checked.
            torlerenMessengerWrapper = new TorlerenMessengerWrapper("ValraRio_TorlerenRequest");
            torlerenMessengerWrapper.RegisterRequestMessageHandler<TorlerenRequestMessageFindReplaceArgs>(HandleTorlerenRequestMessageFindReplace);
            torlerenMessengerWrapper.RegisterRequestMessageHandler<TorlerenRequestMessageGotoArgs>(HandleTorlerenRequestMessageGoto);
            torlerenMessengerWrapper.RegisterRequestMessageHandler<TorlerenRequestMessageCanCloseArgs>(HandleTorlerenRequestMessageCanClose);
            torlerenMessengerWrapper.RegisterRequestMessageHandler<TorlerenRequestMessageSelectProjectArgs>(HandleTorlerenRequestMessageSelectProject);
            return true;
        }

        /// <summary>
        /// Cleans up any resources being used.
        /// </summary>
        public void Dispose()
        {
            // Dispose can be called more than once, because the field is cleared after the first
            // call.
            if (torlerenMessengerWrapper != null)
            {
                torlerenMessengerWrapper.Dispose();
                torlerenMessengerWrapper = null;
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// This method handles a request to do a Find And Replace operation.
        /// </summary>
        /// <param name="findArgs">The parameters for the Find And Replace operation</param>
        private void HandleTorlerenRequestMessageFindReplace(TorlerenRequestMessageFindReplaceArgs findArgs)
        {
            DispatcherHelper.CheckBeginInvokeOnUIAsync(async () =>
            {
                // The mode comes first and the current entity view second. The view is read when
                // the delegate runs, not when the request arrives.
                var operationArgs = new List<object> { findArgs.Mode, this.navigationService.CurrentEntityView };
                await OperationContextHelper.RunTask(this.serviceProvider, "Config.FindAndReplace", operationArgs);
            });
        }

        /// <summary>
        ///This method handles a request to navigate to a particular record in the Configurator
        /// </summary>
        /// <param name="gotoArgs">An object containing information about the record to be navigated to</param>
        private void HandleTorlerenRequestMessageGoto(TorlerenRequestMessageGotoArgs gotoArgs)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                var targetUri = new Uri(
                    string.Format(CultureInfo.InvariantCulture, "cit://entities/{0}", gotoArgs.Table));

                var entityView = this.navigationService.FindAllLocations(
                    location => location.ContentUri != null &&
                                Uri.Compare(location.ContentUri, targetUri, UriComponents.Path,
                                    UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0).FirstOrDefault();

                // If no view matches, the request is dropped without navigating.
                if (entityView != null)
                {
                    // The record number is reduced by one. For example, project Demo with record 5
                    // gives the id Demo_4.
                    var entityId = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", gotoArgs.Project, gotoArgs.Record - 1);

                    var gotoParameter = new EntityGotoParameter
                    {
                        Project = gotoArgs.Project,
                        EntityId = entityId,
                        Field = gotoArgs.Field
                    };

                    // The goto details reach the view under the key GotoParameter.
                    var args = new Dictionary<string, object>
                    {
                        { "GotoParameter" , gotoParameter}
                    };

                    navigationService.NavigateTo(entityView, args);
                }
            });
        }

        /// <summary>
        /// Handles a request to query whether it is okay to close this extension.
        /// </summary>
        /// <param name="args">The details from the request.</param>
        private void HandleTorlerenRequestMessageCanClose(TorlerenRequestMessageCanCloseArgs args)
        {
            // This handler answers synchronously, unlike the others, because the reply is written
            // into args before it returns. It defaults to closable, so the host may close when no
            // document manager is available.
            args.CanClose = true;
            var documentManager = serviceProvider.GetService(typeof(IDocumentManager)) as IDocumentManager;
            if (documentManager != null)
            {
                // The open documents are copied to a list first, so the loop does not enumerate
                // the live collection.
                var documents = documentManager.OpenDocuments.ToList();
                foreach (var document in documents)
                {
                    // One unsaved document is enough to refuse, and the remaining documents are
                    // not checked.
                    if (document.IsDirty)
                    {
                        args.CanClose = false;
                        break;
                    }
                }
            }

            return;
        }

        /// <summary>
        /// Handles a request to set the Project
        /// </summary>
        /// <param name="args">The details from the request.</param>
        private void HandleTorlerenRequestMessageSelectProject(TorlerenRequestMessageSelectProjectArgs args)
        {
            DispatcherHelper.CheckBeginInvokeOnUIAsync(async () =>
            {
                var asbClientManager = serviceProvider.GetService(typeof(IAsbClientManager)) as IAsbClientManager;
                if (asbClientManager != null)
                {
                    var projectManager = await asbClientManager.GetProjectManager();
                    // The project is made selected before it is made active, and each step is
                    // awaited in turn.
                    await projectManager.SetSelectedProjectAsync(args.Project);
                    await projectManager.SetActiveProjectAsync(args.Project);
                }
            });
        }
        #endregion
    }
}
