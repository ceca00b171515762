using System.Collections.Generic;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    internal class ExistingBindingCertificateProvider : IBindingCertificateProvider
    {
        private readonly BindingCertificate existingBindingCertificate;

        public ExistingBindingCertificateProvider(IEnumerable<byte> certificateHash)
        {
            // The store is searched once at construction; a hash not found yields a certificate
            // wrapper holding null.
            this.existingBindingCertificate = new BindingCertificate(certificateHash);
        }

        /// <summary>
        /// Gets the existing binding certificate found in the certificate store by its hash.
        /// </summary>
        /// <returns>The binding certificate.</returns>
        public IBindingCertificate GetBindingCertificate()
        {
            return this.existingBindingCertificate;
        }
    }
}
