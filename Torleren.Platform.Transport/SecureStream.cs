using System;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Torleren.Platform.Transport
{
    /// <summary>
    /// How a session stream is protected.
    /// </summary>
    public enum SecureStreamMode
    {
        None = 0,
        SslOnly = 1
    }

    /// <summary>
    /// The security settings of one end of a session stream.
    /// </summary>
    public interface ISecureStreamConfiguration
    {
        SecureStreamMode SecurityMode { get; }

        X509Certificate2 ServerCertificate { get; }

        bool CheckCertificateRevocation { get; }
    }

    /// <summary>
    /// Gives the security settings for the client and the server end of session streams.
    /// </summary>
    public interface ISecureStreamConfigurationFactory
    {
        ISecureStreamConfiguration CreateClientConfiguration();

        ISecureStreamConfiguration CreateServerConfiguration();
    }

    /// <summary>
    /// Wraps a freshly connected stream in TLS when the configuration asks for it.
    /// </summary>
    internal static class SecureStreamHelper
    {
        public static Stream Secure(Stream stream, ISecureStreamConfiguration config, bool server, string resourceName, out string description)
        {
            if (config == null || config.SecurityMode == SecureStreamMode.None || config.ServerCertificate == null)
            {
                description = "None";
                return stream;
            }
            X509Certificate2 expected = config.ServerCertificate;
            var ssl = new SslStream(stream, false, (s, cert, chain, errors) =>
                server || (cert != null && string.Equals(new X509Certificate2(cert).Thumbprint, expected.Thumbprint, StringComparison.OrdinalIgnoreCase)));
            if (server)
            {
                ssl.AuthenticateAsServer(expected, false, System.Security.Authentication.SslProtocols.None, config.CheckCertificateRevocation);
            }
            else
            {
                ssl.AuthenticateAsClient(resourceName, null, System.Security.Authentication.SslProtocols.None, config.CheckCertificateRevocation);
            }
            description = "SSL " + ssl.SslProtocol + " " + ssl.CipherAlgorithm;
            return ssl;
        }
    }
}
