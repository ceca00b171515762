/*
 * Contract for registering AIM clients and requesting or refreshing their tokens, letting callers
 * receive AimAuthenticationProvider or a substitute through the factory.
 */
using ArchestrA.Identity;
using System;
using System.Security;
using System.Threading.Tasks;

namespace Scada.AIM.AimAuthenticationProvider
{
    /// <summary>
    /// Defines the interface to the AIM authentication provider.
    /// </summary>
    public interface IAimAuthenticationProvider : IDisposable
    {
            Boolean RegisterResourceOwnerFlowWithAim(String clientId, String clientSecret, string userName, SecureString userPassword);

            Boolean RegisterClientCredentialsFlowWithAim(String clientId, String clientSecret, string userName, SecureString userPassword);

            /// <summary>
            /// In AimAuthenticationProvider, an empty userName requests a client credentials token.
            /// </summary>
            Task<ITokenResponse> GetAimTokenAsync(string clientId, String clientSecret, string userName, SecureString password, string scope);

            Task<ITokenResponse> RefreshAimTokenAsync(String clientId, string clientSecret, string refreshToken);
    }
}
