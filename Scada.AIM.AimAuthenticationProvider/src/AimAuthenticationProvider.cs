/*
 * Registers clients with an AIM identity server and obtains or refreshes tokens for them. Both
 * registration methods build the same scope restrictions, 20-minute token lifetimes and offline
 * access. They then look the client up through a management client, update it if found or add it
 * otherwise, and throw when the result is an error. GetAimTokenAsync uses the resource owner flow
 * when a user name is given and the client credentials flow otherwise. In the second case it
 * appends the same suffix that RegisterClientCredentialsFlowWithAim adds, so both must be called
 * with the same base client id. Registration talks to AimServerAddress, token calls to
 * TokenServiceBaseAddress.
 */
using ArchestrA.Identity;
using ArchestrA.IdentityManager;
using JaldeMex.Asb.Core;
using System;
using System.Linq;
using System.Security;
using System.Threading.Tasks;

namespace Scada.AIM.AimAuthenticationProvider
{
    /// <summary>
    /// Holds only the two addresses set at construction and keeps no connection open between calls;
    /// each method creates and disposes its own client.
    /// </summary>
    public class AimAuthenticationProvider : IAimAuthenticationProvider, IDisposable
    {
        public AimAuthenticationProvider(String aimServerAddress)
        {
            AimServerAddress = aimServerAddress;
            // Computed once from the server address and the identity manager relative path. new
            // Uri throws if aimServerAddress is null or not an absolute URI, so a bad address
            // fails here rather than on the first token call.
            TokenServiceBaseAddress = new Uri(aimServerAddress).UpdatePathAndQuery(Constants.IdentityManagerServiceRelativePath).ToString();

        }
        /// <summary>
        /// Gets the AIM server address.
        /// </summary>
        public String AimServerAddress { get; }
        /// <summary>
        /// Gets the token service base address.
        /// </summary>
        public String TokenServiceBaseAddress { get; }

        /// <summary>
        /// Registers clientId unchanged, used as both id and name, for the resource owner flow; the
        /// client credentials variant differs only in the builder and the suffixed id.
        /// </summary>
        public Boolean RegisterResourceOwnerFlowWithAim(String clientId, String clientSecret, string userName, SecureString userPassword)
        {
            ClientRegistrationBuilder builder = ClientRegistrationBuilder.CreateResourceOwnerFlowBuilder(clientId, clientId, clientSecret);
            builder.AddScopeRestriction("openid")
                .AddScopeRestriction("profile")
                .AddScopeRestriction("roles")
                .AddScopeRestriction("system")
                .AddScopeRestriction("offline_access")
                .DisableConsent()
                .EnableAlwaysIncludeUserClaimsInIdToken()
                .EnableUpdateAccessTokenClaimsOnRefresh()
                .EnableAlwaysSendClientClaims()
                .SetAccessTokenLifetime(TimeSpan.FromMinutes(20))
                .SetIdentityTokenLifetime(TimeSpan.FromMinutes(20))
                .EnableAllowOfflineAccess();

            ClientRegistration clientRegistration = builder.Build();


            using (var managementClient = CreateManagementClient(userName, userPassword))
            {
                ClientRegistrationResponse response = null;
                // Blocks on the async call. A lookup that errors or returns no clients is treated
                // as absent and leads to AddClientAsync.
                ClientRegistrationResponse getClientResponse = managementClient.GetClientAsync(clientId).Result;
                if (getClientResponse.IsError == false &&
                    getClientResponse.Clients != null &&
                    getClientResponse.Clients.Any())            // Update
                {
                    response = managementClient.UpdateClientAsync(clientRegistration).Result;
                }
                else
                {
                    response = managementClient.AddClientAsync(clientRegistration).Result;
                }

                if (response == null || response.IsError)
                {
                    throw new Exception(response.ErrorReason);
                }

                return response == null || response.IsError;
            }
        }
        public Boolean RegisterClientCredentialsFlowWithAim(String clientId, String clientSecret, string userName, SecureString userPassword)
        {
            // For example "Plant1" becomes "Plant1.ClientCred", the same id GetAimTokenAsync
            // builds when no user name is given.
            clientId = clientId + Constants.ClientCredentialsFlowClientId;
            ClientRegistrationBuilder builder = ClientRegistrationBuilder.CreateClientCredentialsFlowBuilder(clientId, clientId, clientSecret);
            builder.AddScopeRestriction("openid")
                .AddScopeRestriction("profile")
                .AddScopeRestriction("roles")
                .AddScopeRestriction("system")
                .AddScopeRestriction("offline_access")
                .DisableConsent()
                .EnableAlwaysIncludeUserClaimsInIdToken()
                .EnableUpdateAccessTokenClaimsOnRefresh()
                .EnableAlwaysSendClientClaims()
                .SetAccessTokenLifetime(TimeSpan.FromMinutes(20))
                .SetIdentityTokenLifetime(TimeSpan.FromMinutes(20))
                .EnableAllowOfflineAccess();

            ClientRegistration clientRegistration = builder.Build();


            using (var managementClient = CreateManagementClient(userName, userPassword))
            {
                ClientRegistrationResponse response = null;
                ClientRegistrationResponse getClientResponse = managementClient.GetClientAsync(clientId).Result;
                if (getClientResponse.IsError == false &&
                    getClientResponse.Clients != null &&
                    getClientResponse.Clients.Any())            // Update
                {
                    response = managementClient.UpdateClientAsync(clientRegistration).Result;
                }
                else
                {
                    response = managementClient.AddClientAsync(clientRegistration).Result;
                }

                if (response == null || response.IsError)
                {
                    throw new Exception(response.ErrorReason);
                }

                return response == null || response.IsError;
            }
        }

