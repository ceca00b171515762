// Stand-in for the ArchestrA identity manager SDK: OAuth client registrations built fluently and
// read, added or updated through the identity server's management API
// ("<server>/identitymanager/api/clients", JSON; Basic authentication when a user is given).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ArchestrA.Identity;

namespace ArchestrA.IdentityManager
{
    public sealed class ClientRegistration
    {
        public string ClientId { get; set; }

        public string ClientName { get; set; }

        public string ClientSecret { get; set; }

        /// <summary>
        /// "password" or "client_credentials".
        /// </summary>
        public string GrantType { get; set; }

        public List<string> Scopes { get; set; } = new List<string>();

        public bool RequireConsent { get; set; } = true;

        public bool AlwaysIncludeUserClaimsInIdToken { get; set; }

        public bool UpdateAccessTokenClaimsOnRefresh { get; set; }

        public bool AlwaysSendClientClaims { get; set; }

        public int AccessTokenLifetime { get; set; } = 3600;

        public int IdentityTokenLifetime { get; set; } = 300;

        public bool AllowOfflineAccess { get; set; }
    }

    public sealed class ClientRegistrationBuilder
    {
        private readonly ClientRegistration registration;

        private ClientRegistrationBuilder(string clientId, string clientName, string clientSecret, string grantType)
        {
            registration = new ClientRegistration { ClientId = clientId, ClientName = clientName, ClientSecret = clientSecret, GrantType = grantType };
        }

        public static ClientRegistrationBuilder CreateResourceOwnerFlowBuilder(string clientId, string clientName, string clientSecret) =>
            new ClientRegistrationBuilder(clientId, clientName, clientSecret, "password");

        public static ClientRegistrationBuilder CreateClientCredentialsFlowBuilder(string clientId, string clientName, string clientSecret) =>
            new ClientRegistrationBuilder(clientId, clientName, clientSecret, "client_credentials");

        public ClientRegistrationBuilder AddScopeRestriction(string scope) => Set(r => r.Scopes.Add(scope));

        public ClientRegistrationBuilder DisableConsent() => Set(r => r.RequireConsent = false);

        public ClientRegistrationBuilder EnableAlwaysIncludeUserClaimsInIdToken() => Set(r => r.AlwaysIncludeUserClaimsInIdToken = true);

        public ClientRegistrationBuilder EnableUpdateAccessTokenClaimsOnRefresh() => Set(r => r.UpdateAccessTokenClaimsOnRefresh = true);

        public ClientRegistrationBuilder EnableAlwaysSendClientClaims() => Set(r => r.AlwaysSendClientClaims = true);

        public ClientRegistrationBuilder SetAccessTokenLifetime(TimeSpan lifetime) => Set(r => r.AccessTokenLifetime = (int)lifetime.TotalSeconds);

        public ClientRegistrationBuilder SetIdentityTokenLifetime(TimeSpan lifetime) => Set(r => r.IdentityTokenLifetime = (int)lifetime.TotalSeconds);

        public ClientRegistrationBuilder EnableAllowOfflineAccess() => Set(r => r.AllowOfflineAccess = true);

        public ClientRegistration Build() => registration;

        private ClientRegistrationBuilder Set(Action<ClientRegistration> change)
        {
            change(registration);
            return this;
        }
    }

    public sealed class ClientRegistrationResponse
    {
        public bool IsError { get; set; }

        public IEnumerable<ClientRegistration> Clients { get; set; }

        public string ErrorReason { get; set; }
    }

    public sealed class ManagementClient : IDisposable
    {
        private readonly HttpClient httpClient;

        public ManagementClient(string address)
        {
            httpClient = new HttpClient { BaseAddress = new Uri(new Uri(address), "/identitymanager/api/") };
        }

        public ManagementClient(string address, string userName, SecureString password)
            : this(address)
        {
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password.ToUnsecureString()));
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
        }

        public Task<ClientRegistrationResponse> GetClientAsync(string clientId) =>
            SendAsync(new HttpRequestMessage(HttpMethod.Get, "clients/" + Uri.EscapeDataString(clientId)));

        public Task<ClientRegistrationResponse> AddClientAsync(ClientRegistration registration) =>
            SendAsync(new HttpRequestMessage(HttpMethod.Post, "clients") { Content = ToJson(registration) });

        public Task<ClientRegistrationResponse> UpdateClientAsync(ClientRegistration registration) =>
            SendAsync(new HttpRequestMessage(HttpMethod.Put, "clients/" + Uri.EscapeDataString(registration.ClientId)) { Content = ToJson(registration) });

        public void Dispose() => httpClient.Dispose();

        private static HttpContent ToJson(ClientRegistration registration) =>
            new StringContent(JsonSerializer.Serialize(registration), Encoding.UTF8, "application/json");

        private async Task<ClientRegistrationResponse> SendAsync(HttpRequestMessage request)
        {
            using (request)
            using (var response = await httpClient.SendAsync(request).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return new ClientRegistrationResponse { IsError = true, ErrorReason = string.Format("{0} {1}", (int)response.StatusCode, body).Trim() };
                }

                return new ClientRegistrationResponse { Clients = JsonSerializer.Deserialize<List<ClientRegistration>>(body) };
            }
        }
    }
}
