/*
 * Builds diagnostic strings for monitored items, item identities and data subscription options.
 * Each string starts with a newline and wraps comma-separated "Name = value" pairs in braces.
 * Every method throws ArgumentNullException when its receiver is null.
 */
namespace Torleren.PSI.IxrorioClient.Extensions;

using System;
using IXRORIO.Model;
using IXRORIO.Provider;

/// <summary>
/// IXRORIO extensions.
/// </summary>
internal static class IXRORIOExtensions
{
    /// <summary>
    /// The values come from the nested Item, so a MonitoredItem whose Item is null fails with a
    /// NullReferenceException rather than the ArgumentNullException.
    /// </summary>
    internal static string AsString(this MonitoredItem item)
    {
        if (item == null)
        {
            throw new ArgumentNullException(nameof(item));
        }
        // A null string field concatenates as empty text, so it shows as "Item Name = }" instead
        // of failing.
        return "\n{"
               + "Sample Interval = " + item.SampleInterval + ", " 
               + "Buffered = " + item.Buffered + ", " 
               + "Item Index Range = " + item.Item.IndexRange + ", " 
               + "Item Context Name = "  + item.Item.ContextName + ", "
               + "Item Id = " + item.Item.Id  + ", "
               + "Item Identity Type = " + item.Item.Type  + ", "
               + "Item Name = " + item.Item.Name 
               + "}";
    }

    internal static string AsString(this ItemIdentity item)
    {
        if (item == null)
        {
            throw new ArgumentNullException(nameof(item));
        }
        return "\n{"
            + "Item Index Range = " + item.IndexRange + ", " 
            + "Context Name = "  + item.ContextName + ", "
            + "Id = " + item.Id  + ", "
            + "Item Identity Type = " + item.Type  + ", "
            + "Item Name = " + item.Name 
            + "}";
    }

    /// <summary>
    /// Produces text such as "\n{SubScription Id = ..., MaxQueueSize = ..., ..., Max Updates per
    /// publish = ...}", with each value written through its ToString.
    /// </summary>
    internal static string AsString(this DataSubscriptionOptions options)
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }
        return "\n{"
            + "SubScription Id = " + options.SubscriptionId + ", " 
            + "MaxQueueSize = "  + options.MaxQueueSize + ", "
            + "Sample Interval = " + options.SampleInterval  + ", "
            + "Max Items Per Subscription = " + options.MaxItemsPerSubscription  + ", "
            + "Min SamplingInterval = " + options.MinSamplingInterval  + ", "
            + "Cache Size per Subscription = " + options.CacheSizePerSubscription  + ", "
            + "Max Updates per publish = " + options.MaxUpdatesPerPublish 
            + "}";
    }
}