        /// <summary>
        /// Any exception thrown while creating the client or requesting the token is swallowed and
        /// becomes a null result, so callers must check for null rather than catch.
        /// </summary>
        public async Task<ITokenResponse> GetAimTokenAsync(string clientId, String clientSecret, string userName, SecureString password, string scope)
        {
            try
            {
                // A null or empty user name selects the client credentials flow, and the password
                // is then not used.
                if (string.IsNullOrEmpty(userName))
                {
                    clientId = clientId + Constants.ClientCredentialsFlowClientId;    // for client credentials flow
                }
                using (IdentityClient identityClient = new IdentityClient(TokenServiceBaseAddress, clientId, clientSecret.ToSecureString()))
                {
                    ITokenResponse response;
                    if (!string.IsNullOrEmpty(userName))//resource owner flow
                        response = await identityClient.RequestResourceOwnerTokenAsync(userName, password, scope);

                    else //client credentials flow
                        response = await identityClient.RequestClientCredentialsAsync(scope);

                    return response;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<ITokenResponse> RefreshAimTokenAsync(String clientId, string clientSecret, string refreshToken)
        {
            // Null, empty or whitespace-only tokens are rejected before any request. Unlike
            // GetAimTokenAsync, failures of the request itself reach the caller.
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                throw new ArgumentNullException(nameof(refreshToken), "The refresh token cannot be empty");
            }

            using (IdentityClient identityClient = new IdentityClient(TokenServiceBaseAddress, clientId, clientSecret.ToSecureString()))
            {
                return await identityClient.RequestRefreshTokenAsync(refreshToken.ToSecureString());
            }
        }

        public void Dispose()
        {
            
        }

        /// <summary>
        /// Without a user name the management client is created from the address alone and gets no
        /// credentials; otherwise the user name and password are passed to it.
        /// </summary>
        private ManagementClient CreateManagementClient(string userName, SecureString userPassword)
        {
            if (String.IsNullOrEmpty(userName))
            {
                return new ManagementClient(AimServerAddress);
            }

            return new ManagementClient(AimServerAddress, userName, userPassword);
        }


    }
}
