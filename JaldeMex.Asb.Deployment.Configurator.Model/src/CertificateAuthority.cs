/*
 * Wraps a CA certificate so it can issue further certificates. It also hands out a
 * binding-certificate provider and a signing-certificate provider, each built around a certificate
 * it issued itself. Both lazy getters take default options from the factory, pass them to
 * IssueCertificate, and cache the in-memory provider that wraps the result. Repeated calls
 * therefore return the same provider and the same issued certificate.
 */
using JaldeMex.Asb.Deployment.Certificate.Management;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    internal class CertificateAuthority : ICertificateAuthority, ICertificate
    {
        public CertificateAuthority(IServerCertificateFactory factory, X509Certificate2 certificate)
        {
            this.factory = factory;
            this.certificate = certificate;
        }

        /// <summary>
        /// Only the first call issues a certificate, using the factory's default binding options.
        /// Later calls return the cached provider without issuing again.
        /// </summary>
        public IBindingCertificateProvider GetBindingCertificateProvider()
        {
            if (this.memoryBindingCertificateProvider == null)
            {
                BindingCertificateCreateOptions options = this.factory.DefaultBindingCertificateOptions;
                X509Certificate2 cert = this.IssueCertificate(options);
                this.memoryBindingCertificateProvider = new MemoryBindingCertificateProvider(cert);
            }

            return this.memoryBindingCertificateProvider;
        }

        public ISigningCertificateProvider GetSigningCertificateProvider()
        {
            if (this.memorySigningCertificateProvider == null)
            {
                SigningCertificateCreateOptions options = this.factory.DefaultSigningCertificateOptions;
                X509Certificate2 cert = this.IssueCertificate(options);
                this.memorySigningCertificateProvider = new MemorySigningCertificateProvider(cert);
            }

            return this.memorySigningCertificateProvider;
        }

        /// <summary>
        /// Expiry is ten years from today's UTC date at midnight. Two calls on the same UTC day get
        /// the same end date whatever the time of day.
        /// </summary>
        public X509Certificate2 IssueCertificate(CertificateCreateOptions options)
        {
            return X509Utilities.IssueCertificate(this.certificate, options, DateTime.UtcNow.Date.AddYears(10));
        }

        public X509Certificate2 GetCertificate()
        {
            return this.certificate;
        }

        /// <summary>
        /// The hash comes from the CA certificate itself and is read fresh on each access.
        /// </summary>
        public IEnumerable<byte> Hash
        {
            get
            {
                return this.certificate.GetCertHash();
            }
        }

        private readonly IServerCertificateFactory factory;

        private readonly X509Certificate2 certificate;

        private MemoryBindingCertificateProvider memoryBindingCertificateProvider;

        private MemorySigningCertificateProvider memorySigningCertificateProvider;
    }
}
