namespace Torleren.PSI.IxrorioClient;

using System;
using System.Threading.Tasks;

using IXRORIO.Model;
using IXRORIO.Provider;

/// <summary>
/// OPC-UA runtime data client interface
/// </summary>
public interface IRuntimeDataClient : IDisposable
{
    /// <summary>
    /// Read the value.
    /// </summary>
    /// <param name="item"> speectif the data item. </param>
    /// <returns> value timestamp quality.</returns>
    Task<ValueTimestampQuality> ReadAsync(IDataItem item);

    /// <summary>
    /// write the value.
    /// </summary>
    /// <param name="item"> specify the data item.</param>
    /// <param name="value"> specify the write value.</param>
    /// <param name="context"> specify the write context.</param>
    /// <returns> item status.</returns>
    Task<ItemStatus> WriteAsync(IDataItem item, WriteValue value, WriteContext context);

    /// <summary>
    /// Subscribe to the item.
    /// </summary>
    /// <param name="item"> specify the data item. </param>
    /// <param name="sampleInterval"> specify the sample interval.</param>
    /// <param name="timeDeadband"> specify the time deadband.</param>
    /// <param name="valueDeadband"> specify the value deadband.</param>
    /// <param name="activeState"> specify the active state.</param>
    /// <returns> true if subscribed.</returns>
    Task<bool> SubscribeAsync(IDataItem item, TimeSpan sampleInterval, TimeSpan timeDeadband, double valueDeadband, bool activeState);

    /// <summary>
    /// Un-subscribe to the item.
    /// </summary>
    /// <param name="item"> specify the data item.</param>
    /// <returns> true if unsubscribed.</returns>
    Task<bool> UnsubscribeAsync(IDataItem item);

    /// <summary>
    /// Attach item to the handler.
    /// </summary>
    /// <param name="item"> specify the data item.</param>
    /// <param name="onValueChanged"> specify the handler.</param>
    void Attach(IDataItem item, RuntimeDataClient.DataSourceTagChangedHandler onValueChanged);

    /// <summary>
    /// Detach handler.
    /// </summary>
    /// <param name="item"> specify the data item.</param>
    /// <param name="onValueChanged"> specify the handler.</param>
    void Detach(IDataItem item, RuntimeDataClient.DataSourceTagChangedHandler onValueChanged);
}
