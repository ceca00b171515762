namespace JaldeMex.Asb.Deployment.Core.Common
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Finds deployment servers on the local network by SSDP: an M-SEARCH for the deployment
    /// server type is multicast, and each answer gives the server's address (LOCATION) and the
    /// thumbprint of its certificate authority (X-CA-THUMBPRINT). After each new answer, and once
    /// more when a timed search ends (none found included), the callback gets all servers found so
    /// far, as "host:port" → thumbprint.
    /// </summary>
    public sealed class SsdpClient : IDisposable
    {
        public const string SearchTarget = "urn:torleren-com:service:DeploymentServer:1";
        private static readonly IPEndPoint MulticastEndPoint = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
        private readonly Action<IEnumerable<KeyValuePair<string, string>>> onServersFound;
        private readonly Dictionary<string, string> servers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private UdpClient udpClient;

        public SsdpClient(Action<IEnumerable<KeyValuePair<string, string>>> onServersFound)
        {
            this.onServersFound = onServersFound;
        }

        /// <summary>
        /// Sends the search. Without a timeout, answers are taken until Dispose; with one, this
        /// waits that long, stops listening and calls back with what was found.
        /// </summary>
        public void BeginSearch(TimeSpan? timeout = null)
        {
            this.udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            var request = Encoding.ASCII.GetBytes(string.Format(
                CultureInfo.InvariantCulture,
                "M-SEARCH * HTTP/1.1\r\nHOST: {0}\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: {1}\r\n\r\n",
                MulticastEndPoint,
                SearchTarget));
            this.udpClient.Send(request, request.Length, MulticastEndPoint);
            this.udpClient.BeginReceive(this.OnReceive, this.udpClient);

            if (timeout.HasValue)
            {
                Thread.Sleep(timeout.Value);
                this.Dispose();
                lock (this.servers)
                {
                    this.onServersFound(this.servers.ToArray());
                }
            }
        }

        public void Dispose()
        {
            var client = Interlocked.Exchange(ref this.udpClient, null);
            client?.Close();
        }

        /// <summary>
        /// Reads "LOCATION" and "X-CA-THUMBPRINT" from an SSDP answer.
        /// </summary>
        private static KeyValuePair<string, string>? ParseResponse(string response)
        {
            var headers = response.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(new[] { ':' }, 2))
                .Where(parts => parts.Length == 2)
                .GroupBy(parts => parts[0].Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
            Uri location;
            string thumbprint;
            if (headers.TryGetValue("LOCATION", out var locationText) && Uri.TryCreate(locationText, UriKind.Absolute, out location)
                && headers.TryGetValue("X-CA-THUMBPRINT", out thumbprint))
            {
                return new KeyValuePair<string, string>(location.Authority, thumbprint);
            }

            return null;
        }

        private void OnReceive(IAsyncResult result)
        {
            var client = (UdpClient)result.AsyncState;
            byte[] data;
            try
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                data = client.EndReceive(result, ref remote);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                return;
            }

            var server = ParseResponse(Encoding.ASCII.GetString(data));
            if (server.HasValue)
            {
                KeyValuePair<string, string>[] found;
                lock (this.servers)
                {
                    this.servers[server.Value.Key] = server.Value.Value;
                    found = this.servers.ToArray();
                }

                this.onServersFound(found);
            }

            try
            {
                client.BeginReceive(this.OnReceive, client);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
