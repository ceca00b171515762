/*
 * Hosts the connectivity server as a Kestrel web host that runs either as a console process or as
 * a Windows service. Main sets up logging and then builds the host. The host's service
 * registrations wire up the PSI clients and factories, the runtime-data and browse providers, and
 * the discovery announcements. When a valid OPC UA configuration file is found, they also add an
 * OPC UA server. The file's path is located once through the executable's config file and captured
 * by the option callbacks, which read the same XML for browse and user options.
 * ConnectivityService itself only logs start and stop around the base service behaviour.
 */
namespace Torleren.Connectivity.Server
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.ServiceProcess;
    using System.Xml.Linq;
    using System.Xml.XPath;

    using Torleren.Platform.Logging;
    using Torleren.PSI.PsiConfig;
    using Torleren.PSI.IxrorioClient;
    using Torleren.PSI.IxrorioClient.Extensions;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting.WindowsServices;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Connections;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using IXRORIO.Configuration.Abstractions;
    using IXRORIO.Model;
    using IXRORIO.Provider;
    using IXRORIO.Provider.OpcUa;
    using IXRORIO.Provider.RuntimeDataV4;
    using IXRORIO.Provider.BrowseV5;
    using Microsoft.Extensions.Hosting;
    using System.Diagnostics;
    using System.Threading;
    using Configuration;
    using System.Reflection;

    public class ConnectivityService : WebHostService
    {
        /// <summary>
        /// Created from the logger factory in Main, whose using block stays open for the whole
        /// ServiceBase.Run call, so the factory outlives the service instance.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the ConnectivityService.
        /// </summary>
        /// <param name="host">A host of the service.</param>
        /// <param name="logger">Logger instance.</param>
        private ConnectivityService(IWebHost host, ILogger logger)
            : base(host)
        {
            // The constructor is private, so the only instance is the one Main creates after the
            // host has been built.
            this.logger = logger;
        }

        /// <inherticdoc/>
        protected override void OnStarted()
        {
            logger.LogInformation("Connectivity Server service is started");
            base.OnStarted();
        }

        /// <inherticdoc/>
        protected override void OnStopping()
        {
            logger.LogInformation("Connectivity Server service is stopped");
            base.OnStopping();
        }

        /// <summary>
        /// This check is used to check if there is existing instance already running, If yes then new instance, will wait for the older process to exit then start new service.
        /// </summary>
        /// <param name="logger">Logger instance.</param>
        private static void CheckAnotherInstanceExists(ILogger logger)
        {
            logger.LogTrace("Enter - {0}", nameof(CheckAnotherInstanceExists));
            // Starts as true so the loop body runs at least once.
            bool shouldWait = true;
            Process currentProcess = Process.GetCurrentProcess();
            logger.LogTrace("Checking if there is previous instance of connectivity server is still running");
            while (shouldWait)
            {
                shouldWait = false;
                // GetProcessesByName includes this process, so a count of exactly 1 means no other
                // same-named instance remains. For example, while an older instance is still
                // exiting the count is 2, so the loop sleeps 50 ms and polls again. There is no
                // timeout, so the wait lasts as long as another same-named process exists.
                if (Process.GetProcessesByName(currentProcess.ProcessName).Length != 1)
                {
                    shouldWait = true;
                    Thread.Sleep(50);
                }
            }

            logger.LogTrace("Exit - {0}", nameof(CheckAnotherInstanceExists));
        }

        /// <summary>
        /// The main entry point.
        /// </summary>
        /// <param name="args">The arguments for Main method</param>
        /// <returns>A number value.</returns>
        private static int Main(string[] args)
        {
            // Platform logging options passed to AddPlatform below, with severity filtering in
            // include mode and category filtering in exclude mode.
            var logOptions = new LogOptions()
            {
                CategoryFilterMode = FilterMode.Exclude,
                SeverityFilterMode = FilterMode.Include,
                SeverityFilter = 3,
                Priority = 0,
                Enabled = true,
            };

            // The log directory is the Logs folder under the AppSettingsFilePath setting of this
            // process's own config file. The key must be present, because Path.Combine throws on
            // null and this line runs before the try block.
            AppDomain.CurrentDomain.SetData("TorlerenLog", Path.Combine(System.Configuration.ConfigurationManager.AppSettings["AppSettingsFilePath"], "Logs"));
            AppDomain.CurrentDomain.SetData("RunModeString", "ConnectivityServer");

            // Ensure logging is on from the lowest level to support various logging configuration changes during runtime.
            using (var loggerFactory = new LoggerFactory().AddArchestra(IXRORIO.Provider.OpcUa.LoggerTraceListener.ComponentConverter).AddPlatform(logOptions))
            {
                // This single logger is passed to the security check, the instance check and the
                // service, so all of them log under the WebHostService category.
                var logger = loggerFactory.CreateLogger<WebHostService>();

                // Check if application was executed in interactive mode.
                bool interactive = Debugger.IsAttached || args.Contains("--debug");
                // This call runs before the try, so any exception from it is not handled by the
                // catch below.
                AigWebServerConfig.CreateAigWebServerConfigXml(logger);
                try
                {
#pragma warning disable CA1416 // Validate platform compatibility
                    // CA1416 is suppressed from here to the return because the hosting and service
                    // APIs used below are Windows-only.
                    var builder = new WebHostBuilder();
                    builder.UseKestrel()
                                          .ConfigureAppConfiguration((hostingContext, configBuilder) =>
                                          {
                                              // appsettings.json is optional and reloaded on
                                              // change. It supplies the PlatformSessionOptions and
                                              // RuntimeDataProviderOptions sections bound below.
                                              configBuilder.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
                                          })
                                          .ConfigureLogging(loggingBuilder =>
                                          {
                                          })
                                          .ConfigureServices((hostingContext, services) =>
                                          {
                                              // Add our own ProjectConfiguration implementation
                                              services.AddSingleton<IProjectConfiguration, ProjectConfiguration>();

                                              // Add our own PsiClientHelper implementation
                                              services.AddTransient<Torleren.PSI.IxrorioClient.Helper.IPsiClientHelper, Torleren.PSI.IxrorioClient.Helper.PsiClientHelper>();

                                              // Register the custom provider
                                              services.AddSingleton<Torleren.Platform.Transport.ISecureStreamConfigurationProvider, Torleren.PSI.IxrorioClient.SecureStreamConfigurationProvider>();

                                              // The PSI clients are transient, so each resolution
                                              // gets a new instance, while the factories
                                              // registered next to them are singletons.
                                              services.AddTransient<IPsiClient, PsiClient>();
                                              services.AddTransient<IRuntimeDataClient, RuntimeDataClient>();
                                              services.AddTransient<IBrowseClient, BrowseClient>();
                                              services.AddSingleton<IPsiClientFactory, PsiClientFactory>();
                                              // Bound from the configuration section of the same
                                              // name; a missing section leaves the options at
                                              // their defaults.
                                              services.Configure<PlatformSessionOptions>(hostingContext.Configuration.GetSection(nameof(PlatformSessionOptions)));
                                              services.AddSingleton<IRuntimeDataClientFactory, RuntimeDataClientFactory>();
                                              services.AddSingleton<IBrowseClientFactory, BrowseClientFactory>();
                                              services.AddSingleton<IRuntimeDataProviderFactory, RuntimeDataProviderFactory>();
                                              services.AddSingleton<IBrowseProviderFactory, BrowseProviderFactory>();
                                              // Each scope gets a provider built by the singleton
                                              // factory from the monitored
                                              // RuntimeDataProviderOptions. The cast to the
                                              // concrete type throws InvalidCastException if the
                                              // factory returns a different implementation.
                                              services.AddScoped<IRuntimeDataProvider, RuntimeDataProvider>(provider => (RuntimeDataProvider)provider.GetRequiredService<IRuntimeDataProviderFactory>().CreateRuntimeDataProvider(provider.GetRequiredService<IOptionsMonitor<RuntimeDataProviderOptions>>()));
                                              services.ConfigureRuntimeDataProvider(hostingContext.Configuration.GetSection(nameof(RuntimeDataProviderOptions)));
                                              services.AddScoped<IBrowseProvider, BrowseProvider>(provider => (BrowseProvider)provider.GetRequiredService<IBrowseProviderFactory>().CreateBrowseProvider());
                                              services.AddSingleton<IAnonymousIdentityAuthenticationProvider, Torleren.PSI.IxrorioClient.AnonymousIdentityAuthenticationProvider>();
                                              services.AddSingleton<IUserIdentityAuthenticationProvider, AimUserIdentityAuthenticationProvider>();

                                              services.AddIxrorioSelfManaged(options =>
                                              {
                                                  options.ServiceInstanceName = "PlantSCADAConnectivityServer";
                                              });

                                              services.AddRuntimeDataV4("archestra://asb/domainname/scada");
                                              services.AddBrowseV5("archestra://asb/domainname/scada");

                                              // Located once while services are configured, and
                                              // captured by the lambdas below. It is null when the
                                              // exe config lacks the install-directory setting or
                                              // the OPC UA file does not exist there.
                                              var opcUaConfigPath = OpcUaServerConfigPath();
                                              // Registered unconditionally; with no config path
                                              // the callback leaves the browse options untouched.
                                              services.AddSingleton<Action<UaBrowseOptions, string>>((bo, _) =>
                                              {
                                                  if (!string.IsNullOrEmpty(opcUaConfigPath))
                                                  {
                                                      BrowseOptionsWithConfigPath(bo, opcUaConfigPath);
                                                  }
                                              });

                                              // The OPC UA server is added only when the file
                                              // exists and its two security flags agree. Otherwise
                                              // the rest of the host still starts, just without
                                              // it.
                                              if (!string.IsNullOrEmpty(opcUaConfigPath) && IsValidSecurityOptions(opcUaConfigPath, logger))
                                              {
                                                  services.AddOpcUaServer((uo, _) => UserOptionsWithConfigPath(uo, opcUaConfigPath), ApplicationOptions);
                                              }

                                              // This callback runs during builder.Build, inside
                                              // the try. If the server URL setting is missing, the
                                              // Uri constructor throws and the exception reaches
                                              // the catch below.
                                              Uri address = new Uri(builder.GetSetting(WebHostDefaults.ServerUrlsKey));
                                              // Advertises the server URL under the project
                                              // configuration qualified name; the resolver always
                                              // returns that same single address.
                                              var endpointDefinition = new WebEndpointDefinition(
                                                  new IxrorioQualifiedName(
                                                      nameof(Torleren.PSI.IxrorioClient.IServerConfiguration), "melnovo.plantscada.projectConfiguration"),
                                                  System.Linq.Enumerable.Empty<string>(),
                                                  address,
                                                  _ => new[] { address });

                                              services.AddEndpointDefinition(endpointDefinition);

                                              services.AddDiscoveryAnnouncement();
                                              services.AddWebEndpointDiscoveryAnnouncement();

                                              // Endpoint routing must be turned off for app.UseMvc
                                              // to be accepted in the Configure step below.
                                              services.AddMvc(options => options.EnableEndpointRouting = false);
                                          })
                                          .Configure(app =>
                                          {
                                              // UseMvc comes first, so attribute-routed
                                              // controllers such as the project configuration API
                                              // are served by MVC. Other requests pass on through
                                              // routing, authentication and authorization to the
                                              // gRPC-Web endpoints. UseRouting has to precede the
                                              // auth middleware and UseEndpoints so the selected
                                              // endpoint is known to them.
                                              app.UseMvc()
                                                 .UseRouting()
                                                 .UseAuthentication()
                                                 .UseAuthorization()
                                                 .UseGrpcWeb()
                                                 .UseEndpoints(configure =>
                                                 {
                                                     configure.MapRuntimeDataV4();
                                                     configure.MapBrowseV5();
                                                 });
                                          })
                                          .AddIxrorioProxySupport();

                    var host = builder.Build();

                    // Initialize IXRORIO and let injectables opt in to get called!
                    host.Services.UseIxrorio();

                    // In interactive mode, ReadLine returns when Enter is pressed. After that,
                    // WaitForShutdown blocks until the host receives a shutdown signal such as
                    // Ctrl-C.
                    if (interactive)
                    {
                        Console.WriteLine("Starting Connectivity Server as interactive process");
                        host.Start();
                        Console.WriteLine("\nConnectivity Server is running. Press <Ctrl-C> to terminate....");
                        Console.ReadLine();
                        host.WaitForShutdown();
                    }
                    else
                    {
                        // Service mode first waits for any older same-named process to exit.
                        // ServiceBase.Run then blocks until the service stops, after which the
                        // using disposes the service.
                        CheckAnotherInstanceExists(logger);
                        logger.LogInformation("Starting Connectivity Server as Windows Service");
                        using (var service = new ConnectivityService(host, logger))
                        {
                            ServiceBase.Run(service);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Interactive runs echo the message and the first inner message and wait for
                    // Enter so the output stays readable; both modes then log the error.
                    if (interactive)
                    {
                        Console.WriteLine("Exception: " + exception.Message);
                        if (exception.InnerException != null)
                        {
                            Console.WriteLine(exception.InnerException.Message);
                        }

                        Console.WriteLine("\nPress Enter to terminate...");
                        Console.ReadLine();
                    }

                    logger.LogError("Unable to start Connectivity Server: {0}", exception.Message);
                }

                // 0 is returned both after a normal stop and after a logged startup failure.
                return 0;
#pragma warning restore CA1416 // Validate platform compatibility
            }
        }

        private static bool IsValidSecurityOptions(string configPath, ILogger logger)
        {
            if (string.IsNullOrEmpty(configPath))
            {
                return false;
            }

            try
            {
                var doc = XDocument.Load(configPath);

                var opcAddNoneSecurityPolicyEnabledParamNode = doc?.XPathSelectElement("/ServiceConfiguration/CustomData/OpcUaConfiguration/NoneSecurityPolicyEnabled");
                var opcAddBasic256Sha256SecurityPolicyEnabledParamNode = doc?.XPathSelectElement("/ServiceConfiguration/CustomData/OpcUaConfiguration/Basic256Sha256SecurityPolicyEnabled");

                // If either element is missing, the check fails before any value is compared.
                if (opcAddNoneSecurityPolicyEnabledParamNode == null || opcAddBasic256Sha256SecurityPolicyEnabledParamNode == null)
                {
                    logger.LogError($"Unable to determine OPCUA security settings. OPCUA Server not started");
                    return false;
                }

                bool isNoneSecurityPolicyDisabled = string.Equals(opcAddNoneSecurityPolicyEnabledParamNode.Value, "false", StringComparison.OrdinalIgnoreCase);
                bool isBasic256Sha256SecurityPolicyEnabled = string.Equals(opcAddBasic256Sha256SecurityPolicyEnabledParamNode.Value, "true", StringComparison.OrdinalIgnoreCase);
                // The result is valid only when both flags agree, and the comparisons ignore case.
                // For example, None "false" with Basic256Sha256 "true" gives true == true, so it
                // is valid. None "false" with Basic256Sha256 "false" gives true == false, so it is
                // invalid and the first message is logged. Any None value other than "false"
                // counts as not disabled.
                bool isValid = isNoneSecurityPolicyDisabled == isBasic256Sha256SecurityPolicyEnabled;
                if (!isValid)
                {
                    if (isNoneSecurityPolicyDisabled)
                    {
                        logger.LogError($"SHA-256 must be set when OPCUA encryption enabled. OPCUA Server not started");
                    }
                    if (isBasic256Sha256SecurityPolicyEnabled)
                    {
                        logger.LogError($"OPCUA encryption must be enabled when SHA-256 is set. OPCUA Server not started");
                    }
                }
                return isValid;
            }
            catch (Exception ex) when (ex is ArgumentNullException || ex is System.Xml.XmlException || ex is InvalidOperationException)
            {
                // Only XML, null-argument and invalid-operation errors become a false result;
                // other exception types, such as I/O errors from Load, are not caught here.
                logger.LogError($"Invalid OPC UA server configuration. Error: {ex}. OPCUA Server not started");
                return false;
            }
        }

        private static void UserOptionsWithConfigPath(UaUserOptions uo, string configPath)
        {
            try
            {

                // The document is reparsed from its text into an XElement for the root element,
                // which FromXElement reads. A parse error is only written to the console, and the
                // method carries on with whatever options were already set, so the default address
                // below still applies.
                var doc = XDocument.Load(configPath);
                XElement xmlEle = XElement.Parse(doc.ToString());

                uo.FromXElement(xmlEle);

            }
            catch (Exception ex) when (ex is ArgumentNullException || ex is System.Xml.XmlException || ex is InvalidOperationException)
            {
                Console.WriteLine($"Error: {ex}");
            }

            if (uo.BaseAddresses == null || !uo.BaseAddresses.Any())
            {
                // Add default OPCUA Binding port, if binding port are not configured in configuration.
                uo.BaseAddresses = new Uri[] { new Uri("opc.tcp://localhost:48032") };
            }

            // The thumbprint always comes from the machine security configuration and replaces any
            // value FromXElement produced; the provider is disposed when the method ends.
            using var c = new IXRORIO.Configuration.Abstractions.ConfigurationProvider();
            var thumbPrint = c.MachineSecurityConfiguration.OpcUaServerCertificateThumbprint;
            // A blank thumbprint makes this options callback throw ConfigurationErrorsException.
            if (string.IsNullOrWhiteSpace(thumbPrint))
            {
                throw new ConfigurationErrorsException("Error: OPC UA ApplicationCertificateThumbprint is null or empty.");
            }

            uo.ApplicationCertificateThumbprint = thumbPrint;
        }

        private static void ApplicationOptions(UaApplicationOptions ao)
        {
            // The application URI is the machine name behind a urn prefix, for example HOST01
            // gives urn:HOST01. It therefore differs per machine, while the other identity values
            // are fixed.
            ao.ApplicationUri = new Uri("urn:" + global::System.Environment.MachineName);
            ao.ApplicationName = "PlantSCADAOPCUAService@localhost";
            ao.ProductName = "PlantSCADA OPC UA";
            ao.ProductUri = new Uri("urn:PlantSCADA:OPCUAService");
            ao.AvailableLocaleIds = new string[] { "en-US", "fr-CA", "de-DE" };
        }

        private static string OpcUaServerConfigPath()
        {
            // The executable's config path is the entry assembly location plus .config, for
            // example C:\App\Server.dll gives C:\App\Server.dll.config. The locator reads the
            // install directory from that file.
            return OpcuaConfigFileLocator.LocateConfigPath(Assembly.GetEntryAssembly().Location + ".config");
        }

        private static void BrowseOptionsWithConfigPath(UaBrowseOptions bo, string configPath)
        {
            try
            {

                // Same parse as for the user options. On an XML error the browse options keep
                // their previous values and the error goes only to the console.
                var doc = XDocument.Load(configPath);
                XElement xmlEle = XElement.Parse(doc.ToString());

                bo.FromXElement(xmlEle);

            }
            catch (Exception ex) when (ex is ArgumentNullException || ex is System.Xml.XmlException || ex is InvalidOperationException)
            {
                Console.WriteLine($"Error: {ex}");
            }
        }
    }
}
