/*
 * Clears a user's cached token only when the given authentication provider is an
 * AimUserIdentityAuthenticationProvider. With any other provider, RemoveToken does nothing.
 */
namespace Torleren.PSI.IxrorioClient.Helper;

using IXRORIO.Provider;

/// <summary>
/// Remove Token Handler to allow 
/// client to clear cached tokens.
/// </summary>
public sealed class TokenRemover
{
    private readonly AimUserIdentityAuthenticationProvider aimUserAuthenticationProvider;

    public TokenRemover(IUserIdentityAuthenticationProvider userIdentityAuthenticationProvider)
    {
        // The "as" cast yields null for another provider type or a null argument.
        this.aimUserAuthenticationProvider = userIdentityAuthenticationProvider as AimUserIdentityAuthenticationProvider;
    }

    public void RemoveToken(string userName)
    {
        if (this.aimUserAuthenticationProvider is not null)
        {
            // The returned task is not awaited, so RemoveToken returns before removal completes.
            this.aimUserAuthenticationProvider.RemoveCachedTokenAsync(userName);
        }
    }
}
