// Stand-in for the IXRORIO hosting SDK: self-managed service options, endpoint definitions and their discovery
// announcement, proxy support, the runtime-data (v4) and browse (v5) service registration, and the ArchestrA
// logger. The real SDK serves the providers over gRPC and announces endpoints to its discovery service; this
// stand-in registers them and logs what it would announce.
namespace IXRORIO.Provider
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using IXRORIO.Configuration.Abstractions;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.HttpOverrides;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;

    public sealed class IxrorioOptions
    {
        public string ServiceInstanceName { get; set; }
    }

    /// <summary>A qualified service name: the local name and its namespace.</summary>
    public sealed class IxrorioQualifiedName
    {
        public IxrorioQualifiedName(string name, string namespaceName)
        {
            Name = name;
            Namespace = namespaceName;
        }

        public string Name { get; }

        public string Namespace { get; }

        public override string ToString() => Namespace + "/" + Name;
    }

    /// <summary>A web endpoint that the service announces: its name, tags, address and the addresses a client may use.</summary>
    public sealed class WebEndpointDefinition
    {
        public WebEndpointDefinition(IxrorioQualifiedName name, IEnumerable<string> tags, Uri address, Func<IServiceProvider, IEnumerable<Uri>> clientAddresses)
        {
            Name = name;
            Tags = tags;
            Address = address;
            ClientAddresses = clientAddresses;
        }

        public IxrorioQualifiedName Name { get; }

        public IEnumerable<string> Tags { get; }

        public Uri Address { get; }

        public Func<IServiceProvider, IEnumerable<Uri>> ClientAddresses { get; }
    }

    /// <summary>A service the host offers at an ASB address (runtime data v4, browse v5).</summary>
    public sealed class IxrorioServiceRegistration
    {
        public IxrorioServiceRegistration(string service, string asbUri)
        {
            Service = service;
            AsbUri = asbUri;
        }

        public string Service { get; }

        public string AsbUri { get; }
    }

    public sealed class DiscoveryAnnouncement
    {
        public bool WebEndpoints { get; set; }
    }

    public static class IxrorioServiceCollectionExtensions
    {
        public static IServiceCollection AddIxrorioSelfManaged(this IServiceCollection services, Action<IxrorioOptions> configure)
        {
            services.Configure(configure);
            services.AddAuthentication();
            return services;
        }

        public static IServiceCollection ConfigureRuntimeDataProvider(this IServiceCollection services, IConfiguration configuration)
        {
            return services.Configure<RuntimeDataProviderOptions>(configuration);
        }

        public static IServiceCollection AddEndpointDefinition(this IServiceCollection services, WebEndpointDefinition definition)
        {
            return services.AddSingleton(definition);
        }

        public static IServiceCollection AddDiscoveryAnnouncement(this IServiceCollection services)
        {
            return services.AddSingleton(new DiscoveryAnnouncement());
        }

        public static IServiceCollection AddWebEndpointDiscoveryAnnouncement(this IServiceCollection services)
        {
            return services.AddSingleton(new DiscoveryAnnouncement { WebEndpoints = true });
        }

        public static IWebHostBuilder AddIxrorioProxySupport(this IWebHostBuilder builder)
        {
            return builder.ConfigureServices(services => services.Configure<ForwardedHeadersOptions>(o => o.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto));
        }

        /// <summary>Announces the registered services and web endpoints (here: logs them).</summary>
        public static IServiceProvider UseIxrorio(this IServiceProvider services)
        {
            var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("IXRORIO");
            bool announceWeb = false;
            foreach (var announcement in services.GetServices<DiscoveryAnnouncement>())
            {
                announceWeb |= announcement.WebEndpoints;
            }

            foreach (var registration in services.GetServices<IxrorioServiceRegistration>())
            {
                logger.LogInformation("Service {0} at {1}", registration.Service, registration.AsbUri);
            }

            foreach (var definition in services.GetServices<WebEndpointDefinition>())
            {
                if (announceWeb)
                {
                    logger.LogInformation("Web endpoint {0} at {1}", definition.Name, string.Join(", ", definition.ClientAddresses(services)));
                }
            }

            return services;
        }

        /// <summary>Logs to the ArchestrA log; the component of an entry is its category converted.</summary>
        public static ILoggerFactory AddArchestra(this ILoggerFactory factory, Func<string, string> componentConverter)
        {
            factory.AddProvider(new ArchestraLoggerProvider(componentConverter));
            return factory;
        }

        /// <summary>Writes "level component: message" lines to standard error.</summary>
        private sealed class ArchestraLoggerProvider : ILoggerProvider
        {
            private readonly Func<string, string> componentConverter;

            public ArchestraLoggerProvider(Func<string, string> componentConverter)
            {
                this.componentConverter = componentConverter;
            }

            public ILogger CreateLogger(string categoryName) => new ArchestraLogger(componentConverter?.Invoke(categoryName) ?? categoryName);

            public void Dispose()
            {
            }

            private sealed class ArchestraLogger : ILogger
            {
                private readonly string component;

                public ArchestraLogger(string component)
                {
                    this.component = component;
                }

                public IDisposable BeginScope<TState>(TState state) => null;

                public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

                public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
                {
                    if (IsEnabled(logLevel))
                    {
                        Console.Error.WriteLine(logLevel + " " + component + ": " + formatter(state, exception));
                    }
                }
            }
        }
    }
}

namespace IXRORIO.Configuration.Abstractions
{
    using System;
    using System.IO;
    using System.Linq;

    public static class MachineSecurityConfigurationExtensions
    {
        extension(MachineSecurityConfiguration configuration)
        {
            /// <summary>
            /// The OPC UA server certificate's thumbprint: OpcUaServerCertificateThumbprint in the machine
            /// configuration file that ConfigurationProvider reads.
            /// </summary>
            public string OpcUaServerCertificateThumbprint
            {
                get
                {
                    var path = Environment.GetEnvironmentVariable("IXRORIO_CONFIGURATION")
                        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXRORIO", "Machine.config");
                    return File.Exists(path)
                        ? File.ReadAllLines(path).Select(l => l.Split('=', 2)).Where(p => p.Length == 2 && p[0].Trim().Equals("OpcUaServerCertificateThumbprint", StringComparison.OrdinalIgnoreCase)).Select(p => p[1].Trim()).FirstOrDefault()
                        : null;
                }
            }
        }
    }
}
