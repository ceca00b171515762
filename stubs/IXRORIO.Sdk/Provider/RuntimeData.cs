// Stand-in for the IXRORIO provider SDK: the base classes a runtime-data provider builds on (items,
// item manager, subscriptions) and its options.
namespace IXRORIO.Provider
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using IXRORIO.Model;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;

    public sealed class RuntimeDataProviderOptions
    {
        public int MaxSubscriptions { get; set; } = 100;

        public int MaxQueueSize { get; set; } = 1000;
    }

    public abstract class DataItemBase : IDataItem
    {
        private static long lastId;

        protected DataItemBase(ItemIdentity itemIdentity, WriteCapabilities writeCapabilities)
        {
            Identity = itemIdentity ?? throw new ArgumentNullException(nameof(itemIdentity));
            WriteCapabilities = writeCapabilities;
            Id = (ulong)Interlocked.Increment(ref lastId);
        }

        public ulong Id { get; }

        public string Name => Identity.Name;

        public ItemIdentity Identity { get; }

        public WriteCapabilities WriteCapabilities { get; }

        public int RegistrationReferenceCount { get; set; }

        public int SubscriptionReferenceCount { get; set; }

        public abstract Task<ValueTimestampQuality> ReadAsync();

        public abstract Task<ItemStatus> WriteAsync(WriteValue value, WriteContext context);

        public abstract Task<bool> SubscribeAsync(TimeSpan sampleInterval, TimeSpan timeDeadband, double valueDeadband, bool activeState);

        public abstract Task<bool> UnsubscribeAsync();
    }

    public abstract class DataSubscribedItemBase : IDataSubscribedItem
    {
        protected DataSubscribedItemBase(IDataItem item, MonitoredItem monitoredItem)
        {
            Item = item ?? throw new ArgumentNullException(nameof(item));
            MonitoredItem = monitoredItem ?? throw new ArgumentNullException(nameof(monitoredItem));
        }

        public event EventHandler<MonitoredItemChangedEventArgs> ValueChanged;

        public IDataItem Item { get; }

        public MonitoredItem MonitoredItem { get; }

        public abstract void Attach();

        public abstract void Detach();

        protected void OnValueChanged(MonitoredItemChangedEventArgs args)
        {
            ValueChanged?.Invoke(this, args);
        }
    }

    /// <summary>
    /// Keeps each registered item once, counting its registrations.
    /// </summary>
    public class InMemoryDataItemManager : IDataItemManager
    {
        private readonly IDataItemFactory factory;
        private readonly ConcurrentDictionary<ItemIdentity, IDataItem> items = new ConcurrentDictionary<ItemIdentity, IDataItem>();

        public InMemoryDataItemManager(IDataItemFactory factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public Task<IDataItem> GetItemAsync(ItemIdentity identity)
        {
            items.TryGetValue(identity, out var item);
            return Task.FromResult(item);
        }

        public Task<IDataItem> RegisterItemAsync(ItemIdentity identity)
        {
            var item = items.GetOrAdd(identity, factory.CreateDataItem);
            lock (item)
            {
                item.RegistrationReferenceCount++;
            }

            return Task.FromResult(item);
        }
    }

    /// <summary>
    /// A subscription: the items it monitors and the changes queued for the next publish (the
    /// oldest are dropped beyond MaxQueueSize).
    /// </summary>
    public class DefaultDataSubscription : IDataSubscription
    {
        private readonly DataSubscriptionOptions options;
        private readonly IDataSubscriptionFactory factory;
        private readonly ILogger logger;
        private readonly ConcurrentDictionary<ItemIdentity, IDataSubscribedItem> subscribed = new ConcurrentDictionary<ItemIdentity, IDataSubscribedItem>();
        private readonly Queue<MonitoredItemChangedEventArgs> changes = new Queue<MonitoredItemChangedEventArgs>();

        public DefaultDataSubscription(DataSubscriptionOptions options, IDataSubscriptionFactory factory, ILogger logger)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
            this.logger = logger;
        }

        public ulong SubscriptionId => options.SubscriptionId;

        public async Task<bool> AddItemAsync(IDataItem item, MonitoredItem monitoredItem)
        {
            if (subscribed.Count >= options.MaxItemsPerSubscription || subscribed.ContainsKey(item.Identity))
            {
                return false;
            }

            var interval = monitoredItem.SampleInterval < options.MinSamplingInterval ? options.MinSamplingInterval : monitoredItem.SampleInterval;
            if (!await item.SubscribeAsync(interval, TimeSpan.Zero, 0, true).ConfigureAwait(false))
            {
                return false;
            }

            item.SubscriptionReferenceCount++;
            var subscribedItem = factory.CreateItemSubscription(item, monitoredItem);
            subscribedItem.ValueChanged += OnValueChanged;
            subscribed[item.Identity] = subscribedItem;
            subscribedItem.Attach();
            return true;
        }

        public async Task<bool> RemoveItemAsync(ItemIdentity identity)
        {
            if (!subscribed.TryRemove(identity, out var subscribedItem))
            {
                return false;
            }

            subscribedItem.Detach();
            subscribedItem.ValueChanged -= OnValueChanged;
            var result = await subscribedItem.Item.UnsubscribeAsync().ConfigureAwait(false);
            subscribedItem.Item.SubscriptionReferenceCount--;
            return result;
        }

        public IList<MonitoredItemChangedEventArgs> Publish()
        {
            lock (changes)
            {
                var published = new List<MonitoredItemChangedEventArgs>();
                while (changes.Count > 0 && published.Count < options.MaxUpdatesPerPublish)
                {
                    published.Add(changes.Dequeue());
                }

                return published;
            }
        }

        public void Dispose()
        {
            foreach (var identity in subscribed.Keys.ToList())
            {
                RemoveItemAsync(identity).GetAwaiter().GetResult();
            }
        }

        private void OnValueChanged(object sender, MonitoredItemChangedEventArgs args)
        {
            lock (changes)
            {
                changes.Enqueue(args);
                while (changes.Count > options.MaxQueueSize)
                {
                    changes.Dequeue();
                    logger?.LogWarning("Subscription {0}: queue full, oldest change dropped.", SubscriptionId);
                }
            }
        }
    }

    /// <summary>
    /// A runtime-data provider over an item manager and a subscription factory: reads, writes and
    /// subscriptions go to the data items.
    /// </summary>
    public abstract class DefaultRuntimeDataProvider : IRuntimeDataProvider
    {
        private readonly IOptionsMonitor<RuntimeDataProviderOptions> options;
        private readonly List<IDataSubscription> subscriptions = new List<IDataSubscription>();
        private long lastSubscriptionId;

        protected DefaultRuntimeDataProvider(IDataItemManager itemManager, IDataSubscriptionFactory subscriptionFactory, ILogger logger, IOptionsMonitor<RuntimeDataProviderOptions> options)
        {
            ItemManager = itemManager ?? throw new ArgumentNullException(nameof(itemManager));
            SubscriptionFactory = subscriptionFactory ?? throw new ArgumentNullException(nameof(subscriptionFactory));
            Logger = logger;
            this.options = options;
        }

        protected IDataItemManager ItemManager { get; }

        protected IDataSubscriptionFactory SubscriptionFactory { get; }

        protected ILogger Logger { get; }

        public virtual Task<SetSessionUserResult> SetSessionUserAsync(UserToken userToken)
        {
            return Task.FromResult(new SetSessionUserResult { ErrorCode = ErrorCode.NotSupported });
        }

        public virtual async Task<bool> RegisterItemsAsync(IEnumerable<ItemIdentity> items)
        {
            foreach (var identity in items)
            {
                await ItemManager.RegisterItemAsync(identity).ConfigureAwait(false);
            }

            return true;
        }

        public virtual async Task<IList<ReadResult>> ReadAsync(IEnumerable<ItemIdentity> items)
        {
            var results = new List<ReadResult>();
            foreach (var identity in items)
            {
                var item = await ItemManager.GetItemAsync(identity).ConfigureAwait(false) ?? await ItemManager.RegisterItemAsync(identity).ConfigureAwait(false);
                var vtq = await item.ReadAsync().ConfigureAwait(false);
                results.Add(new ReadResult { Item = identity, Vtq = vtq, ErrorCode = vtq.Value == null ? ErrorCode.NoDataAvailable : ErrorCode.Success });
            }

            return results;
        }

        public virtual async Task<MultiItemWriteResult> WriteAsync(IEnumerable<WriteItem> items, WriteContext context)
        {
            var results = new List<WriteResult>();
            foreach (var writeItem in items)
            {
                var item = await ItemManager.GetItemAsync(writeItem.Identity).ConfigureAwait(false);
                var status = item == null
                    ? new ItemStatus { Item = writeItem.Identity, ErrorCode = ErrorCode.InvalidArgument, Status = Quality.BadGeneral }
                    : await item.WriteAsync(writeItem.Value, context).ConfigureAwait(false);
                results.Add(new WriteResult { ErrorCode = status.ErrorCode, Status = status });
            }

            return new MultiItemWriteResult(results) { ErrorCode = results.Any(r => r.ErrorCode == ErrorCode.Success) ? ErrorCode.Success : ErrorCode.InvalidArgument };
        }

        public virtual Task<PublishWriteCompleteResult> PublishWriteCompleteAsync()
        {
            return Task.FromResult(new PublishWriteCompleteResult { ErrorCode = ErrorCode.SrvNoneOutstanding });
        }

        public virtual Task<IDataSubscription> CreateSubscriptionAsync(DataSubscriptionOptions subscriptionOptions)
        {
            lock (subscriptions)
            {
                if (subscriptions.Count >= (options?.CurrentValue.MaxSubscriptions ?? int.MaxValue))
                {
                    return Task.FromResult<IDataSubscription>(null);
                }

                subscriptionOptions.SubscriptionId = (ulong)Interlocked.Increment(ref lastSubscriptionId);
                subscriptionOptions.MaxQueueSize = Math.Min(subscriptionOptions.MaxQueueSize, options?.CurrentValue.MaxQueueSize ?? int.MaxValue);
                var subscription = SubscriptionFactory.CreateSubscription(subscriptionOptions);
                subscriptions.Add(subscription);
                return Task.FromResult(subscription);
            }
        }

        public virtual async Task<bool> AddMonitoredItemAsync(IDataSubscription subscription, MonitoredItem monitoredItem)
        {
            var item = await ItemManager.RegisterItemAsync(monitoredItem.Item).ConfigureAwait(false);
            return await subscription.AddItemAsync(item, monitoredItem).ConfigureAwait(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (subscriptions)
                {
                    subscriptions.ForEach(s => s.Dispose());
                    subscriptions.Clear();
                }
            }
        }
    }
}
