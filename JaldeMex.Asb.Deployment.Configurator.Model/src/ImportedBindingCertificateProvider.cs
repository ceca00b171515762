/*
 * Loads a binding certificate from a password-protected file the first time one is requested. It
 * then reuses that certificate through a cached MemoryBindingCertificateProvider.
 */
using System.Net;
using System.Security;

using JaldeMex.Asb.Deployment.Certificate.Management;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    internal class ImportedBindingCertificateProvider : IBindingCertificateProvider
    {
        public ImportedBindingCertificateProvider(string fileName, SecureString password)
        {
            this.fileName = fileName;
            this.password = password;
        }

        public IBindingCertificate GetBindingCertificate()
        {
            return this.GetMemoryBindingCertificateProvider().GetBindingCertificate();
        }

        /// <summary>
        /// The file is read only on the first call. If loading throws, the field stays null and the
        /// next call tries the file again.
        /// </summary>
        public MemoryBindingCertificateProvider GetMemoryBindingCertificateProvider()
        {
            if (this.memoryBindingCertificateProvider == null)
            {
                // NetworkCredential turns the SecureString into a plain string for the loader. The
                // user name is empty because only the password is used.
                var cert = X509Utilities.LoadCertificate(this.fileName, new NetworkCredential(string.Empty, this.password).Password);
                this.memoryBindingCertificateProvider = new MemoryBindingCertificateProvider(cert);
            }

            return this.memoryBindingCertificateProvider;
        }

        private readonly string fileName;

        private readonly SecureString password;

        private MemoryBindingCertificateProvider memoryBindingCertificateProvider;
    }
}
