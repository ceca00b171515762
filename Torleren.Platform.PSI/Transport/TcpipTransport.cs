namespace Torleren.Platform.Transport
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using IXRORIO.Configuration.Abstractions;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Tasks.Diagnostics;

    /// <summary>
    /// Whether a session is the client end or the server end.
    /// </summary>
    public enum SessionServiceType
    {
        Client,
        Server
    }

    /// <summary>
    /// Gives the SSL settings that PSI sessions use.
    /// </summary>
    public interface ISecureStreamConfigurationProvider
    {
        bool CheckCertificateRevocation();

        string GetCertifcateThumbprint();

        SecurityMode GetSecurityMode();
    }

    /// <summary>
    /// SSL settings naming the certificate by its thumbprint (looked up in the current user's and
    /// the machine's personal store).
    /// </summary>
    public sealed class SimpleSecureStreamConfiguration : ISecureStreamConfiguration
    {
        public SimpleSecureStreamConfiguration(string thumbprint, SecurityMode securityMode, bool checkCertificateRevocation = false)
        {
            SecurityMode = (SecureStreamMode)securityMode;
            CheckCertificateRevocation = checkCertificateRevocation;
            ServerCertificate = FindCertificate(thumbprint, StoreLocation.CurrentUser) ?? FindCertificate(thumbprint, StoreLocation.LocalMachine);
        }

        public SecureStreamMode SecurityMode { get; }

        public X509Certificate2 ServerCertificate { get; }

        public bool CheckCertificateRevocation { get; }

        private static X509Certificate2 FindCertificate(string thumbprint, StoreLocation location)
        {
            if (string.IsNullOrEmpty(thumbprint))
            {
                return null;
            }

            try
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).OfType<X509Certificate2>().FirstOrDefault();
            }
            catch (Exception ex) when (ex is CryptographicException || ex is PlatformNotSupportedException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Makes the session stream settings from an ISecureStreamConfigurationProvider.
    /// </summary>
    public sealed class SimpleSecureStreamConfigurationFactory : ISecureStreamConfigurationFactory, IDisposable
    {
        private readonly ISecureStreamConfigurationProvider provider;

        public SimpleSecureStreamConfigurationFactory(ISecureStreamConfigurationProvider provider)
        {
            this.provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        public ISecureStreamConfiguration CreateClientConfiguration() => Create();

        public ISecureStreamConfiguration CreateServerConfiguration() => Create();

        public void Dispose()
        {
        }

        private ISecureStreamConfiguration Create()
        {
            return new SimpleSecureStreamConfiguration(provider.GetCertifcateThumbprint(), provider.GetSecurityMode(), provider.CheckCertificateRevocation());
        }
    }

    public sealed class TcpipTransportSettings
    {
        public static TcpipTransportSettings Default { get; } = new TcpipTransportSettings();

        /// <summary>Milliseconds between connection attempts of a client session.</summary>
        public int ClientRetryTime { get; set; } = SessionHost.ClientRetryTime;
    }

    public static class TcpipHelper
    {
        /// <summary>The addresses of a host name or IP address string.</summary>
        public static IPAddress[] GetAddresses(string host)
        {
            return IPAddress.TryParse(host, out var address) ? new[] { address } : Dns.GetHostAddresses(host);
        }

        /// <summary>Wraps a stream in SSL when the configuration asks for it and has its certificate.</summary>
        internal static Stream Secure(Stream stream, ISecureStreamConfiguration config, bool server, string resourceName, out string description)
        {
            if (config == null || config.SecurityMode == SecureStreamMode.None || config.ServerCertificate == null)
            {
                description = "None";
                return stream;
            }

            var expected = config.ServerCertificate;
            var ssl = new SslStream(stream, false, (s, cert, chain, errors) =>
                server || (cert != null && string.Equals(new X509Certificate2(cert).Thumbprint, expected.Thumbprint, StringComparison.OrdinalIgnoreCase)));
            if (server)
            {
                ssl.AuthenticateAsServer(expected, false, config.CheckCertificateRevocation);
            }
            else
            {
                ssl.AuthenticateAsClient(resourceName, null, config.CheckCertificateRevocation);
            }

            description = "SSL " + ssl.SslProtocol;
            return ssl;
        }
    }

    /// <summary>
    /// A session transport over TCP to one address and port.
    /// </summary>
    public class TcpipTransport : ITransport
    {
        private readonly string hostName;
        private readonly string address;
        private readonly int port;
        private readonly ISecureStreamConfigurationFactory configFactory;

        public TcpipTransport(ITaskQueue taskQueue, string hostName, string address, int port, IDiagnosticService diagnostics,
                              ISecureStreamConfigurationFactory configFactory)
        {
            TaskQueue = taskQueue;
            this.hostName = hostName;
            this.address = address;
            this.port = port;
            this.configFactory = configFactory;
        }

        public ITaskQueue TaskQueue { get; }

        public string Remote => address + ":" + port;

        public Stream Connect(int timeoutMilliseconds, out string securityDescription)
        {
            var client = new TcpClient(IPAddress.Parse(address).AddressFamily) { NoDelay = true };
            try
            {
                using (var cts = new CancellationTokenSource(timeoutMilliseconds))
                {
                    try
                    {
#if NET
                        client.ConnectAsync(IPAddress.Parse(address), port, cts.Token).AsTask().GetAwaiter().GetResult();
#else
                        var connect = client.ConnectAsync(IPAddress.Parse(address), port);
                        if (System.Threading.Tasks.Task.WhenAny(connect, System.Threading.Tasks.Task.Delay(timeoutMilliseconds)).GetAwaiter().GetResult() != connect)
                        {
                            throw new OperationCanceledException();
                        }

                        connect.GetAwaiter().GetResult();
#endif
                    }
                    catch (OperationCanceledException)
                    {
                        throw new TimeoutException("No answer from " + Remote + ".");
                    }
                }

                return TcpipHelper.Secure(client.GetStream(), configFactory?.CreateClientConfiguration(), false, hostName, out securityDescription);
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Accepts session transports over TCP on one local address and port.
    /// </summary>
    public class TcpipListener : ITransportListener
    {
        private readonly TcpListener listener;
        private readonly ISecureStreamConfigurationFactory configFactory;
        private volatile bool running;

        public TcpipListener(IPAddress address, int port, ISecureStreamConfigurationFactory configFactory)
        {
            listener = new TcpListener(address, port);
            this.configFactory = configFactory;
        }

        /// <summary>The port listened on (the one chosen by the system when 0 was asked for).</summary>
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start(Action<Stream, string, string> accepted)
        {
            listener.Start();
            running = true;
            new Thread(() =>
            {
                while (running)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }

                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            client.NoDelay = true;
                            var stream = TcpipHelper.Secure(client.GetStream(), configFactory?.CreateServerConfiguration(), true, null, out var security);
                            accepted(stream, client.Client.RemoteEndPoint?.ToString(), security);
                        }
                        catch (Exception)
                        {
                            client.Dispose();
                        }
                    });
                }
            }) { IsBackground = true, Name = "TcpipListener " + Port }.Start();
        }

        public void Stop()
        {
            running = false;
            listener.Stop();
        }
    }
}
