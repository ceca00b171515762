/*
 * Builds the browse, operate, token and secure web clients used to reach configuration and
 * deployment services. Configuration clients come from a single lazily created InlineClientFactory
 * backed by a ConfigProviderFactory that reads iniPath, so SetIniPath must run before the first
 * CreateConfigBrowseClient or CreateConfigOperateClient call, as AsbClientManager.Initialize does.
 * Deployment and secure clients are new objects on every call, each wrapping its own web client,
 * and the factory keeps no reference to them.
 */
using System;
using System.Threading;
using ArchestrA.Identity;
using ArchestrA.Visualization.Client.Common;
using JaldeMex.Asb.Web.OperateV1;
using JaldeMex.ConfigBrowseProvider;
using JaldeMex.Web.Http;

namespace JaldeMex.ValraRio.Services
{
  /// <summary>
  /// Creates the inline configuration clients and the deployment web clients.
  /// </summary>
  internal sealed class AsbClientFactory : IDisposable
  {
    private readonly Lazy<InlineClientFactory> inlineClientFactory;

    private ConfigProviderFactory configProviderFactory;

    private string iniPath;

    public AsbClientFactory()
    {
      // ExecutionAndPublication lets only one thread run the initializer while the others wait; if
      // it throws, that exception is cached and rethrown on every later Value access.
      this.inlineClientFactory = new Lazy<InlineClientFactory>(this.InitializeInlineClientFactory, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public void SetIniPath(string iniPath)
    {
      // Changing this after the first configuration client has been created has no effect, because
      // the lazy factory has already read it.
      this.iniPath = iniPath;
    }

    public JaldeMex.ValraRio.Asb.Web.BrowseV1.IBrowseClient CreateConfigBrowseClient()
    {
      return this.inlineClientFactory.Value.CreateBrowseClient();
    }

    public JaldeMex.Asb.Web.BrowseV1.IBrowseClient CreateDeploymentBrowseClient(string deploymentUrl)
    {
      ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(deploymentUrl, "deploymentUrl");
      return new JaldeMex.Asb.Web.BrowseV1.AsbBrowseWebClient(new AsbWebClient(deploymentUrl));
    }

    public IAsbSecureWebClient CreateSecureWebClient(string baseAddress, ITokenResponse tokenResponse, IAsbTokenWebClient tokenClient)
    {
      ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(baseAddress, "baseAddress");
      ThrowHelper.ThrowIfArgumentNull(tokenResponse, "tokenResponse");
      ThrowHelper.ThrowIfArgumentNull(tokenClient, "tokenClient");
      return new AsbSecureWebClient(baseAddress, tokenResponse, tokenClient);
    }

    public IAsbSecureWebClient CreateSecureDeploymentBrowseClient(IAsbSecureWebClient secureWebClient)
    {
      ThrowHelper.ThrowIfArgumentNull(secureWebClient, "secureWebClient");
      return new JaldeMex.Asb.Web.BrowseV1.AsbSecureBrowseWebClient(secureWebClient);
    }

    public IAsbSecureOperateWebClient CreateSecureDeploymentOperateClient(IAsbSecureWebClient secureWebClient)
    {
      ThrowHelper.ThrowIfArgumentNull(secureWebClient, "secureWebClient");
      return new AsbSecureOperateWebClient(secureWebClient);
    }

    public AsbTokenWebClient CreateAsbTokenWebClient(string baseAddress, string clientId, string clientSecret)
    {
      ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(baseAddress, "baseAddress");
      return new AsbTokenWebClient(baseAddress, clientId, clientSecret);
    }

    public IOperateClient CreateConfigOperateClient()
    {
      return this.inlineClientFactory.Value.CreateOperateClient();
    }

    public IOperateClient CreateDeploymentOperateClient(string deploymentUrl)
    {
      ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(deploymentUrl, "deploymentUrl");
      return new AsbOperateWebClient(new AsbWebClient(deploymentUrl));
    }

    public IBrowseOperateClient CreateDeploymentBrowseOperateClient(string deploymentUrl)
    {
      ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(deploymentUrl, "deploymentUrl");
      // The same AsbOperateWebClient type serves both the operate client and the combined
      // browse-operate client, but each call yields a separate instance.
      return new AsbOperateWebClient(new AsbWebClient(deploymentUrl));
    }

    public void Dispose()
    {
      // configProviderFactory exists only once a configuration client has been requested, so
      // disposing before then does nothing; a second Dispose is harmless because the field is
      // cleared.
      if (this.configProviderFactory != null)
      {
        this.configProviderFactory.Dispose();
        this.configProviderFactory = null;
      }
    }

    private InlineClientFactory InitializeInlineClientFactory()
    {
      this.configProviderFactory = new ConfigProviderFactory(this.iniPath);
      return new InlineClientFactory(this.configProviderFactory, this.configProviderFactory);
    }
  }
}
