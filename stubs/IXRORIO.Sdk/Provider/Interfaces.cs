// Stand-in for the IXRORIO provider SDK: the provider contracts that the runtime-data and browse services call.
namespace IXRORIO.Provider
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Threading.Tasks;
    using IXRORIO.Model;

    /// <summary>The call context the SDK hands a provider (the session it serves).</summary>
    public interface IIxrorioContext
    {
    }

    public interface IAnonymousIdentityAuthenticationProvider
    {
        Task<UserAuthenticationResult> AuthenticateAsync();
    }

    public interface IUserIdentityAuthenticationProvider
    {
        Task<UserAuthenticationResult> AuthenticateAsync(NetworkCredential userIdentity);
    }

    public interface IDataItem
    {
        ulong Id { get; }

        string Name { get; }

        ItemIdentity Identity { get; }

        WriteCapabilities WriteCapabilities { get; }

        int RegistrationReferenceCount { get; set; }

        int SubscriptionReferenceCount { get; set; }

        Task<ValueTimestampQuality> ReadAsync();

        Task<ItemStatus> WriteAsync(WriteValue value, WriteContext context);

        Task<bool> SubscribeAsync(TimeSpan sampleInterval, TimeSpan timeDeadband, double valueDeadband, bool activeState);

        Task<bool> UnsubscribeAsync();
    }

    public interface IDataItemFactory
    {
        IDataItem CreateDataItem(ItemIdentity itemIdentity);
    }

    public interface IDataItemManager
    {
        /// <summary>The registered item, or null.</summary>
        Task<IDataItem> GetItemAsync(ItemIdentity identity);

        /// <summary>Registers the item (once more when it is registered already).</summary>
        Task<IDataItem> RegisterItemAsync(ItemIdentity identity);
    }

    public interface IDataSubscribedItem
    {
        IDataItem Item { get; }

        MonitoredItem MonitoredItem { get; }

        event EventHandler<MonitoredItemChangedEventArgs> ValueChanged;

        void Attach();

        void Detach();
    }

    public interface IDataSubscription : IDisposable
    {
        ulong SubscriptionId { get; }

        Task<bool> AddItemAsync(IDataItem item, MonitoredItem monitoredItem);

        Task<bool> RemoveItemAsync(ItemIdentity identity);

        /// <summary>The changes since the last publish, oldest first.</summary>
        IList<MonitoredItemChangedEventArgs> Publish();
    }

    public interface IDataSubscriptionFactory
    {
        IDataSubscribedItem CreateItemSubscription(IDataItem item, MonitoredItem monitoredItem);

        IDataSubscription CreateSubscription(DataSubscriptionOptions options);
    }

    public interface IRuntimeDataProvider : IDisposable
    {
        Task<SetSessionUserResult> SetSessionUserAsync(UserToken userToken);

        Task<bool> RegisterItemsAsync(IEnumerable<ItemIdentity> items);

        Task<IList<ReadResult>> ReadAsync(IEnumerable<ItemIdentity> items);

        Task<MultiItemWriteResult> WriteAsync(IEnumerable<WriteItem> items, WriteContext context);

        Task<PublishWriteCompleteResult> PublishWriteCompleteAsync();

        Task<IDataSubscription> CreateSubscriptionAsync(DataSubscriptionOptions options);

        Task<bool> AddMonitoredItemAsync(IDataSubscription subscription, MonitoredItem monitoredItem);
    }

    public interface IBrowseProvider : IDisposable
    {
        Task<GetRelationshipsResult> GetRelationshipsAsync();

        Task<BrowseResult> BrowseAsync(ulong relationshipId, ulong nodeToBrowse, Direction direction, uint maxItems, bool allDescendents);

        Task<BrowseNextResult> BrowseNextAsync(ulong continuationPoint, uint maxItems);

        Task<GetNodeDetailResult> GetNodeDetailAsync(IEnumerable<ulong> nodeIds);

        Task<AddBrowseFilterResult> AddBrowseFilterAsync(IEnumerable<BrowseFilter> filters);

        Task<DeleteBrowseFilterResult> DeleteBrowseFilterAsync(IEnumerable<string> filters);

        Task<GetBrowseFiltersResult> GetBrowseFiltersAsync();

        Task<SelectBrowseFilterResult> SelectBrowseFiltersAsync(string filterName);

        Task<GetAttributeDetailResult> GetAttributeDetailAsync(string attributeFullName);

        Task<GetAutoCompleteListResult> GetAutoCompleteListAsync(string filter, int startIndex, int requestedElementCount, SortOrder sortOrder);

        Task<SetSessionUserResult> SetSessionUserAsync(UserToken userToken);
    }
}
