/*
 * Guards the deploy and build pages by hooking the navigation service's LocationChanging event in
 * the constructor. When navigation heads to either command, the handler reloads the server list
 * and applies the active-server choice. If no server ends up active, it cancels the navigation and
 * redirects to the DeploymentSettings child of the top-level Deploy link.
 */
using System.Linq;

using GalaSoft.MvvmLight.Threading;
using ArchestrA.Visualization.Client.Application;
using JaldeMex.ValraRio.Asb;

namespace JaldeMex.ValraRio.Services
{
    public class DeploymentService : IExtension
    {
        public DeploymentService(NavigationService navigationService, IAsbClientManager asbClientManager)
        {
            navigationService.LocationChanging += (sender, args) =>
            {
                // A change that is already cancelled is left as it is, and no redirect is made.
                if (args.IsCancelled)
                    return;

                if (args.Next.CommandName == "DeploymentDeploy" || args.Next.CommandName == "DeploymentBuild")
                {
                    var servers = ActiveServerHelper.GetDeploymentServerViewModel(asbClientManager);
                    servers = ActiveServerHelper.TryApplyActiveServer(servers);
                    if (!servers.Any(srv => srv.IsActive))
                    {
                        var deployNode = NavigationService.Links.Level1.FirstOrDefault(l => l.CommandName == "Deploy");
                        if (deployNode != null)
                        {
                            // Cancelling happens only when the Deploy node exists; without it,
                            // navigation goes ahead even though no server is active.
                            args.IsCancelled = true;

                            var deploymentSettings = deployNode.Children.FirstOrDefault(p => p.ContentUri.AbsoluteUri == "cit://nodes/DeploymentSettings");
                            navigationService.NavigateTo(deploymentSettings);
                        }
                    }
                }
            };
        }

        public string ExtensionTypeName
        {
            get
            {
                return "DeploymentService";
            }
        }
    }
}
