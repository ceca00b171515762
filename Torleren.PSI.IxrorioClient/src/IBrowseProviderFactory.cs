namespace Torleren.PSI.IxrorioClient;

using System;

/// <summary>
/// Browse provider factory interface to an instance of browse provider.
/// </summary>
public interface IBrowseProviderFactory
{
    /// <summary>
    /// Clean the browse provider.
    /// </summary>
    void Cleanup();

    /// <summary>
    /// Removes a browse provider with the specified ID.
    /// </summary>
    /// <param name="id">Browse provider ID to remove.</param>
    void Remove(Guid id);

    /// <summary>
    /// Create a browse provider.
    /// </summary>
    /// <returns>a browse provider.</returns>
    IXRORIO.Provider.IBrowseProvider CreateBrowseProvider();
}
