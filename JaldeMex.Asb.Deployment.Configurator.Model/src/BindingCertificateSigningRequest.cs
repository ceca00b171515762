/*
 * Generates a certificate signing request with a private key, then turns the signed request back
 * into a binding certificate. GetCertificateSigningRequest must run first: it stores the key that
 * GetBindingCertificate needs, or that call throws InvalidOperationException. Both results are
 * cached, so repeated calls reuse the first key, request and certificate. Dispose releases the
 * key.
 */
using System;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using JaldeMex.Asb.Deployment.Certificate.Management;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    internal sealed class BindingCertificateSigningRequest : IBindingCertificateSigningRequest, IDisposable
    {
        private readonly BindingCertificateCreateOptions options;
        private IBindingCertificateProvider bindingCertificateProvider;
        private SecureString privateKey;
        private string certificateSigningRequest;

        public BindingCertificateSigningRequest(BindingCertificateCreateOptions options)
        {
            this.options = options;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Prevent evaluation in the debugger")]
        public string GetCertificateSigningRequest()
        {
            // The key doubles as the "request created" flag, so after Dispose clears it, the next
            // call makes a new key and request.
            if (this.privateKey == null)
            {
                this.privateKey = X509Utilities.CreateCertificateSigningRequest(
                    this.options,
                    out this.certificateSigningRequest);
            }

            return this.certificateSigningRequest;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Prevent evaluation in the debugger")]
        public IBindingCertificate GetBindingCertificate(string signedCertificateSigningRequest)
        {
            // An empty string is rejected the same way as null.
            if (string.IsNullOrEmpty(signedCertificateSigningRequest))
            {
                throw new ArgumentNullException(nameof(signedCertificateSigningRequest));
            }

            if (this.privateKey == null)
            {
                throw new InvalidOperationException("The certificate signing request has not been created");
            }

            // Only the first signed request becomes a certificate; later calls ignore their
            // argument and return the cached one, even after Dispose.
            if (this.bindingCertificateProvider == null)
            {
                var certificate = X509Utilities.CreateCertificateFromSignedCertificateSigningRequest(
                    signedCertificateSigningRequest,
                    this.privateKey);

                this.bindingCertificateProvider = new MemoryBindingCertificateProvider(certificate);
            }

            return this.bindingCertificateProvider.GetBindingCertificate();
        }

        public void Dispose()
        {
            if (this.privateKey != null)
            {
                this.privateKey.Dispose();
                // Clearing the field makes a second Dispose do nothing.
                this.privateKey = null;
            }
        }
    }
}
