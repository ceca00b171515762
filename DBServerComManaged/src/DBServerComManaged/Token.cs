using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ArchestrA.Identity;
using IdentityModel;
using IdentityModel.Client;
using IdentityModel.Jwk;
using Microsoft.IdentityModel.Tokens;
using IXRORIO.Client.DataStore;
using IXRORIO.Configuration.Abstractions;
using JsonWebKey = IdentityModel.Jwk.JsonWebKey;
using StringExtensions = ArchestrA.Identity.StringExtensions;

namespace JaldeMex.DBServerComManaged
{
    // Interface to obtain a JWT token and validate it
    public static class Token
    {
        /// <summary>
        /// Public entry point: any exception escaping DoGetToken is turned into UnknownError so
        /// callers only ever see an error code. The token argument is written only on Success.
        /// </summary>
        public static TokenErrorCode GetToken(ref string token, int timeout)
        {
            try
            {
                return DoGetToken(ref token, timeout);
            }
            catch (Exception exception)
            {
                Debug.Assert(
                    false,
                    "Unexpected " + exception.GetType() +
                        " exception in DBServerComManaged::Token::GetToken.");
                return TokenErrorCode.UnknownError;
            }
        }

        /// <summary>
        /// Public entry point: never throws; any exception from validation becomes UnknownError.
        /// </summary>
        public static TokenErrorCode ValidateToken(string token, int timeout)
        {
            try
            {
                return DoValidateToken(token, timeout);
            }
            catch (Exception exception)
            {
                Debug.Assert(
                    false,
                    "Unexpected " + exception.GetType() +
                        " exception in DBServerComManaged::Token::GetToken.");
                return TokenErrorCode.UnknownError;
            }
        }

        /// <summary>
        /// The returned text is for display. A value outside the enum triggers a debug assertion
        /// and falls back to a distinct marker string.
        /// </summary>
        public static string TokenErrorCodeToString(TokenErrorCode errorCode)
        {
            switch (errorCode)
            {
                case TokenErrorCode.Success:
                    return "Success";

                case TokenErrorCode.IXRORIONotAvailable:
                    return "IXRORIO Service Unavailable";

                case TokenErrorCode.Timeout:
                    return "Timeout";

                case TokenErrorCode.ErrorFetchingSecret:
                    return "Error Fetching Secret";

                case TokenErrorCode.ErrorFetchingToken:
                    return "Error Fetching Token";

                case TokenErrorCode.ErrorFetchingKeys:
                    return "Error Fetching Keys";

                case TokenErrorCode.AccessDenied:
                    return "Access Denied";

                case TokenErrorCode.InvalidToken:
                    return "Invalid Token";

                case TokenErrorCode.TokenRejected:
                    return "Token Rejected";

                case TokenErrorCode.UnknownError:
                    return "Unknown Error";
            }

            Debug.Assert(false, "Error code missing from conversion function: " + (int) errorCode);
            return "** Unknown Error **";
        }

        /// <summary>
        /// Returns an empty string, never null, when no address is configured, so callers can test
        /// for IXRORIO availability with a single emptiness check.
        /// </summary>
        private static string GetManagementServerAddress()
        {
            using (var configurationProvider = new ConfigurationProvider())
            {
                if (configurationProvider.MachineSecurityConfiguration.ManagementServerAddressExists)
                {
                    var machineToken =
                        configurationProvider.MachineSecurityConfiguration.ManagementServerAddress;
                    return machineToken == null ? string.Empty : machineToken.ToString();
                }
            }

            return string.Empty;
        }

        private static TokenValidationParameters GetTokenValidationParameters(
            string serverAddress, IEnumerable<SecurityKey> keys)
        {
            return new TokenValidationParameters
            {
                RequireExpirationTime = true,
                RequireSignedTokens = true,

                ValidateIssuer = true,
                ValidIssuer = string.Format(
                    CultureInfo.InvariantCulture, "{0}identitymanager", serverAddress),

                ValidateIssuerSigningKey = true,
                IssuerSigningKeys = keys,

                ValidateLifetime = true,

                ValidateAudience = true,
                ValidAudience = "asb.all",
            };
        }

        /// <summary>
        /// Builds RSA keys from the base64url exponent and modulus of each published key, tagging
        /// each with its key id so the token's "kid" header can select the matching key. An empty
        /// key list yields an empty list, and validation then rejects every token.
        /// </summary>
        private static List<SecurityKey> GetIssuerSigningKeys(IEnumerable<JsonWebKey> encodedKeys)
        {
            var issuerSigningKeys = new List<SecurityKey>();

            foreach (var encodedKey in encodedKeys)
            {
                var exponent = Base64Url.Decode(encodedKey.E);
                var modulus = Base64Url.Decode(encodedKey.N);

                var rsaParameters = new RSAParameters
                {
                    Exponent = exponent,
                    Modulus = modulus,
                };

                var key = new RsaSecurityKey(rsaParameters)
                {
                    KeyId = encodedKey.Kid,
                };

                issuerSigningKeys.Add(key);
            }

            return issuerSigningKeys;
        }

