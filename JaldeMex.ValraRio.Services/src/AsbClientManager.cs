using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ArchestrA.Identity;
using ArchestrA.Visualization.Client.Application;
using ArchestrA.Visualization.Client.Application.Service.Support;
using ArchestrA.Visualization.Client.Application.View;
using ArchestrA.Visualization.Client.Common;
using ArchestrA.Visualization.Client.Common.Properties;
using JaldeMex.Asb.Web.BrowseV1;
using JaldeMex.ValraRio.Asb.Web.BrowseV1;
using JaldeMex.ValraRio.Services.EventAggregator;
using JaldeMex.Common.FileWatcher;
using JaldeMex.Common.IniFile;
using JaldeMex.Common.Language;
using JaldeMex.ConfigBrowseProvider;
using JaldeMex.Graphics.Common;
using JaldeMex.SCADASystem;
using JaldeMex.Asb.Web.OperateV1;
using JaldeMex.Web.Http;
using System.ComponentModel.Composition;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Globalization;
using System.Threading.Tasks;
using JaldeMex.Asb.Operate.ProviderV1;
using JaldeMex.Common.Util;
using JaldeMex.FrmModel.Reader;
using System.Net.Http.Formatting;
using Torleren.Platform.Logging;
using JaldeMex.Asb;

namespace JaldeMex.ValraRio.Services
{
  /// <summary>
  /// This class is responsible of starting the ASB server container in process and obtaining the clients.
  /// Once the clients are available the corrosponding service calls are introduced into the module where needed.
  /// </summary>
  [PrioritizedInstantiatedService(2000)]
  [Export(typeof(IAsbClientManager))]
  public sealed class AsbClientManager : IAsbClientManager, IExtension, IDisposable
  {
    private readonly EventAggregator.IEventAggregatorService eventAggregator;
    private readonly ITorlerenIniFileService torlerenIniFileService;

    /// <summary>
    /// Used to manage the various Inline Clients used by the sample.
    /// </summary>
    private AsbClientFactory asbClientFactory = new AsbClientFactory();

    /// <summary>
    /// Gets the file watcher factory.
    /// </summary>
    public IFileWatcherFactory FileWatcherFactory { get; } = new FileWatcherFactory(new FolderWatcherStore());

    /// <summary>
    /// The deployment service URL.
    /// </summary>
    private string deploymentServiceUrl;

    /// <summary>
    /// Used to get configuration items.
    /// </summary>
    private JaldeMex.ValraRio.Asb.Web.BrowseV1.IBrowseClient configBrowseClient;

    /// <summary>
    /// Used to get deployment items.
    /// </summary>
    private JaldeMex.Asb.Web.BrowseV1.IBrowseClient deploymentBrowseClient;

    /// <summary>
    /// The Secure WebAPI Client object
    /// </summary>
    private IAsbSecureWebClient secureWebClient;

    /// <summary>
    /// The Secure Browse WebAPI Client object
    /// </summary>
    private IAsbSecureWebClient secureDeploymentBrowseClient;

    /// <summary>
    /// The Secure Operate WebAPI Client object
    /// </summary>
    private IAsbSecureOperateWebClient secureDeploymentOperateClient;

    /// <summary>
    /// Used to execute config system actions.
    /// </summary>
    private IOperateClient configOperateClient;

    /// <summary>
    /// Used to execute deployment system actions.
    /// </summary>
    private IOperateClient deploymentOperateClient;

    /// <summary>
    /// Used to execute browse and operate actions.
    /// </summary>
    private IBrowseOperateClient deploymentBrowseOperateClient;

    /// <summary>
    /// Holds a reference to the SCADA system.
    /// </summary>
    private Lazy<ISystem> system;

    /// <summary>
    /// The entity definition cache.
    /// </summary>
    private Lazy<IEntityDefinitionFactory> entityDefinitionCache;

    /// <summary>
    /// The project manager.
    /// </summary>
    private IProjectManager projectManager;

    /// <summary>
    /// The cached field enumeration factory.
    /// </summary>
    private ICachedFieldEnumerationFactory cachedFieldEnumerationFactory;

    private IApplicationActivityMonitor activityMonitor;

    /// <summary>
    /// Completed once the configuration has been initialized.
    /// Set once
    /// </summary>
    private readonly TaskCompletionSource<bool> initializeConfigTask = new TaskCompletionSource<bool>();

