/*
 * Identifies a signing certificate by its hash and looks up the matching certificate in the local
 * machine's personal store the first time it is asked for.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using JaldeMex.Asb.Deployment.Certificate.Management;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    using System.Diagnostics.CodeAnalysis;

    internal class SigningCertificate : ISigningCertificate, ICertificate
    {
        public SigningCertificate(IEnumerable<byte> certificateHash)
        {
            this.certificateHash = certificateHash.ToArray();
        }

        public bool Sign()
        {
            return false;
        }

        public X509Certificate2 GetCertificate()
        {
            if (this.certificate == null)
            {
                // SingleOrDefault returns null when no personal certificate has this hash. Because
                // null is not cached, the store is searched again on the next call. It throws if
                // several certificates match.
                this.certificate = X509Utilities.FindCertificates(StoreName.My, StoreLocation.LocalMachine).SingleOrDefault(x => x.GetCertHash().SequenceEqual(this.certificateHash));
            }

            return this.certificate;
        }

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Not yet complete")]
        private readonly byte[] certificateHash;

        private X509Certificate2 certificate;

        /// <summary>
        /// Returns the hash copied at construction, without reading the store.
        /// </summary>
        public IEnumerable<byte> Hash
        {
            get
            {
                return this.certificateHash;
            }
        }
    }
}
