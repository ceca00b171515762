/*
 * Reads and changes local certificate stores and creates RSA certificates from
 * CertificateCreateOptions: self-signed authorities, certificates issued by an authority, and
 * PKCS#10 requests whose signed result is later joined with the saved private key. All creation
 * paths build the request in CreateRequest. Direct creation and issuing end in Persist, and the
 * signed-request path ends in an equivalent PKCS#12 export and reload with KeyStorage, so the key
 * is kept in the machine key set. Each store helper opens the store, acts, and closes it in a
 * finally block. GrantReadPermission lets an account read the file of a certificate's private key.
 */
namespace JaldeMex.Asb.Deployment.Certificate.Management
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security;
    using System.Security.AccessControl;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Principal;
    using System.Text;

    /// <summary>
    /// Certificate store access and the making of the deployment certificates (CA, issued,
    /// signing request) with RSA keys kept in the machine key set.
    /// </summary>
    public static class X509Utilities
    {
        /// <summary>
        /// MachineKeySet keeps imported keys for the machine rather than the current user,
        /// PersistKeySet keeps them on disk after the object is gone, and Exportable lets them be
        /// exported again.
        /// </summary>
        private const X509KeyStorageFlags KeyStorage = X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable;

        public static IEnumerable<X509Certificate2> FindCertificates(StoreName storeName, StoreLocation storeLocation)
        {
            var store = new X509Store(storeName, storeLocation);
            try
            {
                // OpenExistingOnly keeps a read from creating a missing store, and the
                // certificates are copied into an array before the finally block closes the store.
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                return store.Certificates.Cast<X509Certificate2>().ToArray();
            }
            catch (CryptographicException)
            {
                // A store that does not exist yet holds no certificates.
                return Enumerable.Empty<X509Certificate2>();
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// The certificate authorities trusted by this machine (root store, CA basic constraint).
        /// </summary>
        public static IEnumerable<X509Certificate2> EnumerateCertificationAuthorities()
        {
            // Filters on the basic constraints extension, so root-store certificates without one,
            // or with the CA flag off, are left out.
            return FindCertificates(StoreName.Root, StoreLocation.LocalMachine)
                .Where(x => x.Extensions.OfType<X509BasicConstraintsExtension>().Any(e => e.CertificateAuthority))
                .ToArray();
        }

        public static void AddToStore(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation)
        {
            var store = new X509Store(storeName, storeLocation);
            try
            {
                // Without OpenExistingOnly, opening for writing creates the store if it does not
                // exist yet.
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }
            finally
            {
                store.Close();
            }
        }

        public static void RemoveFromStore(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation)
        {
            var store = new X509Store(storeName, storeLocation);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(certificate);
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Removes the certificate from the machine's personal store and its issuers from the root
        /// store.
        /// </summary>
        public static void RemoveChainFromStore(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                return;
            }

            foreach (var element in GetCertificateChain(certificate))
            {
                // The leaf is matched by hash because chain elements are separate certificate
                // objects. Every other element, intermediates included, is removed from the root
                // store, e.g. a leaf issued by a root leaves My and the root leaves Root.
                bool isLeaf = element.GetCertHash().SequenceEqual(certificate.GetCertHash());
                RemoveFromStore(element, isLeaf ? StoreName.My : StoreName.Root, StoreLocation.LocalMachine);
            }
        }

        /// <summary>
        /// The certificate followed by its issuers up to the root, as far as they are known.
        /// </summary>
        public static IEnumerable<X509Certificate2> GetCertificateChain(X509Certificate2 certificate)
        {
            using (var chain = new X509Chain())
            {
                // Revocation is not checked and an unknown authority is allowed, so chains ending
                // in a self-made authority still build. Build's result is not used; whatever
                // elements were found are returned, and the chain stops where no issuer is found.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.Build(certificate);
                return chain.ChainElements.Cast<X509ChainElement>().Select(x => x.Certificate).ToArray();
            }
        }

        public static X509Certificate2 CreateCertificateAuthorityCertificate(CertificateCreateOptions options, DateTime notAfter)
        {
            using (var key = RSA.Create(options.KeySize))
            {
                var request = CreateRequest(options, key);
                // The start of validity is set to the beginning of the previous day in UTC. The
                // self-signed certificate already carries its key, so Persist only needs to reload
                // it.
                return Persist(request.CreateSelfSigned(DateTime.UtcNow.Date.AddDays(-1), notAfter), options);
            }
        }

        /// <summary>
        /// A certificate for the options, signed by the issuer's private key; valid at most as
        /// long as the issuer.
        /// </summary>
        public static X509Certificate2 IssueCertificate(X509Certificate2 issuer, CertificateCreateOptions options, DateTime notAfter)
        {
            if (issuer == null)
            {
                throw new ArgumentNullException(nameof(issuer));
            }

            // CertificateRequest.Create rejects a notAfter later than the issuer's, so it is
            // clamped, e.g. a date a year out with an issuer expiring in six months becomes the
            // issuer's NotAfter.
            if (notAfter > issuer.NotAfter)
            {
                notAfter = issuer.NotAfter;
            }

            using (var key = RSA.Create(options.KeySize))
            {
                var request = CreateRequest(options, key);
                // The 16 bytes of a new GUID serve as the serial number.
                var serial = Guid.NewGuid().ToByteArray();
                // Create signs with the issuer's private key, so the issuer must hold one. The
                // result carries only the public key, so CopyWithPrivateKey attaches the new key
                // before it is persisted.
                using (var issued = request.Create(issuer, DateTime.UtcNow.Date.AddDays(-1), notAfter, serial))
                {
                    return Persist(issued.CopyWithPrivateKey(key), options);
                }
            }
        }

        /// <summary>
        /// Makes a new key and a PEM (PKCS#10) signing request for it.
        /// </summary>
        /// <returns>the private key, to be passed to CreateCertificateFromSignedCertificateSigningRequest</returns>
        public static SecureString CreateCertificateSigningRequest(CertificateCreateOptions options, out string certificateSigningRequest)
        {
            using (var key = RSA.Create(options.KeySize))
            {
                var request = CreateRequest(options, key);
                certificateSigningRequest = ToPem("CERTIFICATE REQUEST", request.CreateSigningRequest());
                // The whole key, private parameters included, is exported as XML and wrapped in a
                // SecureString through NetworkCredential. It is then made read-only so the
                // returned value cannot be changed.
                var privateKey = new NetworkCredential(string.Empty, key.ToXmlString(true)).SecurePassword;
                privateKey.MakeReadOnly();
                return privateKey;
            }
        }

        /// <summary>
        /// Joins the certificate the server signed (PEM or base64 DER) with the request's private key.
        /// </summary>
        public static X509Certificate2 CreateCertificateFromSignedCertificateSigningRequest(string signedCertificateSigningRequest, SecureString privateKey)
        {
            // Only the PEM markers are removed. Convert.FromBase64String ignores the whitespace
            // and line breaks that remain, and plain base64 DER passes through unchanged.
            var body = signedCertificateSigningRequest
                .Replace("-----BEGIN CERTIFICATE-----", string.Empty)
                .Replace("-----END CERTIFICATE-----", string.Empty);
            using (var certificate = new X509Certificate2(Convert.FromBase64String(body)))
            using (var key = RSA.Create())
            {
                // This reverses CreateCertificateSigningRequest, which turned the key's XML into
                // this SecureString.
                key.FromXmlString(new NetworkCredential(string.Empty, privateKey).Password);
                var withKey = certificate.CopyWithPrivateKey(key);
                // Like Persist, it exports to PKCS#12 and reloads with KeyStorage so the key lands
                // in the machine key set, but it sets no friendly name.
                return new X509Certificate2(withKey.Export(X509ContentType.Pkcs12), (string)null, KeyStorage);
            }
        }

        /// <summary>
        /// Loads a PFX file, keeping its key in the machine key set.
        /// </summary>
        public static X509Certificate2 LoadCertificate(string fileName, string password)
        {
            return new X509Certificate2(fileName, password, KeyStorage);
        }

        /// <summary>
        /// Lets the account (e.g. a service's virtual account) read the certificate's private key
        /// file.
        /// </summary>
        public static void GrantReadPermission(X509Certificate2 certificate, SecurityIdentifier sid)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException(nameof(certificate));
            }

            string keyFile;
            // A CNG key's file is searched for in the Keys folder and then in MachineKeys. Any
            // other key is cast to RSACryptoServiceProvider, whose container name locates the file
            // under MachineKeys; a key of another type makes the cast throw InvalidCastException.
            var key = certificate.GetRSAPrivateKey();
            var cng = key as RSACng;
            var commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (cng != null)
            {
                keyFile = Path.Combine(commonData, @"Microsoft\Crypto\Keys", cng.Key.UniqueName);
                if (!File.Exists(keyFile))
                {
                    keyFile = Path.Combine(commonData, @"Microsoft\Crypto\RSA\MachineKeys", cng.Key.UniqueName);
                }
            }
            else
            {
                var csp = (RSACryptoServiceProvider)key;
                keyFile = Path.Combine(commonData, @"Microsoft\Crypto\RSA\MachineKeys", csp.CspKeyContainerInfo.UniqueKeyContainerName);
            }

            var security = File.GetAccessControl(keyFile);
            // The Read allow rule is added to the file's existing access rules, and
            // SetAccessControl writes the whole list back.
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.Read, AccessControlType.Allow));
            File.SetAccessControl(keyFile, security);
        }

        private static CertificateRequest CreateRequest(CertificateCreateOptions options, RSA key)
        {
            var request = new CertificateRequest(options.SubjectName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Basic constraints are marked critical. With hasPathLengthConstraint false, the 0
            // path length is not recorded.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(options.IsCertificateAuthority, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(options.KeyUsages, true));
            // Key usage is always added and marked critical, while the enhanced key usage
            // extension is added only when usages are listed and is not critical.
            if (options.EnhancedKeyUsages.Count > 0)
            {
                var usages = new OidCollection();
                foreach (var usage in options.EnhancedKeyUsages)
                {
                    usages.Add(new Oid(usage));
                }

                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(usages, false));
            }

            // The subject key identifier is taken from the request's public key.
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            return request;
        }

        /// <summary>
        /// Reloads the certificate so its key is kept in the machine key set, and names it.
        /// </summary>
        private static X509Certificate2 Persist(X509Certificate2 certificate, CertificateCreateOptions options)
        {
            using (certificate)
            {
                // The PKCS#12 round trip puts the key into a persisted machine key. The using
                // block disposes the original certificate, and the caller owns the reloaded one.
                var persisted = new X509Certificate2(certificate.Export(X509ContentType.Pkcs12), (string)null, KeyStorage);
                persisted.FriendlyName = options.Name;
                return persisted;
            }
        }

        private static string ToPem(string label, byte[] data)
        {
            var builder = new StringBuilder();
            builder.AppendLine("-----BEGIN " + label + "-----");
            // InsertLineBreaks wraps the base64 body into lines of 76 characters between the BEGIN
            // and END markers.
            builder.AppendLine(Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks));
            builder.AppendLine("-----END " + label + "-----");
            return builder.ToString();
        }
    }
}
