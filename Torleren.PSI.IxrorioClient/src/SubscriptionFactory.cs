/*
 * Creates subscriptions for the provider. Item subscriptions become SubscribedItem objects that
 * attach to the runtime data client held by this factory. Whole subscriptions are
 * DefaultDataSubscription objects that are given this factory. Each call logs its entry at trace
 * level.
 */
namespace Torleren.PSI.IxrorioClient
{
    using IXRORIO.Model;
    using IXRORIO.Provider;
    using Microsoft.Extensions.Logging;
    using Extensions;

    /// <summary>
    /// A factory to create a new subscription.
    /// </summary>
    public class SubscriptionFactory : IDataSubscriptionFactory
    {
        private readonly IRuntimeDataClient runtimeDataClient;
        private readonly ILoggerFactory loggerFactory;
        private readonly ILogger<SubscriptionFactory> logger;
        private readonly string className;

        /// <summary>
        /// The constructor to construct the class.
        /// </summary>
        /// <param name="client"><see cref="IRuntimeDataClient"/></param>
        /// <param name="loggerFactory">LoggerFactory.</param>
        public SubscriptionFactory(IRuntimeDataClient client, ILoggerFactory loggerFactory)
        {
            this.className = this.GetType().Name;
            // Stored without a null check; every SubscribedItem created here uses this same
            // client.
            this.runtimeDataClient = client;
            this.loggerFactory = loggerFactory;
            this.logger = loggerFactory.CreateLogger<SubscriptionFactory>();
        }

        /// <inheritdoc/>
        public IDataSubscribedItem CreateItemSubscription(IDataItem item, MonitoredItem monitoredItem)
        {
            // The monitored item is rendered with AsString only when it is not null.
            this.logger.LogTrace("Enter - {0}.{1}()\n" + "Parameters:\nIDataItem item- {2} \nMonitoredItem monitoredItem- {3} ", this.className, "CreateItemSubscription", item, monitoredItem?.AsString());

            // Create PSI subcription(based on PSI)
            return new SubscribedItem(item, monitoredItem, this.runtimeDataClient);
        }

        /// <summary>
        /// <see cref="IDataSubscriptionFactory.CreateSubscription"/>
        /// </summary>
        public IDataSubscription CreateSubscription(DataSubscriptionOptions options)
        {
            // The options are rendered with AsString only when they are not null.
            this.logger.LogTrace("Enter - {0}.{1}()\n" + "Parameters:\nDataSubscriptionOptions Options- {2} ", this.className, "CreateSubscription", options?.AsString());

            // Create PSI subcription(based on PSI)
            return new DefaultDataSubscription(options, this, this.loggerFactory.CreateLogger<DefaultDataSubscription>());
        }
    }
}
