namespace Torleren.PSI.IxrorioClient
{

    using System;
    using System.Collections.Concurrent;
    using System.Linq;

    using Torleren.PSI.IxrorioClient;

    using Microsoft.Extensions.Logging;

    using IXRORIO.Provider;

    /// <summary>
    /// Creates <see cref="BrowseProvider"/>s.
    /// </summary>
    public class BrowseProviderFactory : IBrowseProviderFactory
    {
        /// <summary>
        /// The factory for the browse client.
        /// </summary>
        readonly IBrowseClientFactory browseClientFactory;

        /// <summary>
        /// The factory for creating loggers.
        /// </summary>
        private readonly ILoggerFactory loggerFactory;

        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Service options.
        /// </summary>
        private readonly UaBrowseOptions browseOptions;

        /// <summary>
        /// The thread safe collection of browse providers.
        /// </summary>
        private ConcurrentDictionary<Guid, IBrowseProvider> BrowseProviders { get; } = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="BrowseProviderFactory"/> class.
        /// </summary>
        /// <param name="browseClientFactory">The factory object for the browse client.</param>
        /// <param name="loggerFactory">The logger factory object.</param>
        /// <param name="browseOptionsAction">The browse options.</param>
        public BrowseProviderFactory(IBrowseClientFactory browseClientFactory, ILoggerFactory loggerFactory, Action<UaBrowseOptions, string> browseOptionsAction)
        {
            // All three dependencies are checked before anything is created, so a failed
            // construction never leaves a half-built factory.
            this.browseClientFactory = browseClientFactory ?? throw new ArgumentNullException(nameof(browseClientFactory));
            this.loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            if (browseOptionsAction is null)
            {
                throw new ArgumentNullException(nameof(browseOptionsAction));
            }

            logger = this.loggerFactory.CreateLogger<BrowseProviderFactory>();
            this.browseOptions = new UaBrowseOptions();
            // The options are built once here and the same instance is handed to every provider
            // this factory creates, so a later change to it is seen by all of them.
            browseOptionsAction(this.browseOptions, null);
        }

        /// <inheritdoc/>
        public void Cleanup()
        {
            // The values are copied to a list first, so the loop does not run over the live
            // collection while providers are being disposed.
            foreach (var provider in this.BrowseProviders.Values.ToList())
            {
                logger.LogInformation("Disposing the browse provider. Existing connections will be Closed. Please connect again.");
                provider.Dispose();
            }

            // The collection is cleared only after every provider has been disposed, so a provider
            // whose disposal throws stays tracked.
            this.BrowseProviders.Clear();
        }

        /// <inheritdoc/>
        public void Remove(Guid id)
        {
            // Removing an unknown or already removed id does nothing and does not throw.
            this.BrowseProviders.TryRemove(id, out _);
        }

        /// <inheritdoc/>
        public IBrowseProvider CreateBrowseProvider()
        {
            // Each provider gets its own browse client and is given this factory, so it can remove
            // itself from the collection by its id.
            var provider = new BrowseProvider(this.browseClientFactory.CreateBrowseClient(), this.loggerFactory.CreateLogger<BrowseProvider>(), this.browseOptions, this);
            // The provider is tracked before it is returned, so Cleanup disposes it even if the
            // caller never does.
            this.BrowseProviders[provider.Id] = provider;
            return provider;
        }
    }
}
