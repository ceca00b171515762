/*
 * Builds runtime data providers and tracks each one in a dictionary keyed by the provider's Id.
 * Each provider gets its own runtime data client, item manager and subscription factory. A
 * provider removes its own entry through Remove when disposed, and Cleanup disposes every tracked
 * provider and empties the dictionary.
 */
namespace Torleren.PSI.IxrorioClient
{
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using IXRORIO.Provider;
    using System;
    using System.Collections.Concurrent;
    using System.Linq;

    /// <summary>
    /// A factory to construct runtime data provider.
    /// </summary>
    public class RuntimeDataProviderFactory : IRuntimeDataProviderFactory
    {
        private readonly IRuntimeDataClientFactory runtimeDataClientFactory;
        private readonly ILoggerFactory loggerFactory;
        private readonly ILogger logger;
        private readonly string className;

        /// <summary>
        /// A concurrent dictionary, so creating, removing and cleaning up providers need no extra
        /// lock here.
        /// </summary>
        private ConcurrentDictionary<Guid, IRuntimeDataProvider> RuntimeDataProviders { get; } = new ConcurrentDictionary<Guid, IRuntimeDataProvider>();

        /// <summary>
        /// Constructs the runtime data provider factory
        /// </summary>
        /// <param name="runtimeDataClientFactory"><see cref="IRuntimeDataClientFactory"/></param>
        /// <param name="loggerFactory">LoggerFactory</param>
        public RuntimeDataProviderFactory(IRuntimeDataClientFactory runtimeDataClientFactory, ILoggerFactory loggerFactory)
        {
            this.runtimeDataClientFactory = runtimeDataClientFactory ?? throw new ArgumentNullException(nameof(runtimeDataClientFactory));
            this.loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            this.logger = loggerFactory.CreateLogger<RuntimeDataProviderFactory>();
            this.className = this.GetType().Name;
        }

        /// <inheritdoc/>
        public void Cleanup()
        {
            // The values are copied to a list before the loop because each provider's Dispose
            // calls Remove on this same dictionary.
            foreach (var runtimeDataProvider in RuntimeDataProviders.Values.ToList())
            {
                this.logger.LogInformation("Disposing the runtimedata provider. Existing connections will be Closed. Please connect again.");
                runtimeDataProvider?.Dispose();
            }

            // Clear drops anything still left, such as entries added after the list was taken.
            RuntimeDataProviders.Clear();
        }

        /// <inheritdoc/>
        public void Remove(Guid id)
        {
            RuntimeDataProviders.TryRemove(id, out _);
        }

        /// <summary>
        /// <see cref="IRuntimeDataProviderFactory.CreateRuntimeDataProvider(IOptionsMonitor{RuntimeDataProviderOptions})"/>
        /// </summary>
        public IRuntimeDataProvider CreateRuntimeDataProvider(IOptionsMonitor<RuntimeDataProviderOptions> options)
        {
            this.logger.LogTrace("Enter - {0}.{1}()\n" + "Parameters:\nThis method has no parameters", this.className, "CreateRuntimeDataProvider");
            // One client per provider; the item manager, subscription factory and provider built
            // below all share it.
            var runtimeDataClient = this.runtimeDataClientFactory.CreateRuntimeDataClient();
            // Any failure while building the provider is logged as an error and rethrown.
            // The client created above is not disposed on that path.
            try
            {
                var itemManager = new InMemoryDataItemManager(new DataItemFactory(runtimeDataClient, this.loggerFactory));
                var subscriptionFactory = new SubscriptionFactory(runtimeDataClient, this.loggerFactory);              
                var rdp = new RuntimeDataProvider(itemManager, subscriptionFactory, this.loggerFactory.CreateLogger<DefaultRuntimeDataProvider>(), runtimeDataClient, options, this);
                // Registered by Id so Cleanup can dispose it; the provider receives this factory
                // and removes its own entry on Dispose.
                RuntimeDataProviders[rdp.Id] = rdp;
                return rdp;
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Exit - {0}.{1}()" + "-Failed.\n" + "Exception:\n{2} ", this.className, "CreateRuntimeDataProvider", ex);
                throw;
            }

            return null;
        }
    }
}
