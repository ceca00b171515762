/*
 * Supplies configuration objects and web clients. The configuration-side objects come from async
 * getters that take no arguments, while deployment clients are built per call from a URL. The
 * parameter types chain the secure clients in order: GetAsbTokenWebClient is built from a base
 * address and client credentials, GetSecureWebClient takes a token response and that token client,
 * and the secure deployment browse and operate clients are built from the resulting secure web
 * client.
 */
using ArchestrA.Identity;
using JaldeMex.Asb.Web.BrowseV1;
using JaldeMex.Asb.Web.OperateV1;
using JaldeMex.Common.FileWatcher;
using JaldeMex.Common.IniFile;
using JaldeMex.Graphics.Common;
using JaldeMex.SCADASystem;
using JaldeMex.Web.Http;
using System.Text;
using System.Threading.Tasks;

namespace JaldeMex.ValraRio.Services
{
    public interface IAsbClientManager
    {
        IIniFile IniFile { get; }

        Encoding Encoding { get; }

        IApplicationActivityMonitor ActivityMonitor { get; }

        IFileWatcherFactory FileWatcherFactory { get; }

        IGalaxyRepositoryFactory GalaxyRepositoryFactory { get; }

        Task<ISystem> GetSystem();

        Task<IEntityDefinitionFactory> GetEntityDefinitionCache();

        Task<IProjectManager> GetProjectManager();

        Task<ICachedFieldEnumerationFactory> GetCachedFieldEnumerationFactory();

        /// <summary>
        /// Returns the ValraRio BrowseV1 IBrowseClient, which is a different type from the Asb.Web
        /// BrowseV1 client returned by GetDeploymentBrowseClient.
        /// </summary>
        Task<JaldeMex.ValraRio.Asb.Web.BrowseV1.IBrowseClient> GetConfigBrowseClient();

        Task<IOperateClient> GetConfigOperateClient();

        JaldeMex.Asb.Web.BrowseV1.IBrowseClient GetDeploymentBrowseClient(string url);

        IAsbSecureWebClient GetSecureWebClient(string baseAddress, ITokenResponse tokenResponse, IAsbTokenWebClient tokenClient);

        IAsbSecureWebClient GetSecureDeploymentBrowseClient(IAsbSecureWebClient secureWebClient);

        IAsbSecureOperateWebClient GetSecureDeploymentOperateClient(IAsbSecureWebClient secureWebClient);

        IAsbTokenWebClient GetAsbTokenWebClient(string baseAddress, string clientId, string clientSecret);

        IOperateClient GetDeploymentOperateClient(string url);

        IBrowseOperateClient GetDeploymentBrowseOperateClient(string url);

        Task<string> GetAimServerAddress(string deploymentServiceUrl);
    }
}
