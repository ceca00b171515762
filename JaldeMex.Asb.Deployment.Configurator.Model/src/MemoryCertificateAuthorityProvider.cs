/*
 * Turns an in-memory CA certificate into an authority by installing it in the local machine's
 * trusted root store on first use. It then wraps the certificate in a cached
 * ExistingCertificateAuthorityProvider.
 */
using System.Security.Cryptography.X509Certificates;

using JaldeMex.Asb.Deployment.Certificate.Management;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    internal class MemoryCertificateAuthorityProvider : ICertificateAuthorityProvider
    {
        public MemoryCertificateAuthorityProvider(IServerCertificateFactory factory, X509Certificate2 certificate)
        {
            this.factory = factory;
            this.certificate = certificate;
        }

        public ICertificateAuthority GetCertificateAuthority()
        {
            return this.GetExistingCertificateAuthorityProvider().GetCertificateAuthority();
        }

        private ExistingCertificateAuthorityProvider GetExistingCertificateAuthorityProvider()
        {
            if (this.existingCertificateAuthorityProvider == null)
            {
                // The store addition happens before the wrapper is built and only once. If it
                // throws, nothing is cached and the next call tries again.
                X509Utilities.AddToStore(this.certificate, StoreName.Root, StoreLocation.LocalMachine);

                // The certificate object is passed directly rather than looked up by hash, so no
                // store search follows the addition.
                this.existingCertificateAuthorityProvider = new ExistingCertificateAuthorityProvider(this.factory, this.certificate);
            }

            return this.existingCertificateAuthorityProvider;
        }

        private readonly IServerCertificateFactory factory;

        private readonly X509Certificate2 certificate;

        private ExistingCertificateAuthorityProvider existingCertificateAuthorityProvider;
    }
}
