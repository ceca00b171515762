/*
 * Adds an in-memory certificate to the local machine's personal store on first request. It then
 * serves signing certificates by hash through a cached ExistingSigningCertificateProvider.
 */
using System.Security.Cryptography.X509Certificates;
using JaldeMex.Asb.Deployment.Certificate.Management;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    internal class MemorySigningCertificateProvider : ISigningCertificateProvider
    {
        public MemorySigningCertificateProvider(X509Certificate2 certificate)
        {
            this.certificate = certificate;
        }

        public ISigningCertificate GetSigningCertificate()
        {
            if (this.existingSigningCertificateProvider == null)
            {
                X509Utilities.AddToStore(this.certificate, StoreName.My, StoreLocation.LocalMachine);
                // From here on only the hash is used. Each SigningCertificate returned finds the
                // certificate again in the personal store when asked for it.
                this.existingSigningCertificateProvider = new ExistingSigningCertificateProvider(this.certificate.GetCertHash());
            }

            return this.existingSigningCertificateProvider.GetSigningCertificate();
        }

        private readonly X509Certificate2 certificate;

        private ISigningCertificateProvider existingSigningCertificateProvider;
    }
}
