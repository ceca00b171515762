/*
 * Finds and hands out the certificates a deployment server uses: an authority, a port-binding
 * certificate and a code-signing certificate. The find methods read the local machine stores at
 * call time, filter them by private key, the caller's predicate and certificate extensions, and
 * return wrapped results as arrays. Each kind of certificate can come from one of three sources:
 * created, imported from a file, or an existing one picked by hash. Created binding and signing
 * providers take an authority provider, so that provider must be built first. Those created
 * providers then ask it for the authority when their own certificate is first requested.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using JaldeMex.Asb.Deployment.Certificate.Management;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    using System.Collections.Generic;

    /// <summary>
    /// This class can be used to create server certificates.
    /// It will create certificates using the properties with the defaults applied.
    /// </summary>
    public sealed class ServerCertificateFactory : IServerCertificateFactory
    {
        /// <summary>
        /// Uses fixed subject names for the authority, binding and signing certificates.
        /// </summary>
        public ServerCertificateFactory()
            : this(
                new CertificateAuthorityCreateOptions("Torleren Deployment CA"),
                new BindingCertificateCreateOptions("Torleren Deployment server port binding"),
                new SigningCertificateCreateOptions("Torleren Deployment server code signing"))
        {
        }

        /// <summary>
        /// Stores the three option sets without checking them. They only matter later, as the
        /// fallbacks when a create call passes null options.
        /// </summary>
        public ServerCertificateFactory(
            CertificateAuthorityCreateOptions certificateAuthorityOptions,
            BindingCertificateCreateOptions bindingCertificateOptions,
            SigningCertificateCreateOptions signingCertificateOptions)
        {
            this.DefaultCertificateAuthorityOptions = certificateAuthorityOptions;
            this.DefaultBindingCertificateOptions   = bindingCertificateOptions;
            this.DefaultSigningCertificateOptions   = signingCertificateOptions;
        }

        /// <summary>
        /// Read when a created-authority provider is built. Assigning a new value afterwards
        /// doesn't affect providers already returned.
        /// </summary>
        public CertificateAuthorityCreateOptions DefaultCertificateAuthorityOptions
        {
            get; set;
        }

        /// <summary>
        /// Read when a created binding provider is built. A later assignment doesn't reach
        /// providers already returned.
        /// </summary>
        public BindingCertificateCreateOptions DefaultBindingCertificateOptions
        {
            get; set;
        }

        /// <summary>
        /// Read when a created signing provider is built. A later assignment doesn't reach
        /// providers already returned.
        /// </summary>
        public SigningCertificateCreateOptions DefaultSigningCertificateOptions
        {
            get; set;
        }

        // Find them

        IEnumerable<ICertificateAuthority> IServerCertificateFactory.FindCertificateAuthorities(Func<X509Certificate2, bool> predicate)
        {
            // A null predicate accepts every certificate.
            predicate = predicate ?? (x => true);

            return
                X509Utilities.FindCertificates(StoreName.Root, StoreLocation.LocalMachine)
                    .Where(cert => cert.HasPrivateKey && predicate(cert) && cert.Extensions.Cast<X509Extension>().Any(ext => ext.Oid.Value == "2.5.29.19" && ((X509BasicConstraintsExtension)ext).CertificateAuthority))
                    .Select(x => new CertificateAuthority(this, x))
                    .ToArray();
        }

        /// <summary>
        /// Explicit interface implementation, so it is reachable only through
        /// IServerCertificateFactory. It searches the personal store, not the root store.
        /// </summary>
        IEnumerable<IBindingCertificate> IServerCertificateFactory.FindBindingCertificates(Func<X509Certificate2, bool> predicate)
        {
            predicate = predicate ?? (x => true);

            return
                X509Utilities.FindCertificates(StoreName.My, StoreLocation.LocalMachine)
                    .Where(cert => cert.HasPrivateKey && predicate(cert) && cert.Extensions.Cast<X509Extension>().Any(ext => ext.Oid.Value == "2.5.29.37" && ((X509EnhancedKeyUsageExtension)ext).EnhancedKeyUsages.Cast<Oid>().Any(usage => usage.Value == "1.3.6.1.5.5.7.3.1")))
                    .Select(x => new BindingCertificate(x))
                    .ToArray();
        }

        /// <summary>
        /// Only the certificate hash from GetCertHash is passed on for each signing match, not the
        /// certificate object.
        /// </summary>
        IEnumerable<ISigningCertificate> IServerCertificateFactory.FindSigningCertificates(Func<X509Certificate2, bool> predicate)
        {
            predicate = predicate ?? (x => true);

            // Keeps personal store certificates with a private key whose enhanced key usage
            // includes code signing, 1.3.6.1.5.5.7.3.3.
            return
                X509Utilities.FindCertificates(StoreName.My, StoreLocation.LocalMachine)
                    .Where(cert => cert.HasPrivateKey && predicate(cert) && cert.Extensions.Cast<X509Extension>().Any(ext => ext.Oid.Value == "2.5.29.37" && ((X509EnhancedKeyUsageExtension)ext).EnhancedKeyUsages.Cast<Oid>().Any(usage => usage.Value == "1.3.6.1.5.5.7.3.3")))
                    .Select(x => new SigningCertificate(x.GetCertHash()))
                    .ToArray();
        }

        // Create them

        ICertificateAuthorityProvider IServerCertificateFactory.GetCertificateAuthorityProvider(CertificateCreateOptions options)
        {
            // A null options value falls back to the default authority options. Nothing is created
            // until the authority is requested.
            options = options ?? this.DefaultCertificateAuthorityOptions;
            // The factory passes itself in, as it also does for found authorities.
            return new SelfSignedCertificateAuthorityProvider(this, options);
        }

        ICertificateAuthorityProvider IServerCertificateFactory.GetCertificateAuthorityProvider(string fileName, SecureString password)
        {
            // The file name and password go to the provider unchanged. This overload takes no
            // options, so the Default properties play no part.
            return new ImportedCertificateAuthorityProvider(this, fileName, password);
        }

        ICertificateAuthorityProvider IServerCertificateFactory.GetCertificateAuthorityProvider(IEnumerable<byte> certificateHash)
        {
            // The root store lookup runs now, in the constructor, not when the authority is
            // requested.
            return new ExistingCertificateAuthorityProvider(this, certificateHash);
        }

        IBindingCertificateProvider IServerCertificateFactory.GetBindingCertificateProvider(ICertificateAuthorityProvider certificateAuthorityProvider, CertificateCreateOptions options)
        {
            // A null options value falls back to the default binding options. Issuing waits until
            // the certificate is requested.
            options = options ?? this.DefaultBindingCertificateOptions;
            // Holds the given authority provider. The certificate is issued from that authority
            // only on the first GetBindingCertificate call.
            return new CreatedBindingCertificateProvider(certificateAuthorityProvider, options);
        }

        IBindingCertificateProvider IServerCertificateFactory.GetBindingCertificateProvider(string fileName, SecureString password)
        {
            // Unlike the created path, this overload needs no authority provider.
            return new ImportedBindingCertificateProvider(fileName, password);
        }

        IBindingCertificateProvider IServerCertificateFactory.GetBindingCertificateProvider(IEnumerable<byte> certificateHash)
        {
            // Only the hash is given. No authority or factory is involved.
            return new ExistingBindingCertificateProvider(certificateHash);
        }

        ISigningCertificateProvider IServerCertificateFactory.GetSigningCertificateProvider(ICertificateAuthorityProvider certificateAuthorityProvider, CertificateCreateOptions options)
        {
            // A null options value falls back to the default signing options. Issuing waits until
            // the certificate is requested.
            options = options ?? this.DefaultSigningCertificateOptions;
            // Holds the given authority provider. The certificate is issued from that authority
            // only on the first GetSigningCertificate call.
            return new CreatedSigningCertificateProvider(certificateAuthorityProvider, options);
        }

        ISigningCertificateProvider IServerCertificateFactory.GetSigningCertificateProvider(string fileName, SecureString password)
        {
            // The file name and password go to the provider unchanged, with no authority provider.
            return new ImportedSigningCertificateProvider(fileName, password);
        }

        ISigningCertificateProvider IServerCertificateFactory.GetSigningCertificateProvider(IEnumerable<byte> certificateHash)
        {
            // Only the hash is given. No authority or factory is involved.
            return new ExistingSigningCertificateProvider(certificateHash);
        }
    }
}
