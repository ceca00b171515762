/*
 * Holds a certificate hash and returns a new SigningCertificate for it on every call.
 */
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    internal class ExistingSigningCertificateProvider : ISigningCertificateProvider
    {
        public ExistingSigningCertificateProvider(IEnumerable<byte> certificateHash)
        {
            // The sequence is copied to an array once, so later changes to the caller's sequence
            // do not affect the stored hash.
            this.certificateHash = certificateHash.ToArray();
        }

        public ISigningCertificate GetSigningCertificate()
        {
            return new SigningCertificate(this.certificateHash);
        }

        private readonly byte[] certificateHash;
    }
}
