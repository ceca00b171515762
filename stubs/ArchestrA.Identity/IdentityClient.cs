// Stand-in for the ArchestrA identity SDK's token client: OAuth2 token requests (client
// credentials, resource owner password, refresh) to "<baseAddress>/connect/token", made with
// IdentityModel.
using System;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using IdentityModel.Client;

namespace ArchestrA.Identity
{
    public interface ITokenResponse
    {
        bool IsError { get; }

        string Error { get; }

        SecureString AccessToken { get; }

        SecureString RefreshToken { get; }

        TimeSpan ExpiresIn { get; }
    }

    public sealed class IdentityClient : IDisposable
    {
        private readonly HttpClient httpClient = new HttpClient();
        private readonly string tokenEndpoint;
        private readonly string clientId;
        private readonly SecureString clientSecret;

        public IdentityClient(string baseAddress, string clientId, SecureString clientSecret)
        {
            tokenEndpoint = baseAddress.TrimEnd('/') + "/connect/token";
            this.clientId = clientId;
            this.clientSecret = clientSecret;
        }

        public async Task<ITokenResponse> RequestClientCredentialsAsync(string scope) =>
            new TokenResult(await httpClient.RequestClientCredentialsTokenAsync(new ClientCredentialsTokenRequest
            {
                Address = tokenEndpoint, ClientId = clientId, ClientSecret = clientSecret.ToUnsecureString(), Scope = scope
            }).ConfigureAwait(false));

        public async Task<ITokenResponse> RequestResourceOwnerTokenAsync(string userName, SecureString password, string scope) =>
            new TokenResult(await httpClient.RequestPasswordTokenAsync(new PasswordTokenRequest
            {
                Address = tokenEndpoint, ClientId = clientId, ClientSecret = clientSecret.ToUnsecureString(), Scope = scope,
                UserName = userName, Password = password.ToUnsecureString()
            }).ConfigureAwait(false));

        public async Task<ITokenResponse> RequestRefreshTokenAsync(SecureString refreshToken) =>
            new TokenResult(await httpClient.RequestRefreshTokenAsync(new RefreshTokenRequest
            {
                Address = tokenEndpoint, ClientId = clientId, ClientSecret = clientSecret.ToUnsecureString(), RefreshToken = refreshToken.ToUnsecureString()
            }).ConfigureAwait(false));

        public void Dispose() => httpClient.Dispose();

        private sealed class TokenResult : ITokenResponse
        {
            public TokenResult(TokenResponse response)
            {
                IsError = response.IsError;
                Error = response.Error;
                AccessToken = response.AccessToken?.ToSecureString();
                RefreshToken = response.RefreshToken?.ToSecureString();
                ExpiresIn = TimeSpan.FromSeconds(response.ExpiresIn);
            }

            public bool IsError { get; }

            public string Error { get; }

            public SecureString AccessToken { get; }

            public SecureString RefreshToken { get; }

            public TimeSpan ExpiresIn { get; }
        }
    }
}
