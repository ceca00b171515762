using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using JaldeMex.Asb.Deployment.Certificate.Management;
using System.Security.Cryptography.X509Certificates;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    /// <summary>
    /// Provides methods for managing binding certificate and keys. These certificates are used by the client when sending the first binding POST request.
    /// </summary>
    internal class BindingCertificate : IBindingCertificate, ICertificate
    {
        private readonly X509Certificate2 certificate;

        public BindingCertificate(IEnumerable<byte> certificateHash)
            : this(
            X509Utilities.FindCertificates(StoreName.My, StoreLocation.LocalMachine)
                .SingleOrDefault(x => x.GetCertHash().SequenceEqual(certificateHash)))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BindingCertificate"/> class.
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        public BindingCertificate(X509Certificate2 certificate)
        {
            this.certificate = certificate;
        }

        public bool Bind(IPEndPoint endPoint)
        {
            var certificateHash = this.certificate.GetCertHash();
            HttpUtilities.CreateOrUpdateBinding(endPoint, certificateHash);

            // Inspect to ensure it was created
            return HttpUtilities.QueryServiceSslCertificates().Any(
                x => x.GetCertificateHash().SequenceEqual(certificateHash));
        }

        /// <summary>
        /// Gets the certificate.
        /// </summary>
        /// <returns>The certificate.</returns>
        public X509Certificate2 GetCertificate()
        {
            return this.certificate;
        }

        public IEnumerable<byte> Hash
        {
            get
            {
                // A new array is returned on each read.
                return this.certificate.GetCertHash();
            }
        }
    }
}
