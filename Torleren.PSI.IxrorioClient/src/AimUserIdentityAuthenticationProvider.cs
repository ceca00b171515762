/*
 * Authenticates a user name and password against an identity server whose address comes from the
 * machine security configuration, and keeps successful results in a per-user cache.
 * AuthenticateAsync first scans the cache and returns a matching entry directly if it is still
 * valid for more than a minute. Otherwise it requests a resource-owner token. Credentials never
 * seen before are also checked by connecting a PSI client with that token, while credentials that
 * match a cached entry skip that check. A successful result replaces the user's cache entry, and
 * RemoveCachedTokenAsync drops an entry on demand.
 */
using ArchestrA.Identity;
using Torleren.Platform.Transport.Authentication;
using Microsoft.Extensions.Logging;
using IXRORIO.Configuration.Abstractions;
using IXRORIO.Model;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using ITokenResponse = ArchestrA.Identity.ITokenResponse;

namespace Torleren.PSI.IxrorioClient
{
    public class AimUserIdentityAuthenticationProvider : IXRORIO.Provider.IUserIdentityAuthenticationProvider
    {
        private readonly IPsiClientFactory psiClientFactory;
        private readonly ILogger<AimUserIdentityAuthenticationProvider> logger;
        private readonly string aimAddress;
        private readonly string className;

        /// <summary>
        /// Keyed by user name compared case-insensitively, so 'Bob' and 'bob' share one entry. It
        /// is written only after a successful authentication and read by every AuthenticateAsync
        /// call.
        /// </summary>
        private ConcurrentDictionary<string, UserAuthenticationResult> cachedTokens;

        public AimUserIdentityAuthenticationProvider(IPsiClientFactory psiClientFactory, ILogger<AimUserIdentityAuthenticationProvider> logger)
        {
            this.className = GetType().Name;
            this.psiClientFactory = psiClientFactory ?? throw new ArgumentNullException(nameof(psiClientFactory));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.cachedTokens = new ConcurrentDictionary<string, UserAuthenticationResult>(StringComparer.OrdinalIgnoreCase);
            // Stays null when the configuration has no management server address. That leaves
            // this.aimAddress null, so every authentication returns the default failed result with
            // ErrorCode.Unknown.
            string aimAddress = null;
            using (ConfigurationProvider provider = new ConfigurationProvider())
            {
                if (provider.MachineSecurityConfiguration.ManagementServerAddressExists)
                {
                    aimAddress = provider.MachineSecurityConfiguration.ManagementServerAddress.ToString();
                }
            }
            if (!string.IsNullOrEmpty(aimAddress))
            {
                if (Uri.TryCreate(new Uri(aimAddress), new Uri("/IdentityManager/", UriKind.Relative), out Uri textResult))
                {
                    this.aimAddress = textResult.AbsoluteUri;
                }
            }
            this.logger.LogTrace("AimUserIdentityAuthenticationProvider object has been created");
        }

