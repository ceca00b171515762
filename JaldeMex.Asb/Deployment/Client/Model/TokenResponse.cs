namespace JaldeMex.Asb.Deployment.Client.Model
{
    using Newtonsoft.Json;

    /// <summary>
    /// The identity server's (AIM, OAuth 2) answer to a token request.
    /// </summary>
    public class TokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