        /// <summary>
        /// Steps run in order: find the server, read the secret, then request the token. Each
        /// failure returns its own code and leaves the token unchanged.
        /// </summary>
        private static TokenErrorCode DoGetToken(ref string token, int timeout)
        {
            // This is the address of IXRORIO. This value can be an empty string when IXRORIO is not yet installed or when it is inaccessible.
            // Check that the value is non-empty so that we can give direct feedback to the user.
            string serverAddress = GetManagementServerAddress();
            if (string.IsNullOrEmpty(serverAddress))
            {
                return TokenErrorCode.IXRORIONotAvailable;
            }

            // This is the name of the application on AAC that requires a token.
            string applicationName = string.Format(
                CultureInfo.InvariantCulture,
                "Asb.Runtime.{0}",
                Environment.MachineName);

            // Read the secret needed to identify the application to the AAC. This secret
            // was setup for the AAC by IXRORIO using IXRORIO.DataStore.
            var dataStoreClient = new DataStoreClient();
            GetSecretResult getSecretResult = dataStoreClient.GetSecret(applicationName);
            // A broker error is reported separately as AccessDenied and must be checked before the
            // general failure test below, which would otherwise absorb it.
            if (getSecretResult.Result == ResultCode.BrokerError)
            {
                return TokenErrorCode.AccessDenied;
            }

            if (getSecretResult.Result != ResultCode.Success)
            {
                return TokenErrorCode.ErrorFetchingSecret;
            }

            // Finally process the request for a token using identity.
            using (var identityClient = new IdentityClient(
                serverAddress + "identitymanager", applicationName, getSecretResult.Value))
            {
                try
                {
                    // Send a request for a token from AAC's Identity Manager, with the asb.all
                    // scope.
                    Task<ITokenResponse> getTokenTask =
                        identityClient.RequestClientCredentialsAsync("asb.all");

                    // Wait no longer than the timeout passed by the caller.
                    if (!getTokenTask.Wait(timeout))
                    {
                        // The request task is not cancelled here; it may still finish in the
                        // background after the client is disposed.
                        return TokenErrorCode.Timeout;
                    }

                    // Check for an error response. This can happen when the getTokenTask
                    // finishes but we still need to check for an error to see if we actually
                    // do have a valid token.
                    ITokenResponse tokenResponse = getTokenTask.Result;
                    if (tokenResponse.IsError)
                    {
                        return TokenErrorCode.ErrorFetchingToken;
                    }

                    // Get the token, which is a string and return it to the caller and report
                    // success.
                    token = StringExtensions.ToUnsecureString(tokenResponse.AccessToken);
                }
                catch
                {
                    // Any failure during the request, including exceptions wrapped by Wait or
                    // Result, is reported as ErrorFetchingToken rather than UnknownError.
                    Debug.Assert(
                        false,
                        "Unexpected exception in DBServerComManaged::Token::GetToken");
                    return TokenErrorCode.ErrorFetchingToken;
                }
            }

            return TokenErrorCode.Success;
        }

        /// <summary>
        /// The timeout limits only the key download; parsing and signature checks run without a
        /// time limit.
        /// </summary>
        private static TokenErrorCode DoValidateToken(string token, int timeout)
        {
            // This is the address of IXRORIO. This value can be an empty string when IXRORIO is not
            // yet installed or when it is inaccessible.
            // Check that the value is non-empty so that we can give direct feedback to the user.
            string serverAddress = GetManagementServerAddress();
            if (string.IsNullOrEmpty(serverAddress))
            {
                return TokenErrorCode.IXRORIONotAvailable;
            }

            // First, we need to know the signing keys to validate the token. Get the signing
            // keys from the OIDC's discovery document.
            var getDiscoveryDocumentTask = httpClient.GetDiscoveryDocumentAsync(
                serverAddress + "identitymanager" + "/.well-known/openid-configuration");

            // Use the timeout value provide by the caller to know how long not to wait for
            // the token validation.
            bool success = getDiscoveryDocumentTask.Wait(timeout);
            if (!success)
            {
                return TokenErrorCode.Timeout;
            }

            DiscoveryDocumentResponse discoveryDocumentResponse = getDiscoveryDocumentTask.Result;
            if (discoveryDocumentResponse == null || discoveryDocumentResponse.IsError)
            {
                return TokenErrorCode.ErrorFetchingKeys;
            }

            // Second, read the token is a valid JSON token. To use our knowledge of the keys,
            // we need to supply the token as a JwtSecurityToken.
            var tokenHandler = new JwtSecurityTokenHandler();
            // CanReadToken rejects malformed strings before any validation parameters are built,
            // so they yield InvalidToken rather than TokenRejected.
            if (!tokenHandler.CanReadToken(token))
            {
                return TokenErrorCode.InvalidToken;
            }

            var validationParameters = GetTokenValidationParameters(serverAddress, GetIssuerSigningKeys(discoveryDocumentResponse.KeySet.Keys));

            // Finally, perform the validation of the token, i.e. that it is not expired and
            // the signature matches that of the keys.
            try
            {
                // Only SecurityTokenException maps to TokenRejected; any other exception escapes
                // to ValidateToken, which reports it as UnknownError.
                tokenHandler.ValidateToken(token, validationParameters, out var _);
            }
            catch (SecurityTokenException)
            {
                // Token validation failed.
                return TokenErrorCode.TokenRejected;
            }

            return TokenErrorCode.Success;
        }

        /// <summary>
        /// A single shared client is kept for the life of the process rather than one per call,
        /// since it is reused across all validations.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
    }
}
