/*
 * Loads a signing certificate from a password-protected file the first time one is requested. It
 * then reuses that certificate through a cached MemorySigningCertificateProvider.
 */
using System.Net;
using System.Security;

using JaldeMex.Asb.Deployment.Certificate.Management;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    internal class ImportedSigningCertificateProvider : ISigningCertificateProvider
    {
        public ImportedSigningCertificateProvider(string fileName, SecureString password)
        {
            this.fileName = fileName;
            this.password = password;
        }

        public ISigningCertificate GetSigningCertificate()
        {
            return this.GetMemorySigningCertificateProvider().GetSigningCertificate();
        }

        /// <summary>
        /// The file is read only on the first call. If loading throws, the field stays null and the
        /// next call tries the file again.
        /// </summary>
        private MemorySigningCertificateProvider GetMemorySigningCertificateProvider()
        {
            if (this.memorySigningCertificateProvider == null)
            {
                // NetworkCredential turns the SecureString into a plain string for the loader. The
                // user name is empty because only the password is used.
                var cert = X509Utilities.LoadCertificate(this.fileName, new NetworkCredential(string.Empty, this.password).Password);
                this.memorySigningCertificateProvider = new MemorySigningCertificateProvider(cert);
            }

            return this.memorySigningCertificateProvider;
        }

        private readonly string fileName;

        private readonly SecureString password;

        private MemorySigningCertificateProvider memorySigningCertificateProvider;
    }
}
