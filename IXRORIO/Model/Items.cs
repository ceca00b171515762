/*
 * Describes data items and the read, write and subscription messages about them. An ItemIdentity
 * names an item. The status, read, monitored-value and write types each carry one, together with
 * an ErrorCode, a Quality or a ValueTimestampQuality. A write pairs an identity with a value and
 * optional context, and its result reports per item with a token and the value received.
 */
namespace IXRORIO.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public enum ItemIdentityType
    {
        Name,
        Id
    }

    /// <summary>
    /// Names a data item: its name, the context that "Me." refers to and the array index range.
    /// </summary>
    public sealed class ItemIdentity : IEquatable<ItemIdentity>
    {
        public ulong Id { get; set; }

        public string Name { get; set; }

        public string ContextName { get; set; }

        public string IndexRange { get; set; }

        public ItemIdentityType Type { get; set; }

        /// <summary>
        /// Type and Id must match exactly, and IndexRange is compared by ordinal. Name and
        /// ContextName ignore case, so "Level" and "LEVEL" in otherwise equal identities are equal.
        /// </summary>
        public bool Equals(ItemIdentity other)
        {
            return other != null && Type == other.Type && Id == other.Id
                && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(ContextName, other.ContextName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(IndexRange, other.IndexRange, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as ItemIdentity);

        /// <summary>
        /// Hashes only Name (case-insensitively, with null as empty) and Id. Identities that are
        /// equal under Equals therefore always share a hash. Leaving out ContextName, IndexRange
        /// and Type only causes more collisions.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty) ^ Id.GetHashCode();

        /// <summary>
        /// For example, ContextName "Area1", Name "Level" and IndexRange "[2]" give
        /// "Area1:Level[2]". With no context there is no colon.
        /// </summary>
        public override string ToString() => (ContextName == null ? string.Empty : ContextName + ":") + Name + IndexRange;
    }

    public sealed class ItemStatus
    {
        public ItemIdentity Item { get; set; }

        public ErrorCode ErrorCode { get; set; }

        public Quality Status { get; set; }
    }

    public enum WriteCapabilities
    {
        None,
        WriteAllocated,
        WriteAll
    }

    public enum WriteType
    {
        Parallel,
        Batch,
        Async
    }

    public sealed class WriteValue
    {
        public ValueTimestampQuality Vtq { get; set; }

        public int? ArrayElementIndex { get; set; }

        /// <summary>
        /// Appends the element index in brackets only when one is set, e.g. a write to element 3
        /// ends in "[3]".
        /// </summary>
        public override string ToString() => Vtq + (ArrayElementIndex.HasValue ? "[" + ArrayElementIndex + "]" : string.Empty);
    }

    public sealed class WriteContext
    {
        public uint? WriteHandle { get; set; }

        public WriteType Type { get; set; }

        public UserToken User { get; set; }

        public long? WriteToken { get; set; }
    }

    public sealed class WriteItem
    {
        public ItemIdentity Identity { get; set; }

        public WriteValue Value { get; set; }
    }

    public sealed class WriteResult
    {
        public ErrorCode ErrorCode { get; set; }

        public ItemStatus Status { get; set; }

        public long WriteToken { get; set; }

        public WriteValue ValueReceived { get; set; }
    }

    public sealed class MultiItemWriteResult
    {
        public MultiItemWriteResult()
        {
        }

        /// <summary>
        /// Copies the results into a new list at once, so later changes to the source sequence are
        /// not seen. A null sequence throws.
        /// </summary>
        public MultiItemWriteResult(IEnumerable<WriteResult> results)
        {
            Results = results.ToList();
        }

        public ErrorCode ErrorCode { get; set; }

        public IList<WriteResult> Results { get; } = new List<WriteResult>();
    }

    public sealed class ItemWriteComplete
    {
        public uint WriteHandle { get; set; }

        public IList<ItemStatus> ItemStatusList { get; } = new List<ItemStatus>();
    }

    public sealed class PublishWriteCompleteResult
    {
        public ErrorCode ErrorCode { get; set; }

        public IList<ItemWriteComplete> CompleteWrites { get; } = new List<ItemWriteComplete>();
    }

    public sealed class ReadResult
    {
        public ItemIdentity Item { get; set; }

        public ErrorCode ErrorCode { get; set; }

        public ValueTimestampQuality Vtq { get; set; }
    }

    public sealed class MonitoredItem
    {
        public ItemIdentity Item { get; set; }

        public TimeSpan SampleInterval { get; set; }

        public bool Buffered { get; set; }
    }

    public sealed class MonitoredItemValue
    {
        public ItemIdentity Item { get; set; }

        public ValueTimestampQuality Vtq { get; set; }
    }

    public sealed class MonitoredItemChangedEventArgs : EventArgs
    {
        public MonitoredItemChangedEventArgs(MonitoredItemValue value, ErrorCode errorCode, Quality status)
        {
            Value = value;
            ErrorCode = errorCode;
            Status = status;
        }

        public MonitoredItemValue Value { get; }

        public ErrorCode ErrorCode { get; }

        public Quality Status { get; }
    }

    public sealed class DataSubscriptionOptions
    {
        public ulong SubscriptionId { get; set; }

        /// <summary>
        /// By default there is a one-second sample interval with a 100 ms minimum, queue, cache and
        /// per-publish limits of 1000, and up to 10000 items per subscription. Nothing here checks
        /// one setting against another.
        /// </summary>
        public int MaxQueueSize { get; set; } = 1000;

        public TimeSpan SampleInterval { get; set; } = TimeSpan.FromSeconds(1);

        public int MaxItemsPerSubscription { get; set; } = 10000;

        public TimeSpan MinSamplingInterval { get; set; } = TimeSpan.FromMilliseconds(100);

        public int CacheSizePerSubscription { get; set; } = 1000;

        public int MaxUpdatesPerPublish { get; set; } = 1000;
    }
}
