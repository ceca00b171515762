/*
 * Grants anonymous access without checking any credentials. AuthenticateAsync builds a fixed
 * successful result with the Anonymous user name, a constant token of type Anonymous and a valid
 * status, logs it, and returns it as an already completed task.
 */
using Microsoft.Extensions.Logging;
using IXRORIO.Model;
using System;
using System.Threading.Tasks;
using IXRORIO.Provider;

namespace Torleren.PSI.IxrorioClient
{
    public class AnonymousIdentityAuthenticationProvider : IXRORIO.Provider.IAnonymousIdentityAuthenticationProvider
    {
        public const string AnonymousUsername = "Anonymous";
        public const string AnonymousToken = "...";

        private readonly ILogger<AnonymousIdentityAuthenticationProvider> logger;

        public AnonymousIdentityAuthenticationProvider(ILogger<AnonymousIdentityAuthenticationProvider> logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// It will grant anonymous user access to this OPC Server.
        /// </summary>
        /// <returns>user token to access server. it is in clear text.</returns>
        public Task<UserAuthenticationResult> AuthenticateAsync()
        {
            // The result depends on no input or shared state, so concurrent calls do not
            // interfere.
            UserAuthenticationResult result = new UserAuthenticationResult();
            result.ErrorCode = ErrorCode.Success;
            result.UserToken = new UserToken();
            result.UserToken.UserName   = AnonymousUsername;
            result.UserToken.Password   = "TestPasswordForAnonymous";
            result.UserToken.Token      = AnonymousToken;
            result.UserToken.TokenType  = UserTokenType.Anonymous;
            result.UserToken.Validity   = CredentialValidity.Valid;
            // A new result is built on each call, valid for ten minutes from the time of that
            // call; nothing is cached.
            result.ValidTo              = DateTime.UtcNow + TimeSpan.FromMinutes(10);
            result.ErrorCode            = ErrorCode.Success;
            logger.LogInformation($"Authenticate User. UserName '{result.UserToken.UserName}', ErrorCode '{result.ErrorCode}', ValidTo '{result.ValidTo} UTC'.");
            return Task.FromResult(result);
        }
    }
}
