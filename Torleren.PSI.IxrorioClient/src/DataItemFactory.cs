using Microsoft.Extensions.Logging;
using IXRORIO.Model;
using IXRORIO.Provider;
using System;
using System.Collections.Concurrent;

namespace Torleren.PSI.IxrorioClient
{
    /// <summary>
    /// Concrete implementation of IDataItemFactory used to create
    /// <see cref="IDataItem"/>.
    /// </summary>
    public class DataItemFactory : IDataItemFactory
    {
        /// <summary>
        /// Shared by every item this factory creates; the factory does not own or dispose it.
        /// </summary>
        private readonly IRuntimeDataClient runtimeDataClient;

        private readonly ILogger logger;

        private readonly string className;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="client">Client instance.</param>
        /// <param name="loggerFactory">Logging factory.</param>
        public DataItemFactory(IRuntimeDataClient client, ILoggerFactory loggerFactory)
        {
            // Runtime type name, so a subclass logs under its own name in the trace messages.
            className = GetType().Name;

            logger = loggerFactory.CreateLogger<DataItemFactory>();

            runtimeDataClient = client;
        }

        /// <summary>
        /// Create an implementation of IDataItem for the specified item.
        /// </summary>
        /// <param name="itemIdentity">Information identifying at what provider the data item is to be
        /// created for. Populated ItemIdentity.item or
        /// Options.PopulatedProperties &amp; ItemIdentityProperties.Item required.
        /// Properties.TryGetValue[PopulatedProperties, (int)ItemIdentityProperties.Item]
        /// must contain the fully qualified item.</param>
        /// <returns>An implementation of IDataItem.</returns>
        public IDataItem CreateDataItem(ItemIdentity itemIdentity)
        {
            // Checked before tracing, since the trace call dereferences itemIdentity.
            if (itemIdentity == null)
            {
                throw new ArgumentNullException(nameof(itemIdentity));
            }
            
            logger.LogTrace("Enter - {0}.{1}()\nParameters:\nItemIdentity itemIdentity - \n{2}", className,
                nameof(CreateDataItem), itemIdentity.ToString());

            // Every item is created with WriteAllocated capability and bound to the same client,
            // whatever point is requested.
            IDataItem dataSourceTag = new DataItem(itemIdentity, WriteCapabilities.WriteAllocated, runtimeDataClient);

            logger.LogTrace("Exit - {0}.{1}()-Success",  className, nameof(CreateDataItem));

            return dataSourceTag;
        }
    }

    /// <summary>
    /// Carries one value with its timestamp and quality; the value is fixed at construction.
    /// </summary>
    public class DataSourceTagChangedEvent
    {
        public DataSourceTagChangedEvent(ValueTimestampQuality vtq)
        {
            Vtq = vtq;
        }

        public ValueTimestampQuality Vtq { get; }
    }
}
