/*
 * Wraps an HttpClient bound to one base address with JSON handling: request bodies are serialized
 * with Json.NET as UTF-8 JSON. Every reply passes through EnsureSuccess before anything is read,
 * so a non-success status surfaces as an HttpResponseException carrying the response. Get, Post
 * and PostFile deserialize the reply body into T, while Put and Delete return true or throw.
 * EmptyRequest alone reports a failing status as false. All instances share one static handler and
 * its connections.
 */
using System;
using System.IO;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;

namespace JaldeMex.Web.Http
{
    /// <summary>
    /// JSON over HTTP to one ASB service base address; an optional bearer token is sent with every request. A failing
    /// response throws an HttpResponseException with its status.
    /// </summary>
    public class AsbWebClient : IAsbWebClient, IDisposable
    {
        // One handler for all clients, so their requests share its connections instead of each leaving its own open.
        private static readonly HttpClientHandler Handler = new HttpClientHandler();

        private readonly HttpClient httpClient;

        public AsbWebClient(string baseAddress)
            : this(baseAddress, null)
        {
        }

        public AsbWebClient(string baseAddress, string accessToken)
        {
            this.httpClient = new HttpClient(Handler, false) { BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/") };
            this.httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (!string.IsNullOrEmpty(accessToken))
            {
                this.httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }
        }

        /// <summary>A client over the same connection, base address and token as the given one.</summary>
        protected AsbWebClient(AsbWebClient client)
        {
            // Both objects share one HttpClient, so disposing either one leaves the other
            // unusable.
            this.httpClient = client.httpClient;
        }

        public Uri BaseAddress => this.httpClient.BaseAddress;

        public async Task<T> GetAsync<T>(string relativeUri)
        {
            using (var response = await this.httpClient.GetAsync(relativeUri).ConfigureAwait(false))
            {
                return await ReadAsync<T>(response).ConfigureAwait(false);
            }
        }

        public async Task<T> PostAsync<T>(string relativeUri, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (var response = await this.httpClient.PostAsync(relativeUri, content).ConfigureAwait(false))
            {
                return await ReadAsync<T>(response).ConfigureAwait(false);
            }
        }

        public async Task<bool> DeleteAsync(string relativeUri)
        {
            using (var response = await this.httpClient.DeleteAsync(relativeUri).ConfigureAwait(false))
            {
                return EnsureSuccess(response);
            }
        }

        public async Task<bool> PutAsync(string relativeUri, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (var response = await this.httpClient.PutAsync(relativeUri, content).ConfigureAwait(false))
            {
                return EnsureSuccess(response);
            }
        }

        public async Task<T> PostFileAsync<T>(string relativeUri, Stream content, string fileName, IProgress<int> progress, CancellationToken ct)
        {
            using (var form = new MultipartFormDataContent())
            {
                // Disposing the form at the end of the block also disposes this StreamContent, and
                // the caller's stream with it.
                form.Add(new StreamContent(content), "file", fileName);
                using (var response = await this.httpClient.PostAsync(relativeUri, form, ct).ConfigureAwait(false))
                {
                    // Progress jumps straight to 100 once the response arrives; nothing is
                    // reported while the upload is under way.
                    progress?.Report(100);
                    return await ReadAsync<T>(response).ConfigureAwait(false);
                }
            }
        }

        public async Task<bool> EmptyRequest()
        {
            using (var response = await this.httpClient.GetAsync(string.Empty).ConfigureAwait(false))
            {
                return response.IsSuccessStatusCode;
            }
        }

        public void Dispose()
        {
            this.httpClient.Dispose();
        }

        private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
        {
            // The status is checked before reading, so an error body is never deserialized as T.
            EnsureSuccess(response);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<T>(json);
        }

        private static bool EnsureSuccess(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpResponseException(response);
            }

            return true;
        }
    }
}
