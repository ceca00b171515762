/*
 * Issues one signing certificate from the CA supplied by the authority provider, using options
 * fixed at construction. After that it delegates to an in-memory provider holding that
 * certificate.
 */
using System;
using JaldeMex.Asb.Deployment.Certificate.Management;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    internal class CreatedSigningCertificateProvider : ISigningCertificateProvider
    {
        public CreatedSigningCertificateProvider(ICertificateAuthorityProvider certificateAuthorityProvider, CertificateCreateOptions options)
        {
            this.options = options;
            this.certificateAuthorityProvider = certificateAuthorityProvider;
        }

        public ISigningCertificate GetSigningCertificate()
        {
            if (this.memorySigningCertificateProvider == null)
            {
                // The authority is fetched only on the first call, so any lazy CA creation or
                // import behind the provider happens here rather than in the constructor.
                var cert = this.certificateAuthorityProvider.GetCertificateAuthority().GetCertificate();
                // Validity ends five years after today's UTC date, half the span
                // CertificateAuthority.IssueCertificate uses.
                var issuedCertificate = X509Utilities.IssueCertificate(cert, this.options, DateTime.UtcNow.Date.AddYears(5));
                this.memorySigningCertificateProvider = new MemorySigningCertificateProvider(issuedCertificate);
            }

            // MemorySigningCertificateProvider adds the certificate to the store only once, so
            // repeated calls here do not re-add it.
            return this.memorySigningCertificateProvider.GetSigningCertificate();
        }

        private readonly CertificateCreateOptions options;

        private readonly ICertificateAuthorityProvider certificateAuthorityProvider;

        private MemorySigningCertificateProvider memorySigningCertificateProvider;
    }
}
