namespace Torleren.PSI.IxrorioClient;

using System;
using System.Threading.Tasks;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.Transport.Authentication;
using Torleren.PSI.PsiConfig;
using IXRORIO.Provider;

/// <summary>
/// Provides interface for PSI Client
/// </summary>
public interface IPsiClient : IDisposable
{
    /// <summary>
    /// Gets a value indicating if the client is in view-only mode.
    /// </summary>
    bool IsViewOnly { get; }

    /// <summary>
    /// Gets the configuration.
    /// </summary>
    IProjectConfiguration Configuration { get; }

    /// <summary>
    /// Gets the retry time for the time period re-connecting to the PSI server
    /// </summary>
    int RetryTime { get; }

    /// <summary>
    /// Gets the base client.
    /// </summary>
    IClient BaseClient { get; }

    /// <summary>
    /// Gets the connection identifier once connect via PSI client.
    /// </summary>
    string ConnectionId { get; }

    /// <summary>
    /// Connect to Torleren server.
    /// </summary>
    /// <param name="any">specify whether to check the connection string.</param>
    /// <param name="credential">user credential for the connection.</param>
    /// <returns>Task resulting in true if connected.</returns>
    Task<bool> ConnectAsync(bool any = false, ICredential credential = null);

    /// <summary>
    /// Authenticate the User.
    /// </summary>
    /// <param name="credential">specify the user credential.</param>
    /// <returns>Task resulting in true if user is authenticated.</returns>
    Task<bool> AuthenticateAsync(ICredential credential);
}
