// Belongs to Torleren.PelnoVik.PlatformHostBase (Torleren.PelnoVik/PlatformHostBase/); compiled here until it moves there.
namespace Torleren.PelnoVik.PlatformHostBase
{
    using System;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using Microsoft.Win32;
    using Torleren.Platform.Transport;

    /// <summary>
    /// The platform's session security, as installed: HKLM\SOFTWARE\Torleren\Platform "SecurityModel" ("None" or "SslOnly")
    /// and, for SslOnly, "CertificateThumbprint" of a certificate in the machine's personal store.
    /// </summary>
    public sealed class TorlerenSecureStreamConfigurationFactory : ISecureStreamConfigurationFactory
    {
        private const string PlatformKey = @"SOFTWARE\Torleren\Platform";

        private TorlerenSecureStreamConfigurationFactory()
        {
        }

        /// <summary>
        /// The private constructor makes this the only instance, and it holds no state.
        /// </summary>
        public static TorlerenSecureStreamConfigurationFactory Instance { get; } = new TorlerenSecureStreamConfigurationFactory();

        /// <summary>The installed security model, or null when none is installed (hosts then do not start).</summary>
        public ISecureStreamConfiguration SecurityModel
        {
            get
            {
                // The registry is read again on every access, so a changed setting takes effect at
                // the next request without a restart.
                using (var key = Registry.LocalMachine.OpenSubKey(PlatformKey))
                {
                    // A missing key, a missing or non-string value, or an unknown mode name all
                    // give null. The name is matched ignoring case, so "sslonly" is read as
                    // SslOnly.
                    if (!(key?.GetValue("SecurityModel") is string model) || !Enum.TryParse(model, true, out SecureStreamMode mode))
                    {
                        return null;
                    }

                    // Only SslOnly looks up a certificate; other modes carry a null certificate.
                    return new Configuration(mode, mode == SecureStreamMode.SslOnly ? FindCertificate(key.GetValue("CertificateThumbprint") as string) : null);
                }
            }
        }

        /// <summary>
        /// Clients and servers get identical settings, read from the same registry values.
        /// </summary>
        public ISecureStreamConfiguration CreateClientConfiguration() => this.SecurityModel;

        public ISecureStreamConfiguration CreateServerConfiguration() => this.SecurityModel;

        private static X509Certificate2 FindCertificate(string thumbprint)
        {
            // A missing or empty thumbprint gives SslOnly with no certificate, not a null
            // configuration.
            if (string.IsNullOrEmpty(thumbprint))
            {
                return null;
            }

            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                // Passing false matches the thumbprint without checking the certificate's
                // validity. No match gives null.
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).OfType<X509Certificate2>().FirstOrDefault();
            }
            finally
            {
                // The finally closes the store even when Find throws.
                store.Close();
            }
        }

        private sealed class Configuration : ISecureStreamConfiguration
        {
            public Configuration(SecureStreamMode mode, X509Certificate2 certificate)
            {
                this.SecurityMode = mode;
                this.ServerCertificate = certificate;
            }

            public SecureStreamMode SecurityMode { get; }

            public X509Certificate2 ServerCertificate { get; }

            public bool CheckCertificateRevocation => false;
        }
    }
}
