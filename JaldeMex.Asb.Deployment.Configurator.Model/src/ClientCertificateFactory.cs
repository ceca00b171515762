/*
 * Produces port-binding certificates for the deployment client from three sources: the local
 * machine store, a new signing request, or a PFX file. The options passed to the constructor are
 * kept and reused for every signing request this factory creates. The store search and the file
 * import hand back wrapped certificates. The hash overload only wraps the hash, leaving any lookup
 * to the provider.
 */
using JaldeMex.Asb.Deployment.Certificate.Management;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    public class ClientCertificateFactory : IClientCertificateFactory
    {
        /// <summary>
        /// creates a new instance of the ClientCertificateFactory
        /// </summary>
        public ClientCertificateFactory() : this(new BindingCertificateCreateOptions("Torleren Deployment client port binding"))
        {
        }

        /// <summary>
        /// creates a new instance of the ClientCertificateFactory
        /// </summary>
        /// <param name="bindingCertificateCreateOptions">The binding certificate create options</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters")]
        public ClientCertificateFactory(BindingCertificateCreateOptions bindingCertificateCreateOptions)
        {
            this.BindingCertificateCreateOptions = bindingCertificateCreateOptions;
        }

        public BindingCertificateCreateOptions BindingCertificateCreateOptions
        {
            get;
            private set;
        }

        public IEnumerable<IBindingCertificate> FindBindingCertificates(Func<X509Certificate2, bool> predicate)
        {
            // A null predicate is replaced by one that accepts everything, so a null argument
            // returns every server-capable certificate in the store.
            predicate = predicate ?? (x => true);
            return X509Utilities.FindCertificates(StoreName.My, StoreLocation.LocalMachine)
                .Where(cert => cert.HasPrivateKey && predicate(cert) &&
                               cert.Extensions.Cast<X509Extension>().Any(
                                   ext =>
                                   Equals(ext.Oid.Value, "2.5.29.37") &&
                                   ((X509EnhancedKeyUsageExtension)ext).EnhancedKeyUsages.Cast<Oid>()
                                       .Any(usage => Equals(usage.Value, "1.3.6.1.5.5.7.3.1"))))
                    .Select(x => new BindingCertificate(x)).ToArray();
        }

        public IBindingCertificateSigningRequest GetBindingCertificateSigningRequest()
        {
			// Each call returns a new request object built from the same options.
			return new BindingCertificateSigningRequest(this.BindingCertificateCreateOptions);
        }

        public IBindingCertificateProvider GetBindingCertificateProvider(IEnumerable<byte> certificateHash)
        {
            return new ExistingBindingCertificateProvider(certificateHash);
        }

        public IBindingCertificateProvider GetBindingCertificateProvider(string fileName, SecureString password)
        {
            var bindingCertificate = new X509Certificate2();
            // MachineKeySet stores the private key for the machine rather than the user, and
            // PersistKeySet keeps that key after the certificate object is released.
            bindingCertificate.Import(
                fileName,
                password,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

            return new MemoryBindingCertificateProvider(bindingCertificate);
        }
    }
}
