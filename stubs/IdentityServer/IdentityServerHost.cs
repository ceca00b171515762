// Stand-in for the identity manager (AIM) server: an HttpListener on 127.0.0.1 serving, under
// "/identitymanager", the OpenID discovery document, its signing keys (JWKS), an OAuth2 token
// endpoint (client credentials, password and refresh token grants; RS256 JWT access tokens) and
// the management API that registers clients. Users and their passwords are given at start; a user
// may sign in qualified by this machine's name or localhost ("HOST\user"), as a local account.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using ArchestrA.IdentityManager;
using Microsoft.IdentityModel.Tokens;

namespace IdentityServer
{
    public sealed class IdentityServerHost : IDisposable
    {
        private const string Root = "/identitymanager";

        /// <summary>
        /// Scopes that name the user or the session rather than an API; they never become audiences.
        /// </summary>
        private static readonly HashSet<string> IdentityScopes = new HashSet<string> { "openid", "profile", "roles", "offline_access" };

        private readonly HttpListener listener = new HttpListener();
        private readonly IDictionary<string, string> users;
        private readonly Dictionary<string, ClientRegistration> clients = new Dictionary<string, ClientRegistration>();
        private readonly Dictionary<string, (string ClientId, string User, string Scope)> refreshTokens = new Dictionary<string, (string, string, string)>();
        private readonly RsaSecurityKey signingKey;
        private readonly Task loop;
        private volatile bool stopped;

        private IdentityServerHost(int port, IDictionary<string, string> users)
        {
            this.users = users;
            var rsa = new RSACryptoServiceProvider(2048);
            signingKey = new RsaSecurityKey(rsa.ExportParameters(true)) { KeyId = Guid.NewGuid().ToString("N") };
            Address = string.Format("http://127.0.0.1:{0}/", port);
            listener.Prefixes.Add(Address);
            listener.Start();
            loop = Task.Run(Listen);
        }

        /// <summary>
        /// The server address, e.g. "http://127.0.0.1:5000/", with a trailing slash.
        /// </summary>
        public string Address { get; }

        public string Issuer => Address.TrimEnd('/') + Root;

        /// <summary>
        /// Starts on the given port, or on a free one when port is 0.
        /// </summary>
        public static IdentityServerHost Start(IDictionary<string, string> users, int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            return new IdentityServerHost(port, users);
        }

        public void Dispose()
        {
            stopped = true;
            listener.Close();
            loop.Wait(5000);
        }

        private async Task Listen()
        {
            while (!stopped)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (stopped)
                {
                    return;
                }

                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                int status;
                object body;
                lock (clients)
                {
                    status = Handle(context.Request, out body);
                }

                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
                response.StatusCode = status;
                response.ContentType = "application/json";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                response.Close();
            }
        }

