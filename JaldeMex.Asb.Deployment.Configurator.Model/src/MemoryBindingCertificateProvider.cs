/*
 * Holds a certificate in memory and, each time a binding certificate is requested, adds it to the
 * local machine's personal store. It then returns a BindingCertificate identified by the
 * certificate's hash.
 */
using System.Security.Cryptography.X509Certificates;
using JaldeMex.Asb.Deployment.Certificate.Management;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    internal class MemoryBindingCertificateProvider : IBindingCertificateProvider
    {
        public MemoryBindingCertificateProvider(X509Certificate2 certificate)
        {
            this.certificate = certificate;
        }

        public IBindingCertificate GetBindingCertificate()
        {
            // This runs on every call with no caching here, unlike
            // MemorySigningCertificateProvider.
            X509Utilities.AddToStore(this.certificate, StoreName.My, StoreLocation.LocalMachine);
            return new BindingCertificate(this.certificate.GetCertHash());
        }

        private readonly X509Certificate2 certificate;
    }
}
