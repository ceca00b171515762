namespace Torleren.PSI.IxrorioClient;

using System;
using Microsoft.Extensions.Options;
using IXRORIO.Provider;

/// <summary>
/// Runtime provider client factory to an instance of runtime provider.
/// </summary>
public interface IRuntimeDataProviderFactory
{
    /// <summary>
    /// Clean the runtime data provider.
    /// </summary>
    void Cleanup();
	
    /// <summary>
    /// Removes a runtime data provider with the specified ID
    /// </summary>
    /// <param name="id">Runtime data provider ID to remove</param>
    void Remove(Guid id);

    /// <summary>
    /// Create the runtime data provider.
    /// </summary>
    /// <param name="options">run time data provider option.</param>
    /// <returns>runtime data provider.</returns>
    IRuntimeDataProvider CreateRuntimeDataProvider(IOptionsMonitor<RuntimeDataProviderOptions> options);
}