        private int Handle(HttpListenerRequest request, out object body)
        {
            var path = request.Url.AbsolutePath;
            body = new { error = "not_found" };
            if (!path.StartsWith(Root, StringComparison.OrdinalIgnoreCase))
            {
                return 404;
            }

            path = path.Substring(Root.Length);
            if (path == "/.well-known/openid-configuration")
            {
                // The discovery document carries only these five entries, while OpenID Connect
                // discovery also requires authorization_endpoint, response_types_supported and
                // subject_types_supported, which this stub leaves out.
                body = new Dictionary<string, object>
                {
                    ["issuer"] = Issuer,
                    ["jwks_uri"] = Issuer + "/.well-known/openid-configuration/jwks",
                    ["token_endpoint"] = Issuer + "/connect/token",
                    ["grant_types_supported"] = new[] { "client_credentials", "password", "refresh_token" },
                    ["id_token_signing_alg_values_supported"] = new[] { "RS256" }
                };
                return 200;
            }

            if (path == "/.well-known/openid-configuration/jwks")
            {
                var key = signingKey.Parameters;
                body = new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = signingKey.KeyId, e = Base64UrlEncoder.Encode(key.Exponent), n = Base64UrlEncoder.Encode(key.Modulus) } } };
                return 200;
            }

            if (path == "/connect/token" && request.HttpMethod == "POST")
            {
                return Token(request, out body);
            }

            if (path.StartsWith("/api/clients", StringComparison.Ordinal))
            {
                return Clients(request, Uri.UnescapeDataString(path.Substring("/api/clients".Length).TrimStart('/')), out body);
            }

            return 404;
        }

        /// <summary>
        /// Management API: anonymous calls stand for the signed-in Windows administrator; Basic
        /// credentials must name a known user.
        /// </summary>
        private int Clients(HttpListenerRequest request, string clientId, out object body)
        {
            var credentials = Basic(request);
            if (credentials != null && !(users.TryGetValue(credentials.Value.Name, out var password) && password == credentials.Value.Secret))
            {
                body = new { error = "unauthorized" };
                return 401;
            }

            switch (request.HttpMethod)
            {
                case "GET":
                    body = clients.TryGetValue(clientId, out var found) ? new[] { found } : new ClientRegistration[0];
                    return 200;

                case "POST":
                case "PUT":
                    var registration = JsonSerializer.Deserialize<ClientRegistration>(new StreamReader(request.InputStream).ReadToEnd());
                    if (request.HttpMethod == "POST" && clients.ContainsKey(registration.ClientId))
                    {
                        body = new { error = "client already exists" };
                        return 409;
                    }

                    if (request.HttpMethod == "PUT" && (registration.ClientId != clientId || !clients.ContainsKey(clientId)))
                    {
                        body = new { error = "client not found" };
                        return 404;
                    }

                    clients[registration.ClientId] = registration;
                    body = new[] { registration };
                    return 200;

                default:
                    body = new { error = "method not allowed" };
                    return 405;
            }
        }

        private int Token(HttpListenerRequest request, out object body)
        {
            var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
            var credentials = Basic(request) ?? (form["client_id"], form["client_secret"]);
            var grant = form["grant_type"];
            if (!clients.TryGetValue(credentials.Name ?? string.Empty, out var client) || client.ClientSecret != credentials.Secret)
            {
                // A client that sent Basic credentials still gets 400 here, while OAuth 2.0
                // answers such a client with 401 and a WWW-Authenticate header naming the scheme
                // it used.
                body = new { error = "invalid_client" };
                return 400;
            }

            string user = null;
            string scope = form["scope"];
            if (grant == "refresh_token")
            {
                if (!refreshTokens.TryGetValue(form["refresh_token"] ?? string.Empty, out var granted) || granted.ClientId != client.ClientId)
                {
                    body = new { error = "invalid_grant" };
                    return 400;
                }

                refreshTokens.Remove(form["refresh_token"]);
                user = granted.User;
                // Any scope sent with the refresh request is ignored and the scope first granted
                // is reused, whereas OAuth 2.0 lets the client ask for a narrower one.
                scope = granted.Scope;
            }
            else if (grant != client.GrantType)
            {
                // A grant type other than the client's own gets unauthorized_client here even when
                // this server does not support that grant type at all, where OAuth 2.0 answers
                // with unsupported_grant_type.
                body = new { error = "unauthorized_client" };
                return 400;
            }
            else if (grant == "password" && !(users.TryGetValue(LocalUser(form["username"]), out var password) && password == form["password"]))
            {
                body = new { error = "invalid_grant" };
                return 400;
            }
            else
            {
                user = form["username"];
            }

            var scopes = string.IsNullOrWhiteSpace(scope) ? client.Scopes : scope.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (scopes.Except(client.Scopes).Any())
            {
                body = new { error = "invalid_scope" };
                return 400;
            }

            var claims = new List<Claim> { new Claim("client_id", client.ClientId), new Claim("jti", Guid.NewGuid().ToString("N")) };
            claims.AddRange(scopes.Select(s => new Claim("scope", s)));
            var audiences = scopes.Where(s => !IdentityScopes.Contains(s)).DefaultIfEmpty(Issuer + "/resources");
            claims.AddRange(audiences.Select(a => new Claim("aud", a)));
            if (user != null)
            {
                claims.Add(new Claim("sub", user));
            }

            var now = DateTime.UtcNow;
            var token = new JwtSecurityTokenHandler().CreateEncodedJwt(
                Issuer, null, new ClaimsIdentity(claims), now, now.AddSeconds(client.AccessTokenLifetime), now, new SigningCredentials(signingKey, SecurityAlgorithms.RsaSha256));
            // The reply goes out without the Cache-Control: no-store header that OAuth 2.0
            // requires on any response carrying tokens.
            var reply = new Dictionary<string, object> { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = client.AccessTokenLifetime, ["scope"] = string.Join(" ", scopes) };
            if (user != null && client.AllowOfflineAccess && scopes.Contains("offline_access"))
            {
                var refreshToken = Guid.NewGuid().ToString("N");
                refreshTokens[refreshToken] = (client.ClientId, user, string.Join(" ", scopes));
                reply["refresh_token"] = refreshToken;
            }

            body = reply;
            return 200;
        }

        /// <summary>
        /// A user of this machine, as Windows names a local account: "HOST\user" with this machine's name or localhost.
        /// </summary>
        private static string LocalUser(string name)
        {
            foreach (var host in new[] { Environment.MachineName, "localhost" })
            {
                if (name != null && name.StartsWith(host + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    return name.Substring(host.Length + 1);
                }
            }

            return name ?? string.Empty;
        }

        /// <summary>
        /// The Basic credentials of the request; OAuth clients form-encode id and secret first.
        /// </summary>
        private static (string Name, string Secret)? Basic(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
            return (HttpUtility.UrlDecode(pair[0]), HttpUtility.UrlDecode(pair.Length > 1 ? pair[1] : string.Empty));
        }
    }
}
