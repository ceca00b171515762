namespace Torleren.PSI.IxrorioClient;

/// <summary>
/// Runtime data client factory to an instance of runtime data client.
/// </summary>
public interface IRuntimeDataClientFactory
{
    /// <summary>
    /// Create the runtime data client.
    /// </summary>
    /// <returns>runtime data client.</returns>
    IRuntimeDataClient CreateRuntimeDataClient();
}