        /// <summary>
        /// It authenticates user with user identity, create/update record in user token repository, and return the authentication result with user token.
        /// The UserToken property of authentication result is a token, which is a jwt token of this user.
        /// </summary>
        /// <param name="userIdentity">the user identity will NOT be null</param>
        /// <returns>user token to access server. it is in clear text.</returns>
        public async Task<UserAuthenticationResult> AuthenticateAsync(NetworkCredential userIdentity)
        {
            if (userIdentity == null)
            {
                throw new ArgumentNullException(nameof(userIdentity));
            }
            this.logger.LogTrace("Enter - {0}.{1}()\nParameters:\nNetworkCredential userIdentity: ******", this.className, nameof(AuthenticateAsync));

            UserAuthenticationResult userAuthenticationResult = null;
            bool foundCachedToken = false;
            // Iterates a ToList snapshot so entries can be removed from the dictionary inside the
            // loop. The user name matches case-insensitively, the password exactly.
            this.cachedTokens.Values.ToList().ForEach((r) => 
            {
                if (string.Equals(r.UserToken.UserName, userIdentity.UserName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(r.UserToken.Password, userIdentity.Password, StringComparison.Ordinal))
                {
                    // Set even when the entry is too close to expiry to reuse. It later lets a
                    // fresh token be stored without the PSI connection check.
                    foundCachedToken = true;
                    // Reused only with more than 60 seconds left: an entry valid to 12:00:30 is
                    // not reused at 11:59:45.
                    if (r.ValidTo > DateTime.UtcNow + TimeSpan.FromSeconds(60))
                    {
                        userAuthenticationResult = r;
                    }
                }
                // Prunes entries of any user that expired more than 24 hours ago, so stale users
                // do not pile up in the cache.
                if (r.ValidTo + TimeSpan.FromHours(24) < DateTime.UtcNow)
                {
                    this.cachedTokens.TryRemove(r.UserToken.UserName, out UserAuthenticationResult value);
                }
            });
            if (userAuthenticationResult != null)
            {
                this.logger.LogInformation($"Authenticate User. UserName '{userIdentity.UserName}', Token 'cached', ValidTo '{userAuthenticationResult.ValidTo} UTC'.");
                return userAuthenticationResult;
            }
            // The defaults describe a failure: ErrorCode.Unknown, an empty token and ValidTo of
            // now. They are returned unchanged when no identity server address is configured.
            userAuthenticationResult = new UserAuthenticationResult();
            userAuthenticationResult.ErrorCode = ErrorCode.Unknown;
            userAuthenticationResult.UserToken = new UserToken();
            userAuthenticationResult.ValidTo = DateTime.UtcNow;
            if (!string.IsNullOrEmpty(this.aimAddress) && this.psiClientFactory != null)
            {
                using (IdentityClient identityClient = new IdentityClient(this.aimAddress, "SE_WSP_NG", string.Empty.ToSecureString()))
                {
                    try
                    {
                        var tokenResponse = await identityClient.RequestResourceOwnerTokenAsync(userIdentity.UserName, userIdentity.Password.ToSecureString(), "system").ConfigureAwait(false);
                        if (!tokenResponse.IsError)
                        {
                            userAuthenticationResult.UserToken.UserName = userIdentity.UserName;
                            // Tokens lasting over five minutes are treated as expiring five
                            // minutes early. An ExpiresIn of 60 minutes gives ValidTo of now plus
                            // 55 minutes, while 3 minutes gives now plus 3 minutes.
                            TimeSpan tokenRefreshWindowTime = tokenResponse.ExpiresIn > TimeSpan.FromMinutes(5) ? TimeSpan.FromMinutes(5) : TimeSpan.Zero;
                            // Credentials that matched a cached entry were accepted before, so the
                            // new token is stored without connecting a PSI client.
                            if (foundCachedToken)
                            {
                                userAuthenticationResult.UserToken.Password = userIdentity.Password;
                                userAuthenticationResult.UserToken.Token = tokenResponse.AccessToken?.ToUnsecureString();
                                userAuthenticationResult.UserToken.TokenType = UserTokenType.JWT;
                                userAuthenticationResult.UserToken.Validity = CredentialValidity.Valid;
                                userAuthenticationResult.ValidTo += tokenResponse.ExpiresIn;
                                userAuthenticationResult.ValidTo -= tokenRefreshWindowTime;
                                userAuthenticationResult.ErrorCode = ErrorCode.Success;
                                this.cachedTokens[userAuthenticationResult.UserToken.UserName] = userAuthenticationResult;
                            }
                            else
                            {
                                // Marked invalid up front; only a successful PSI connection with
                                // the new token turns this result into success.
                                userAuthenticationResult.UserToken.Validity = CredentialValidity.InvalidUserNameOrPassword;
                                userAuthenticationResult.ErrorCode = ErrorCode.InvalidUserNameOrPassword;
                                using (IPsiClient psiClient = this.psiClientFactory.CreatePsiClient())
                                {
                                    if (await psiClient.ConnectAsync(true, new AimCredential(userIdentity.UserName, tokenResponse.AccessToken?.ToUnsecureString())).ConfigureAwait(false))
                                    {
                                        userAuthenticationResult.UserToken.Password = userIdentity.Password;
                                        userAuthenticationResult.UserToken.Token = tokenResponse.AccessToken?.ToUnsecureString();
                                        userAuthenticationResult.UserToken.TokenType = UserTokenType.JWT;
                                        userAuthenticationResult.UserToken.Validity = CredentialValidity.Valid;
                                        userAuthenticationResult.ValidTo += tokenResponse.ExpiresIn;
                                        userAuthenticationResult.ValidTo -= tokenRefreshWindowTime;
                                        userAuthenticationResult.ErrorCode = ErrorCode.Success;
                                        this.cachedTokens[userAuthenticationResult.UserToken.UserName] = userAuthenticationResult;
                                    }
                                    else
                                    {
                                        // A failed connection sets ValidTo to now plus the
                                        // client's RetryTime read as milliseconds; for example,
                                        // 5000 gives now plus 5 seconds.
                                        userAuthenticationResult.ValidTo += TimeSpan.FromMilliseconds(psiClient.RetryTime);
                                        userAuthenticationResult.ErrorCode = ErrorCode.LogonServerError;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A token error keeps ErrorCode.Unknown and sets ValidTo to
                            // DateTime.MinValue.
                            userAuthenticationResult.ValidTo = default(DateTime);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the token request or the connection are logged and
                        // become a failed result instead of being thrown. ValidTo is set to
                        // DateTime.MinValue, and ErrorCode keeps whatever value was set so far.
                        userAuthenticationResult.ValidTo = default(DateTime);
                        this.logger.LogWarning($"Authenticate User. UserName '{userIdentity.UserName}', Exception '{ex.InnerException?.Message ?? ex.Message}'.");
                    }
                }
            }
            if (userAuthenticationResult.ErrorCode != ErrorCode.Success)
            {
                this.logger.LogError($"Authenticate User. UserName '{userIdentity.UserName}', ErrorCode '{userAuthenticationResult.ErrorCode}'.");
            }
            else
            {
                this.logger.LogInformation($"Authenticate User. UserName '{userIdentity.UserName}', ErrorCode '{userAuthenticationResult.ErrorCode}', ValidTo '{userAuthenticationResult.ValidTo} UTC'.");
            }
            this.logger.LogTrace("Exit - {0}.{1}()-Success", this.className, nameof(AuthenticateAsync));
            return userAuthenticationResult;
        }

        /// <summary>
        /// Removes by user name, case-insensitive through the dictionary comparer; a name that is
        /// not cached changes nothing.
        /// </summary>
        public async Task RemoveCachedTokenAsync(string userName)
        {
            await Task.Run(() =>
            {
                this.cachedTokens.TryRemove(userName, out UserAuthenticationResult value);
            }).ConfigureAwait(false);
        }
    }
}
