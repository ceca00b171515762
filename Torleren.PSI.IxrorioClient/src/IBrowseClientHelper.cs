namespace Torleren.PSI.IxrorioClient;

using Torleren.Platform.Tasks;
using MELTALIX.OPC.DaServer.ExternalInterfaces;

/// <summary>
/// Browse client helper.
/// </summary>
public interface IBrowseClientHelper
{
    /// <summary>
    /// Handle and BrowseQueue are settable by callers, so implementations must not assume they stay
    /// fixed.
    /// </summary>
    public uint Handle { get; set; }
    
    public ITaskQueue BrowseQueue { get; set; }

    /// <summary>
    /// Get asynchronous browse client.
    /// </summary>
    /// <returns>Asynchronous Browse instance.</returns>
    IAsyncBrowse GetAsyncBrowse();

    /// <summary>
    /// Increment the reference counter for the current browse client.
    /// </summary>
    void IncrementRef();

    /// <summary>
    /// Decrement the reference counter for the current browse client.
    /// </summary>
    void DecrementRef();
}
