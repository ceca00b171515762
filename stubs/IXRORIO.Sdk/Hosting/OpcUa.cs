// Stand-in for the IXRORIO OPC UA server SDK (IXRORIO.Provider.OpcUa): its options and AddOpcUaServer. The
// stand-in server takes its options as the real one does and listens on the endpoints' ports, accepting
// connections and closing them; it speaks no OPC UA.
namespace IXRORIO.Provider.OpcUa
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;

    public sealed class UaUserOptions
    {
        public IEnumerable<Uri> BaseAddresses { get; set; }

        public string ApplicationCertificateThumbprint { get; set; }

        /// <summary>
        /// Takes the endpoints from an OPC UA server configuration:
        /// .../OpcUaConfiguration/BaseAddresses/string elements.
        /// </summary>
        public void FromXElement(XElement element)
        {
            var addresses = element.DescendantsAndSelf("OpcUaConfiguration").Elements("BaseAddresses").Elements("string")
                .Select(e => Uri.TryCreate(e.Value.Trim(), UriKind.Absolute, out var uri) ? uri : null)
                .Where(u => u != null).ToArray();
            if (addresses.Length > 0)
            {
                BaseAddresses = addresses;
            }
        }
    }

    public sealed class UaApplicationOptions
    {
        public Uri ApplicationUri { get; set; }

        public string ApplicationName { get; set; }

        public string ProductName { get; set; }

        public Uri ProductUri { get; set; }

        public string[] AvailableLocaleIds { get; set; }
    }

    /// <summary>
    /// Maps logger categories to the component names of the ArchestrA log.
    /// </summary>
    public static class LoggerTraceListener
    {
        public static Func<string, string> ComponentConverter { get; } = category => category?.Split('.').LastOrDefault() ?? string.Empty;
    }

    public static class OpcUaServiceCollectionExtensions
    {
        /// <summary>
        /// Adds the OPC UA server; its user options are completed by configureUser (with the service
        /// instance name) and its application options by configureApplication when it starts.
        /// </summary>
        public static IServiceCollection AddOpcUaServer(this IServiceCollection services, Action<UaUserOptions, string> configureUser, Action<UaApplicationOptions> configureApplication)
        {
            services.AddSingleton<IHostedService>(provider => new OpcUaServerStandIn(
                configureUser, configureApplication, provider.GetService<IOptions<IxrorioOptions>>()?.Value, provider.GetRequiredService<ILoggerFactory>().CreateLogger<OpcUaServerStandIn>()));
            return services;
        }

        private sealed class OpcUaServerStandIn : IHostedService
        {
            private readonly Action<UaUserOptions, string> configureUser;
            private readonly Action<UaApplicationOptions> configureApplication;
            private readonly IxrorioOptions ixrorioOptions;
            private readonly ILogger logger;
            private readonly List<TcpListener> listeners = new List<TcpListener>();

            public OpcUaServerStandIn(Action<UaUserOptions, string> configureUser, Action<UaApplicationOptions> configureApplication, IxrorioOptions ixrorioOptions, ILogger logger)
            {
                this.configureUser = configureUser;
                this.configureApplication = configureApplication;
                this.ixrorioOptions = ixrorioOptions;
                this.logger = logger;
            }

            public Task StartAsync(CancellationToken cancellationToken)
            {
                var userOptions = new UaUserOptions();
                configureUser(userOptions, ixrorioOptions?.ServiceInstanceName);
                var applicationOptions = new UaApplicationOptions();
                configureApplication(applicationOptions);
                foreach (var address in userOptions.BaseAddresses ?? Enumerable.Empty<Uri>())
                {
                    var ip = address.IsLoopback || string.Equals(address.Host, "localhost", StringComparison.OrdinalIgnoreCase) ? IPAddress.Loopback : IPAddress.Parse(address.Host);
                    var listener = new TcpListener(ip, address.Port);
                    listener.Start();
                    listeners.Add(listener);
                    _ = AcceptAsync(listener);
                    logger.LogInformation("OPC UA server {0} listening on {1}", applicationOptions.ApplicationName, address);
                }

                return Task.CompletedTask;
            }

            public Task StopAsync(CancellationToken cancellationToken)
            {
                listeners.ForEach(l => l.Stop());
                return Task.CompletedTask;
            }

            private static async Task AcceptAsync(TcpListener listener)
            {
                try
                {
                    while (true)
                    {
                        using (await listener.AcceptTcpClientAsync().ConfigureAwait(false))
                        {
                        }
                    }
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                }
            }
        }
    }
}
