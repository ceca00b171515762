/*
 * Calls the deployment server's device endpoints over HTTP with a bearer token fetched from the
 * identity server on first use. Each public method builds a path under DevicesPath. The untyped
 * SendAsync attaches the token and any JSON body. The typed SendAsync adds a status check and JSON
 * parsing, while ReplaceDeviceAsync reads only the status. The token stays in accessToken for the
 * life of the instance, and one HttpClient serves both token and device calls until Dispose.
 */
namespace JaldeMex.Asb.Deployment.Client
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security;
    using System.Text;
    using System.Threading.Tasks;
    using JaldeMex.Asb.Deployment.Client.Model;
    using JaldeMex.Asb.Deployment.Core.Model;
    using Newtonsoft.Json;

    /// <summary>
    /// REST client of the deployment server's device registry
    /// (&lt;server&gt;/api/asb/DeploymentServer/devices). It signs in at the identity server (AIM)
    /// with the resource-owner password flow (client id and secret, user name and password,
    /// scope) and sends the bearer token with each request.
    /// </summary>
    public sealed class DeploymentClient : IDisposable
    {
        private const string DevicesPath = "api/asb/DeploymentServer/devices";
        private readonly HttpClient httpClient;
        private readonly Uri aimServerAddress;
        private readonly string clientId;
        private readonly string clientSecret;
        private readonly string userName;
        private readonly SecureString userPassword;
        private readonly string scope;
        private string accessToken;

        public DeploymentClient(string deploymentServerUrl, string aimServerAddress, string clientId, string clientSecret, string userName, SecureString userPassword, string scope)
        {
            var serverUrl = deploymentServerUrl.EndsWith("/", StringComparison.Ordinal) ? deploymentServerUrl : deploymentServerUrl + "/";
            this.httpClient = new HttpClient { BaseAddress = new Uri(serverUrl) };
            this.aimServerAddress = new Uri(aimServerAddress);
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            this.userName = userName;
            this.userPassword = userPassword;
            this.scope = scope;
        }

        public async Task<IEnumerable<DeviceEntity>> GetDevicesAsync()
        {
            return await this.SendAsync<List<DeviceEntity>>(HttpMethod.Get, DevicesPath, null).ConfigureAwait(false);
        }

        public Task<DeviceEntity> GetDeviceAsync(string id)
        {
            // Escaping keeps characters such as "/" or "?" inside the one id segment; a null id
            // throws here.
            return this.SendAsync<DeviceEntity>(HttpMethod.Get, DevicesPath + "/" + Uri.EscapeDataString(id), null);
        }

        public Task<DeviceEntity> CreateDeviceAsync(DeviceEntity device)
        {
            return this.SendAsync<DeviceEntity>(HttpMethod.Post, DevicesPath, device);
        }

        /// <returns>true when the server accepted the replacement</returns>
        public async Task<bool> ReplaceDeviceAsync(string id, DeviceEntity device)
        {
            // Unlike the typed calls, there is no EnsureSuccessStatusCode here, so a rejected PUT
            // yields false rather than an exception; transport errors still throw.
            using (var response = await this.SendAsync(HttpMethod.Put, DevicesPath + "/" + Uri.EscapeDataString(id), device).ConfigureAwait(false))
            {
                return response.IsSuccessStatusCode;
            }
        }

        public void Dispose()
        {
            this.httpClient.Dispose();
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string path, object body)
        {
            using (var response = await this.SendAsync(method, path, body).ConfigureAwait(false))
            {
                // A non-success status throws HttpRequestException before the body is parsed.
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }

        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object body)
        {
            var request = new HttpRequestMessage(method, path);
            // The token is requested for every call, but only the first one reaches the identity
            // server.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await this.GetAccessTokenAsync().ConfigureAwait(false));
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }

            return await this.httpClient.SendAsync(request).ConfigureAwait(false);
        }

        private async Task<string> GetAccessTokenAsync()
        {
            // A token from an earlier call is returned without any network call.
            if (this.accessToken != null)
            {
                return this.accessToken;
            }

            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "password" },
                { "client_id", this.clientId },
                { "client_secret", this.clientSecret },
                { "username", this.userName },
                { "password", new NetworkCredential(string.Empty, this.userPassword).Password },
                { "scope", this.scope },
            });

            // The absolute URI bypasses BaseAddress. "connect/token" is appended to the AIM
            // address only when it ends in "/"; otherwise it replaces the last path segment.
            using (var response = await this.httpClient.PostAsync(new Uri(this.aimServerAddress, "connect/token"), form).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var token = JsonConvert.DeserializeObject<TokenResponse>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                // Only AccessToken is stored; TokenType and ExpiresIn are not used.
                this.accessToken = token.AccessToken;
                return this.accessToken;
            }
        }
    }
}