    /// <summary>
    /// The galaxy repository factory.
    /// </summary>
    private Lazy<IGalaxyRepositoryFactory> galaxyRepositoryFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="AsbClientManager"/> class.
    /// </summary>
    [ImportingConstructor]
    public AsbClientManager([Import("app")] App app, EventAggregator.IEventAggregatorService eventAggregatorService, ITorlerenIniFileService torlerenIniFileService)
      : this(eventAggregatorService, torlerenIniFileService)
    {
      // If the main window is already loaded, configuration starts now; otherwise it waits for the
      // WindowShown event.
      if (App.ThreadMainWindow != null && App.ThreadMainWindow.IsLoaded)
      {
        DispatcherHelper.Initialize();
        DispatcherHelper.CheckBeginInvokeOnUIAsync(
          async () =>
          {
            activityMonitor = new ApplicationActivityMonitor(App.ThreadMainWindow);
            // The window handle is passed to the provider's initialize action.
            await this.InitializeConfig(new System.Windows.Interop.WindowInteropHelper(App.ThreadMainWindow).Handle);
          }
        );
      }
      else
      {
        app.WindowShown += OnWindowShown;
      }

      app.WindowClosed += OnWindowClosed;
    }

    private AsbClientManager(EventAggregator.IEventAggregatorService eventAggregatorService, ITorlerenIniFileService torlerenIniFileService)
    {
      ThrowHelper.ThrowIfArgumentNull(eventAggregatorService, "eventAggregatorService");
      ThrowHelper.ThrowIfArgumentNull(torlerenIniFileService, "torlerenIniFileService");

      IniFile = torlerenIniFileService.IniFile;
      this.eventAggregator = eventAggregatorService;
      this.torlerenIniFileService = torlerenIniFileService;
      var encoding = new EncodingHelper();
      // AnsiToOem set to exactly "1" selects the OEM code page; any other value, or none, selects
      // ANSI.
      var ansiOem = IniFile.GetString("CtEdit", "AnsiToOem", "0");
      this.Encoding = encoding.GetEncodingForSystemLocale(string.CompareOrdinal(ansiOem, "1") == 0 ? CodePageType.Oem : CodePageType.Ansi);
    }

    public IIniFile IniFile { get; private set; }

    public Encoding Encoding { get; private set; }

    /// <summary>
    /// Gets the galaxy repository factory.
    /// </summary>
    public IGalaxyRepositoryFactory GalaxyRepositoryFactory
    {
      get { return this.galaxyRepositoryFactory?.Value; }
    }

    public string DeploymentServiceUrl
    {
      get { return this.deploymentServiceUrl; }
    }

    public string ExtensionTypeName
    {
      get { return "AsbClientManager"; }
    }

    public IApplicationActivityMonitor ActivityMonitor
    {
      get { return this.activityMonitor; }
    }

    /// <summary>
    /// Builds the config clients and the system model. It must run before the initialize task
    /// completes, because the getters below read these fields after awaiting it.
    /// </summary>
    public void Initialize()
    {
      // Set before the clients are created, because the factory reads the path when it is first
      // used.
      this.asbClientFactory.SetIniPath(IniFile.Path);

      // Create all of the clients needed.
      this.configBrowseClient = this.asbClientFactory.CreateConfigBrowseClient();
      this.configOperateClient = this.asbClientFactory.CreateConfigOperateClient();

      var codePage = CultureInfo.CurrentUICulture.TextInfo.ANSICodePage;

      System.Text.Encoding effectiveEncoding = System.Text.Encoding.Default;
      try
      {
        // The UI culture's ANSI code page is used when available, with the system default as the
        // fallback.
        effectiveEncoding = System.Text.Encoding.GetEncoding(codePage);
      }
      catch (ArgumentException)
      {
      }
      catch (NotSupportedException)
      {
      }

      // The entity definitions are materialized with ToList while the reader is open, so the lazy
      // system never touches the disposed reader.
      using (var frmReader = new FrmReader(Path.Combine(torlerenIniFileService.BinDirectory, "torleren.frm"), effectiveEncoding))
      {
        var document = SecureXmlExtensions.LoadXDocument(Path.Combine(torlerenIniFileService.BinDirectory, "TorlerenFrmExtensions.xml"), LoadOptions.None);
        var repositoryDefinitionFactory = new SCADASystem.TorlerenRepositoryDefinitionFactory(frmReader, document, Path.Combine(torlerenIniFileService.BinDirectory, "TorlerenFrmExtensions.xsd"));
        var entityDefinitions = repositoryDefinitionFactory.CreateEntityDefinitions().ToList();
        this.system = new Lazy<ISystem>(() => SystemFactory.CreateSystem(torlerenIniFileService.UserDirectory, entityDefinitions, torlerenIniFileService.BinDirectory, torlerenIniFileService.ConfigDirectory, this.Encoding, this.FileWatcherFactory, Constants.BuiltInProjects));
      }

      this.projectManager = new ProjectManager(this, this.eventAggregator);
      // Reading system.Value here creates the system right away, so only the definition cache and
      // galaxy factory are truly deferred.
      this.cachedFieldEnumerationFactory = new CachedFieldEnumerationFactory(this.system.Value, this.projectManager);
      this.entityDefinitionCache = new Lazy<IEntityDefinitionFactory>(() => new EntityDefinitionCache(this.system.Value));
      this.galaxyRepositoryFactory = new Lazy<IGalaxyRepositoryFactory>(() =>
      {
        var repositoryFactory = new GalaxyRepositoryFactory(system.Value);
        repositoryFactory.RepositoryAdded += OnRepositoryAdded;
        return repositoryFactory;
      });
    }

