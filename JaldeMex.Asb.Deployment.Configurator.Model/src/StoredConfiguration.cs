namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using Newtonsoft.Json;
    using JaldeMex.Asb.Core;
    using JaldeMex.Asb.Deployment.Certificate.Management;

    /// <summary>
    /// A backup of the configurator settings.
    /// </summary>
    public class StoredConfiguration
    {
        private X509Certificate2 bindingCertificate;

        private X509Certificate2 signingCertificate;

        /// <summary>
        /// Gets or sets the server address.
        /// </summary>
        /// <value>The server address.</value>
        public Uri ServerAddress { get; set; }

        /// <summary>
        /// Gets the certificate ancestors.
        /// </summary>
        /// <value>
        /// The certificate ancestors.
        /// </value>
        public IEnumerable<X509Certificate2> CertificateAncestors { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [server is provide binding certificate].
        /// </summary>
        /// <value><c>true</c> if [is server is provide binding certificate]; otherwise, <c>false</c>.</value>
        public bool ServerProvideBindingCertificate { get; set; }

        /// <summary>
        /// Gets the imported certificateAuthorities.
        /// </summary>
        /// <value>The certificateAuthorities.</value>
        public IEnumerable<X509Certificate2> ImportedCertificateAuthorities { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [is same server machine].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is same server machine]; otherwise, <c>false</c>.
        /// </value>
        public bool IsSameServerMachine
        {
            get { return this.ServerAddress != null && this.ServerAddress.Equals(UriHelper.CreateUri(Uri.UriSchemeHttps, Dns.GetHostName(), this.ServerAddress.Port)); }
        }

        /// <summary>
        /// Gets or sets the binding certificate.
        /// </summary>
        /// <value>The binding certificate.</value>
        public X509Certificate2 BindingCertificate
        {
            get
            {
                return this.bindingCertificate;
            }

            set
            {
                this.bindingCertificate = value;
                this.UpdateAncestors();
            }
        }

        /// <summary>
        /// Gets or sets the signing certificate.
        /// </summary>
        /// <value>The signing certificate.</value>
        public X509Certificate2 SigningCertificate
        {
            get
            {
                return this.signingCertificate;
            }

            set
            {
                this.signingCertificate = value;
                this.UpdateAncestors();
            }
        }

        /// <summary>
        /// Gets or sets the AIM server address.
        /// </summary>
        /// <value>The AIM server address.</value>
        public string AimServerAddress { get; set; }

        /// <summary>
        /// Reads the input into an instance of StoredConfiguration.
        /// </summary>
        /// <param name="configurationContent">The input.</param>
        /// <returns>
        /// An instance of StoredConfiguration.
        /// </returns>
        public static StoredConfiguration Read(string configurationContent)
        {
            var result = JsonConvert.DeserializeObject<DataTransferObject>(configurationContent);
            return new StoredConfiguration
            {
                ServerAddress = new Uri(result.ServerAddress),
                SigningCertificate = result.SigningCertificate != null ? ImportCertificate(result.SigningCertificate) : null,
                CertificateAncestors = result.CertificateAncestors.Select(ImportCertificate).ToArray(),
                ServerProvideBindingCertificate = result.ServerProvideBindingCertificate,
                AimServerAddress = result.AimServerAddress,
            };
        }

        /// <summary>
        /// Exports this instance.
        /// </summary>
        /// <returns>
        /// An exported representation of this instance.
        /// </returns>
        public string Export()
        {
            return JsonConvert.SerializeObject(new DataTransferObject
            {
                ServerAddress = this.ServerAddress.AbsoluteUri,
                SigningCertificate = this.SigningCertificate != null ? Convert.ToBase64String(this.SigningCertificate.Export(X509ContentType.Cert)) : null,
                CertificateAncestors = this.CertificateAncestors.Select(x => Convert.ToBase64String(x.Export(X509ContentType.Cert))).ToArray(),
                ServerProvideBindingCertificate = this.ServerProvideBindingCertificate,
                AimServerAddress = this.AimServerAddress,
            });
        }

        /// <summary>
        /// Imports the configuration content.
        /// </summary>
        /// <param name="configurationContent">Content of the configuration.</param>
        /// <returns>A StoredConfiguration.</returns>
        public static StoredConfiguration Import(string configurationContent)
        {
            return Import(configurationContent, StoreLocation.LocalMachine);
        }

        /// <summary>
        /// Imports the configuration content.
        /// </summary>
        /// <param name="configurationContent">Content of the configuration.</param>
        /// <param name="storeLocation">The store location.</param>
        /// <returns>A StoredConfiguration.</returns>
        /// <exception cref="ArgumentNullException">The configuration content must not be null.</exception>
        public static StoredConfiguration Import(string configurationContent, StoreLocation storeLocation)
        {
            if (configurationContent == null)
            {
                throw new ArgumentNullException("configurationContent");
            }

            StoredConfiguration result = Read(configurationContent);
            var importedCertificateAuthorities = new List<X509Certificate2>();
            foreach (var certificate in result.CertificateAncestors)
            {
                byte[] hash = certificate.GetCertHash();
                bool isCertificateAuthority = certificate.Extensions.Cast<X509Extension>().OfType<X509BasicConstraintsExtension>().Any(x => x.CertificateAuthority);
                StoreName storeName = isCertificateAuthority ? StoreName.Root : StoreName.My;
                if (!X509Utilities.FindCertificates(storeName, storeLocation).Any(x => x.GetCertHash().SequenceEqual(hash)))
                {
                    X509Utilities.AddToStore(certificate, storeName, storeLocation);
                    if (isCertificateAuthority)
                    {
                        importedCertificateAuthorities.Add(certificate);
                    }
                }
            }

            result.ImportedCertificateAuthorities = importedCertificateAuthorities;
            return result;
        }

        /// <summary>
        /// Generates the certificate authority signature.
        /// </summary>
        /// <param name="storedConfiguration">The stored configuration.</param>
        /// <returns>
        /// A signature.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">The configuration must not be null.</exception>
        public static string GenerateCertificateAuthoritySignature(StoredConfiguration storedConfiguration)
        {
            if (storedConfiguration == null)
            {
                throw new ArgumentNullException("storedConfiguration");
            }

            foreach (X509Certificate2 certificate in storedConfiguration.CertificateAncestors)
            {
                if (certificate.Extensions.Cast<X509Extension>().OfType<X509BasicConstraintsExtension>().Any(x => x.CertificateAuthority))
                {
                    return certificate.Thumbprint;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Removes from signature.
        /// </summary>
        /// <param name="signature">The signature.</param>
        /// <param name="storeLocation">The store location.</param>
        /// <returns>true if the signature was found and removed; otherwise false.</returns>
        /// <exception cref="ArgumentNullException">The signature must not be null or empty.</exception>
        public static bool RemoveFromSignature(string signature, StoreLocation storeLocation)
        {
            if (string.IsNullOrEmpty(signature))
            {
                throw new ArgumentNullException("signature");
            }

            X509Certificate2 certificate = X509Utilities.FindCertificates(StoreName.Root, storeLocation).SingleOrDefault(x => x.Thumbprint != null && x.Thumbprint.Equals(signature, StringComparison.OrdinalIgnoreCase));
            if (certificate != null)
            {
                X509Utilities.RemoveFromStore(certificate, StoreName.Root, storeLocation);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Remove the specified configuration content from the store.
        /// </summary>
        /// <param name="configurationContent">Content of the configuration.</param>
        /// <returns>true if the content was found and all of its certificates were removed; otherwise false.</returns>
        /// <exception cref="ArgumentNullException">The configuration content must not be null.</exception>
        public static bool Remove(string configurationContent)
        {
            return Remove(configurationContent, StoreLocation.LocalMachine);
        }

        /// <summary>
        /// Remove the specified configuration content from the store.
        /// </summary>
        /// <param name="configurationContent">Content of the configuration.</param>
        /// <param name="storeLocation">The store location.</param>
        /// <returns>true if the content was found and all of its certificates were removed; otherwise false.</returns>
        /// <exception cref="ArgumentNullException">The configuration content must not be null.</exception>
        public static bool Remove(string configurationContent, StoreLocation storeLocation)
        {
            if (configurationContent == null)
            {
                throw new ArgumentNullException("configurationContent");
            }

            var result = Read(configurationContent);
            bool found = false;
            foreach (var certificate in result.CertificateAncestors)
            {
                byte[] hash = certificate.GetCertHash();
                found = X509Utilities.FindCertificates(StoreName.My, storeLocation).Any(x => x.GetCertHash().SequenceEqual(hash))
                     || X509Utilities.FindCertificates(StoreName.Root, storeLocation).Any(x => x.GetCertHash().SequenceEqual(hash));

                if (found)
                {
                    if (certificate.Extensions.Cast<X509Extension>().OfType<X509BasicConstraintsExtension>().Any(x => x.CertificateAuthority))
                    {
                        X509Utilities.RemoveFromStore(certificate, StoreName.Root, storeLocation);
                    }
                    else
                    {
                        X509Utilities.RemoveFromStore(certificate, StoreName.My, storeLocation);
                    }
                }
            }

            return found;
        }

        private static X509Certificate2 ImportCertificate(string pem)
        {
            return new X509Certificate2(Convert.FromBase64String(pem));
        }

        private void UpdateAncestors()
        {
            this.CertificateAncestors = (this.SigningCertificate != null ? X509Utilities.GetCertificateChain(this.SigningCertificate).Where(x => !x.GetCertHash().SequenceEqual(this.SigningCertificate.GetCertHash())) : Enumerable.Empty<X509Certificate2>())
                .Concat(this.BindingCertificate != null ? X509Utilities.GetCertificateChain(this.BindingCertificate).Where(x => !x.GetCertHash().SequenceEqual(this.BindingCertificate.GetCertHash())) : Enumerable.Empty<X509Certificate2>())
                .Distinct(new CertificateComparer())
                .ToArray();
        }

        /// <summary>
        /// Data transfer object.
        /// </summary>
        private sealed class DataTransferObject
        {
            /// <summary>
            /// Gets or sets the server address.
            /// </summary>
            /// <value>The server address.</value>
            public string ServerAddress { get; set; }

            /// <summary>
            /// Gets the certificate ancestors.
            /// </summary>
            /// <value>
            /// The certificate ancestors.
            /// </value>
            public IEnumerable<string> CertificateAncestors { get; set; }

            /// <summary>
            /// Gets or sets the signing certificate.
            /// </summary>
            /// <value>The signing certificate.</value>
            public string SigningCertificate { get; set; }

            /// <summary>
            /// Gets the server's binding certificate ability.
            /// </summary>
            public bool ServerProvideBindingCertificate { get; set; }

            /// <summary>
            /// Gets or sets the AIM server address.
            /// </summary>
            public string AimServerAddress { get; set; }
        }

        /// <summary>
        /// Comparer between X509Certificates.
        /// </summary>
        private sealed class CertificateComparer : IEqualityComparer<X509Certificate2>
        {
            /// <summary>
            /// Determines whether the specified objects are equal.
            /// </summary>
            /// <param name="x">The first object of type <paramref name="X509Certificate2" /> to compare.</param>
            /// <param name="y">The second object of type <paramref name="X509Certificate2" /> to compare.</param>
            /// <returns>
            /// true if the specified objects are equal; otherwise, false.
            /// </returns>
            public bool Equals(X509Certificate2 x, X509Certificate2 y)
            {
                if (x == null)
                {
                    throw new ArgumentNullException("x");
                }

                if (y == null)
                {
                    throw new ArgumentNullException("y");
                }

                return x.GetCertHash().SequenceEqual(y.GetCertHash());
            }

            /// <summary>
            /// Returns a hash code for the specified object.
            /// </summary>
            /// <param name="obj">The <see cref="T:System.Object" /> for which a hash code is to be returned.</param>
            /// <returns>
            /// A hash code for the specified object.
            /// </returns>
            public int GetHashCode(X509Certificate2 obj)
            {
                if (obj == null)
                {
                    throw new ArgumentNullException("obj");
                }

                return obj.GetHashCode();
            }
        }
    }
}
