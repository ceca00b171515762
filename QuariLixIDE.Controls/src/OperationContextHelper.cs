/*
 * Runs a configuration action through the config operate client under the provider name
 * "ConfigProvider". Before contacting the provider, Run, Compile and FindAndReplace get a busy
 * message and title and must pass PrepareForFileOperations. FindAndReplace is refused first if a
 * session is already active. A failed precondition, or a client manager the service provider
 * doesn't supply, yields an OperationStatus with Success false.
 */
using ArchestrA.Visualization.Controls;
using JaldeMex.Asb.Operate.ProviderV1;
using JaldeMex.Asb.Web.OperateV1;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.DocumentService;
using JaldeMex.SCADASystem;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OperationStatus = JaldeMex.Asb.Operate.ProviderV1.OperationStatus;

namespace JaldeMex.ValraRio.Controls
{
	internal static class OperationContextHelper
	{
		/// <summary>
		/// Config.Run, Config.Compile and Config.FindAndReplace first have the open documents saved
		/// and need an active project; every other id is sent to the provider as it is.
		/// </summary>
		public static async Task<OperationStatus> RunTask(IServiceProvider serviceProvider, string actionId, IReadOnlyCollection<object> parameters = null)
		{
			// A non-null busyMessage after the switch is what marks an id as needing the
			// file-operation checks.
			string busyMessage = null;
			string title = null;
			// Starts true, so ids outside the switch go straight to the provider.
			bool toContinue = true;
			IAsbClientManager clientManager = GetClientManager(serviceProvider);
			switch (actionId)
			{
				case "Config.Run":
					busyMessage = Resources.PreparingToRun_BusyMessage;
					title = Resources.Run_Title;
					break;
				case "Config.Compile":
					busyMessage = Resources.PreparingForCompilation_BusyMessage;
					title = Resources.Compiling_Title;
					break;
				case "Config.FindAndReplace":
                    // When find-and-replace is already active the request ends as unsuccessful
                    // instead of starting a second session.
                    toContinue = !await IsFindAndReplaceActive(clientManager);
                    if (toContinue)
                    {
						busyMessage = Resources.PreparingForFindAndReplace_BusyMessage;
						title = Resources.FindAndReplace_Title;
					}
					break;            
			}
			if (busyMessage != null)
			{
				// For example, for "Config.Compile" the user is prompted to save; if they decline
				// or there is no active project, the method returns Success false without
				// contacting the provider.
				toContinue = await PrepareForFileOperations(serviceProvider, busyMessage, title);
			}
			if (!toContinue)
			{
				return new OperationStatus { Success = false };
			}
			// The manager comes from a cast of the service lookup, so it is null when the service
			// isn't registered, and then nothing is sent.
			if(clientManager != null)
			{
				IOperateClient operationClient = await clientManager.GetConfigOperateClient();
				return await operationClient.ExecuteActionAsync("ConfigProvider", actionId, parameters);
			}
			return new OperationStatus { Success = false };
		}
        public static Task<OperationStatus> RunTask(IServiceProvider serviceProvider, string actionId, object parameter)
        {
            // Wraps one parameter in a one-element array, so a null parameter gives an array
            // holding null, not a null collection.
            return RunTask(serviceProvider, actionId, new[] { parameter });
        }

        private static async Task<bool> PrepareForFileOperations(IServiceProvider serviceProvider, string busyMessage, string title)
        {
            IDocumentManager documentManager = (IDocumentManager)serviceProvider.GetService(typeof(IDocumentManager));
            // A false result from the save prompt ends the preparation before the project is
            // checked.
            if (!documentManager.PromptToSaveDocuments(true))
            {
                return false;
            }
            IAsbClientManager asbClientManager = (IAsbClientManager)serviceProvider.GetService(typeof(IAsbClientManager));
            // The first await gets the project manager and the second gets the active project; no
            // active project means false.
            IEntity activeProject = await (await asbClientManager.GetProjectManager()).GetActiveProjectAsync();
            if (activeProject == null)
            {
                return false;
            }
            return true;
        }

        private static async Task<bool> IsFindAndReplaceActive(IAsbClientManager clientManager)
        {
			if (clientManager != null)
			{
				IOperateClient operationClient = await clientManager.GetConfigOperateClient();
				var status = await operationClient.ExecuteActionAsync("ConfigProvider", "Config.FindAndReplaceStatus", null);
				// Result is cast straight to bool, which throws if the provider returns anything
				// but a boolean.
				return (bool)((OperationStatus)status).Result;
			}
			return false;
        }

        private static IAsbClientManager GetClientManager(IServiceProvider serviceProvider)
        {
			return (IAsbClientManager)serviceProvider.GetService(typeof(IAsbClientManager));
		}

		private static Task<IError> WaitForIndexing(ISystem system, string projectName)
        {
            // Runs the blocking IndexRepositories call on a thread-pool thread and yields its
            // IError.
            return Task.Run(() => system.IndexRepositories(projectName));
        }
    }
}
