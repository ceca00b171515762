using System.Net;
using System.Security;
using System.Threading.Tasks;
using System.Web.Http;
using ArchestrA.Identity;

namespace JaldeMex.Web.Http
{
    /// <summary>Gets access tokens for the ASB services.</summary>
    public interface IAsbTokenWebClient
    {
        Task<ITokenResponse> GetTokenAsync();

        /// <summary>A token for the user (resource-owner password grant) with the scope; a refused user or password throws Forbidden.</summary>
        Task<ITokenResponse> GetTokenAsync(string userName, SecureString password, string scope);
    }

    /// <summary>
    /// Asks the identity server at the base address for a client-credentials token.
    /// </summary>
    public class AsbTokenWebClient : IAsbTokenWebClient
    {
        private readonly string baseAddress;
        private readonly string clientId;
        private readonly string clientSecret;

        public AsbTokenWebClient(string baseAddress, string clientId, string clientSecret)
        {
            this.baseAddress = baseAddress;
            this.clientId = clientId;
            this.clientSecret = clientSecret;
        }

        public async Task<ITokenResponse> GetTokenAsync()
        {
            var secret = new SecureString();
            foreach (var c in this.clientSecret ?? string.Empty)
            {
                secret.AppendChar(c);
            }

            using (var client = new IdentityClient(this.baseAddress, this.clientId, secret))
            {
                return await client.RequestClientCredentialsAsync(null).ConfigureAwait(false);
            }
        }

        public async Task<ITokenResponse> GetTokenAsync(string userName, SecureString password, string scope)
        {
            var secret = new SecureString();
            foreach (var c in this.clientSecret ?? string.Empty)
            {
                secret.AppendChar(c);
            }

            using (var client = new IdentityClient(this.baseAddress, this.clientId, secret))
            {
                var token = await client.RequestResourceOwnerTokenAsync(userName, password, scope).ConfigureAwait(false);
                if (token.Error == "invalid_grant")
                {
                    // A refused user or password, which the sign-in's callers read as Forbidden.
                    throw new HttpResponseException(HttpStatusCode.Forbidden);
                }

                return token;
            }
        }
    }
}
