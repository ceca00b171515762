namespace Torleren.PSI.IxrorioClient;

/// <summary>
/// PSI client factory to an instance of PSI client.
/// </summary>
public interface IPsiClientFactory
{
    /// <summary>
    /// Create a PSI client.
    /// </summary>
    /// <returns>PSI client.</returns>
    IPsiClient CreatePsiClient();
}
