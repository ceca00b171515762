namespace Torleren.PSI.IxrorioClient;

/// <summary>
/// Browse client factory interface.
/// </summary>
public interface IBrowseClientFactory
{
    /// <summary>
    /// Creates the browse client.
    /// </summary>
    /// <returns>The browse client.</returns>
    IBrowseClient CreateBrowseClient();
}
