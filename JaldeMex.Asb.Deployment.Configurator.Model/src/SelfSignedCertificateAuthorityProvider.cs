/*
 * Creates a new CA certificate from the given options on first request and hands it to a
 * MemoryCertificateAuthorityProvider, which installs it in the trusted root store. Later calls
 * reuse that provider, so one instance creates at most one CA.
 */
using System;
using JaldeMex.Asb.Deployment.Certificate.Management;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    internal class SelfSignedCertificateAuthorityProvider : ICertificateAuthorityProvider
    {
        public SelfSignedCertificateAuthorityProvider(IServerCertificateFactory factory, CertificateCreateOptions options)
        {
            this.factory       = factory;
            this.options       = options;
        }

        public ICertificateAuthority GetCertificateAuthority()
        {
            return this.GetMemoryCertificateAuthorityProvider().GetCertificateAuthority();
        }

        private MemoryCertificateAuthorityProvider GetMemoryCertificateAuthorityProvider()
        {
            if (this.memoryCertificateAuthorityProvider == null)
            {
                // The CA is valid for ten years from today's UTC date, the same span
                // CertificateAuthority gives the certificates it issues.
                this.memoryCertificateAuthorityProvider = new MemoryCertificateAuthorityProvider(this.factory, X509Utilities.CreateCertificateAuthorityCertificate(this.options, DateTime.UtcNow.Date.AddYears(10)));
            }

            return this.memoryCertificateAuthorityProvider;
        }

        private readonly IServerCertificateFactory factory;

        private readonly CertificateCreateOptions options;

        private MemoryCertificateAuthorityProvider memoryCertificateAuthorityProvider;
    }
}
