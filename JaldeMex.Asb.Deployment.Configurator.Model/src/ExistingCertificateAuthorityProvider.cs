/*
 * Wraps one CA certificate in a single CertificateAuthority built in the constructor. The
 * certificate is either given directly or found by hash among the local machine's trusted root
 * certificates.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using JaldeMex.Asb.Deployment.Certificate.Management;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    internal class ExistingCertificateAuthorityProvider : ICertificateAuthorityProvider
    {
        public ExistingCertificateAuthorityProvider(IServerCertificateFactory factory, X509Certificate2 certificate)
        {
            this.existingCertificateAuthority = new CertificateAuthority(factory, certificate);
        }

        /// <summary>
        /// SingleOrDefault yields null when no root certificate has a matching hash, and that null
        /// is passed on as the authority's certificate. It throws if more than one root certificate
        /// matches.
        /// </summary>
        public ExistingCertificateAuthorityProvider(IServerCertificateFactory factory, IEnumerable<byte> certificateHash)
            : this(
                factory,
                X509Utilities.FindCertificates(StoreName.Root, StoreLocation.LocalMachine)
                    .SingleOrDefault(x => x.GetCertHash().SequenceEqual(certificateHash)))
        {
        }

        public ICertificateAuthority GetCertificateAuthority()
        {
            return this.existingCertificateAuthority;
        }

        private readonly CertificateAuthority existingCertificateAuthority;
    }
}