    /// <summary>
    /// Every async getter waits until InitializeConfig completes. If initialization never finishes,
    /// these calls never return.
    /// </summary>
    public async Task<ISystem> GetSystem()
    {
      // The task result, which is success or failure, is not checked here.
      await initializeConfigTask.Task;
      return this.system.Value;
    }

    public async Task<IEntityDefinitionFactory> GetEntityDefinitionCache()
    {
      await initializeConfigTask.Task;
      return this.entityDefinitionCache.Value;
    }

    public async Task<IProjectManager> GetProjectManager()
    {
      await initializeConfigTask.Task;
      return this.projectManager;
    }

    public async Task<ICachedFieldEnumerationFactory> GetCachedFieldEnumerationFactory()
    {
      await initializeConfigTask.Task;
      return this.cachedFieldEnumerationFactory;
    }

    /// <summary>
    /// Gets the configuration browse client.
    /// </summary>
    public async System.Threading.Tasks.Task<JaldeMex.ValraRio.Asb.Web.BrowseV1.IBrowseClient> GetConfigBrowseClient()
    {
      await initializeConfigTask.Task;
      return this.configBrowseClient;
    }

    public async System.Threading.Tasks.Task<IOperateClient> GetConfigOperateClient()
    {
      await this.initializeConfigTask.Task;
      return this.configOperateClient;
    }

    /// <summary>
    /// Gets the deployment browse client.
    /// </summary>
    /// <param name="deploymentServiceUrl">The deployment service URL.</param>
    public JaldeMex.Asb.Web.BrowseV1.IBrowseClient GetDeploymentBrowseClient(string deploymentServiceUrl)
    {
      // The deployment clients are built again only when the URL changes, and all three share that
      // URL.
      this.UpdateDeploymentServiceClients(deploymentServiceUrl);
      return this.deploymentBrowseClient;
    }

    /// <summary>
    /// Gets the deployment operate client.
    /// </summary>
    /// <param name="deploymentServiceUrl">The deployment service URL.</param>
    public IOperateClient GetDeploymentOperateClient(string deploymentServiceUrl)
    {
      this.UpdateDeploymentServiceClients(deploymentServiceUrl);
      return this.deploymentOperateClient;
    }

    /// <summary>
    /// Gets the deployment/plugin browse/operate client.
    /// </summary>
    /// <param name="deploymentServiceUrl">The deployment service URL.</param>
    public IBrowseOperateClient GetDeploymentBrowseOperateClient(string deploymentServiceUrl)
    {
      this.UpdateDeploymentServiceClients(deploymentServiceUrl);
      return this.deploymentBrowseOperateClient;
    }

    /// <summary>
    /// Creates the secure web API client
    /// </summary>
    /// <param name="baseAddress">baseAddress</param>
    /// <param name="tokenResponse">Token Response object</param>
    /// <param name="tokenClient">Token Web Client</param>
    /// <returns>Secure Web Api Client</returns>
    public IAsbSecureWebClient GetSecureWebClient(string baseAddress, ITokenResponse tokenResponse, IAsbTokenWebClient tokenClient)
    {
      // Each call replaces the stored client with a newly built one.
      secureWebClient = this.asbClientFactory.CreateSecureWebClient(baseAddress, tokenResponse, tokenClient);
      return this.secureWebClient;
    }

    /// <summary>
    /// Creates the secure deployment web API client
    /// </summary>
    /// <param name="secureWebClient">Secure Web Client</param>
    /// <returns>Secure Web Api Client</returns>
    public IAsbSecureWebClient GetSecureDeploymentBrowseClient(IAsbSecureWebClient secureWebClient)
    {
      this.secureDeploymentBrowseClient = this.asbClientFactory.CreateSecureDeploymentBrowseClient(secureWebClient);
      return this.secureDeploymentBrowseClient;
    }

    /// <summary>
    /// Creates the secure deployment web API client
    /// </summary>
    /// <param name="secureWebClient">Secure Web Client</param>
    /// <returns>Secure Web Api Client</returns>
    public IAsbSecureOperateWebClient GetSecureDeploymentOperateClient(IAsbSecureWebClient secureWebClient)
    {
      this.secureDeploymentOperateClient = this.asbClientFactory.CreateSecureDeploymentOperateClient(secureWebClient);
      return this.secureDeploymentOperateClient;
    }

