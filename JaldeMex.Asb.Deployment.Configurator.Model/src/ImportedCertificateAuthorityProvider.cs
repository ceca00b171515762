/*
 * Loads a CA certificate from a password-protected file on first request and wraps it in a
 * MemoryCertificateAuthorityProvider. That provider then adds it to the local machine's root store
 * and builds the authority. Nothing is read until GetCertificateAuthority is first called.
 */
using System.Net;
using System.Security;
using JaldeMex.Asb.Deployment.Certificate.Management;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    internal class ImportedCertificateAuthorityProvider : ICertificateAuthorityProvider
    {
        public ImportedCertificateAuthorityProvider(IServerCertificateFactory factory, string fileName, SecureString password)
        {
            this.factory = factory;
            this.fileName = fileName;
            this.password = password;
        }

        public ICertificateAuthority GetCertificateAuthority()
        {
            return this.GetMemoryCertificateAuthorityProvider().GetCertificateAuthority();
        }

        /// <summary>
        /// If loading throws, the field stays null and the next call tries the file again. Once
        /// loaded, the file is never reread.
        /// </summary>
        private MemoryCertificateAuthorityProvider GetMemoryCertificateAuthorityProvider()
        {
            if (this.memoryCertificateAuthorityProvider == null)
            {
                // NetworkCredential turns the SecureString into a plain string only at load time.
                // The user name is empty because only the password is used.
                var cert = X509Utilities.LoadCertificate(this.fileName, new NetworkCredential(string.Empty, this.password).Password);
                this.memoryCertificateAuthorityProvider = new MemoryCertificateAuthorityProvider(this.factory, cert);
            }

            return this.memoryCertificateAuthorityProvider;
        }

        private readonly IServerCertificateFactory factory;

        private readonly string fileName;

        private readonly SecureString password;

        private MemoryCertificateAuthorityProvider memoryCertificateAuthorityProvider;
    }
}