    public IAsbTokenWebClient GetAsbTokenWebClient(string baseAddress, string clientId, string clientSecret)
    {
      return this.asbClientFactory.CreateAsbTokenWebClient(baseAddress, clientId, clientSecret);
    }

    /// <summary>
    /// Gets the Aim Server Address
    /// </summary>
    /// <param name="deploymentServiceUrl">The deployment service URL.</param>
    /// <returns>The AIM server address.</returns>
    public async Task<string> GetAimServerAddress(string deploymentServiceUrl)
    {
      // A new HttpClient is made for each call and disposed when the call finishes.
      using (var httpClient = new HttpClient())
      {
        httpClient.BaseAddress = new Uri(deploymentServiceUrl);
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(
          new MediaTypeWithQualityHeaderValue("application/json"));

        var apiAddress = string.Format(CultureInfo.InvariantCulture, "api/aim/config/aimserveraddress");
        // A non-success HTTP status throws from GetStringAsync.
        return await httpClient.GetStringAsync(apiAddress).ConfigureAwait(false);
      }
    }

    public void Dispose()
    {
      if (asbClientFactory != null)
      {
        asbClientFactory.Dispose();
        asbClientFactory = null;
      }

      // The galaxy factory is disposed only if it was ever created, so disposal never forces it
      // into being.
      if (galaxyRepositoryFactory?.IsValueCreated ?? false)
      {
        galaxyRepositoryFactory.Value.RepositoryAdded -= OnRepositoryAdded;
        galaxyRepositoryFactory.Value.Dispose();
        galaxyRepositoryFactory = null;
      }
    }

    private void OnWindowShown(object sender, EventArgs args)
    {
      DispatcherHelper.Initialize();
      // Windows other than an AcfWindow are ignored.
      var window = sender as AcfWindow;
      if (window == null)
      {
        return;
      }

      DispatcherHelper.CheckBeginInvokeOnUIAsync(
        async () =>
        {
          // The monitor hooks the main window, while the handle passed to initialization comes
          // from the shown window.
          activityMonitor = new ApplicationActivityMonitor(App.ThreadMainWindow);
          await this.InitializeConfig(new System.Windows.Interop.WindowInteropHelper(window).Handle);
        }
      );
    }

    private void OnWindowClosed(object sender, EventArgs args)
    {
      // If the window closes before configuration has run, projectManager is still null here.
      projectManager.Dispose();
    }

    private async System.Threading.Tasks.Task<JaldeMex.Asb.Web.OperateV1.OperationStatus> InitializeConfig(IntPtr windowHandle)
    {
      try
      {
        Initialize();
        // initializeConfigTask is completed only after this action returns. If it throws, the task
        // is faulted with that exception.
        var result = await this.configOperateClient.ExecuteActionAsync("ConfigProvider", "ConfigBrowseProvider.Initialize", new ReadOnlyCollection<object>(new object[] { windowHandle }));
        // SetResult throws if it runs a second time, for example if initialization starts twice.
        initializeConfigTask.SetResult(result.Success);
        return result;
      }
      catch (Exception ex)
      {
        initializeConfigTask.TrySetException(ex);
        throw;
      }
    }

    /// <summary>
    /// Updates the deployment service clients.
    /// </summary>
    /// <param name="serviceUrl">The service URL to create the client for.</param>
    private void UpdateDeploymentServiceClients(string serviceUrl)
    {
      // Comparing by ordinal string equality means a URL that differs only in case or a trailing
      // slash builds new clients.
      if (this.deploymentServiceUrl == serviceUrl)
      {
        return;
      }

      this.deploymentServiceUrl = serviceUrl;

      this.deploymentBrowseClient = this.asbClientFactory.CreateDeploymentBrowseClient(this.deploymentServiceUrl);

      this.deploymentOperateClient = this.asbClientFactory.CreateDeploymentOperateClient(this.deploymentServiceUrl);

      this.deploymentBrowseOperateClient = this.asbClientFactory.CreateDeploymentBrowseOperateClient(this.deploymentServiceUrl);
    }

    private void OnRepositoryAdded(object sender, RepositoryAddedEventArgs e)
    {
      e.Repository.GraphicChanged += OnGraphicChanged;
    }

    private void OnGraphicChanged(object sender, GalaxyChangedEventArgs e)
    {
      // Receiving an update notification means that the graphic probably contains something local, so it's database operations are likely to change.
      var repository = (IGalaxyRepository)sender;
      // The project is forced to uncompiled because the graphic may hold local items that change
      // its database operations.
      this.system.Value.MarkProjectsAsUncompiled(new[] { repository.Project }, forceMarkUncompiled: true);
      repository.UpdateLastModifiedTime();
    }
  }
}
