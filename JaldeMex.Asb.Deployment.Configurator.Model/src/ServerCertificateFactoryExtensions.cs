using System;
using System.Collections.Generic;
using System.Linq;
using JaldeMex.Asb.Deployment.Certificate.Management;

namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    public static class ServerCertificateFactoryExtensions
    {
        /// <summary>
        /// Finds the deployment certificate authorities in the current users personal cert store.
        /// </summary>
        /// <param name="factory">A certificate factory</param>
        /// <returns>A list of deployment certificate authorities</returns>
        public static IEnumerable<ICertificateAuthority> FindCertificateAuthorities(this IServerCertificateFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            // Null selects no filter options in the factory call.
            return factory.FindCertificateAuthorities(null);
        }

        /// <summary>
        /// Finds the deployment binding certificates in the current users personal cert store.
        /// </summary>
        /// <param name="factory">A certificate factory</param>
        /// <returns>A list of deployment binding certificates</returns>
        public static IEnumerable<IBindingCertificate> FindBindingCertificates(this IServerCertificateFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            return factory.FindBindingCertificates(null);
        }

        /// <summary>
        /// Finds the deployment signing certificates in the current users personal cert store.
        /// </summary>
        /// <param name="factory">A certificate factory</param>
        /// <returns>A list of deployment signing certificates</returns>
        public static IEnumerable<ISigningCertificate> FindSigningCertificates(this IServerCertificateFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            return factory.FindSigningCertificates(null);
        }

        /// <summary>
        /// Gets the deployment certificate authority provider using the factory's default certificate authority options.
        /// </summary>
        /// <param name="factory">A certificate factory</param>
        /// <returns>The certificate authority provider</returns>
        public static ICertificateAuthorityProvider GetCertificateAuthorityProvider(this IServerCertificateFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            // Uses the factory's default authority options.
            return factory.GetCertificateAuthorityProvider((CertificateCreateOptions)factory.DefaultCertificateAuthorityOptions);
        }

        /// <summary>
        /// Gets the deployment binding certificate the certificate authority provided. Uses default options.
        /// </summary>
        /// <param name="factory">A certificate factory</param>
        /// <param name="certificateAuthorityProvider">The certificate authority provider</param>
        /// <returns>The binding certificate provider</returns>
        public static IBindingCertificateProvider GetBindingCertificateProvider(
            this IServerCertificateFactory factory, 
            ICertificateAuthorityProvider certificateAuthorityProvider)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            // A missing authority provider is replaced by one made from the default options.
            return factory.GetBindingCertificateProvider(
                certificateAuthorityProvider ?? factory.GetCertificateAuthorityProvider(), (CertificateCreateOptions)null);
        }

        /// <summary>
        /// Gets the deployment binding certificate, creating a new certificate authority. Uses default options.
        /// </summary>
        /// <param name="factory">A certificate factory</param>
        /// <returns>The binding certificate provider</returns>
        public static IBindingCertificateProvider GetBindingCertificateProvider(this IServerCertificateFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            return factory.GetBindingCertificateProvider((ICertificateAuthorityProvider)null);
        }

        /// <summary>
        /// Gets the deployment signing certificate from a binding certificate. Uses default options.
        /// </summary>
        /// <param name="factory">A certificate factory</param>
        /// <param name="certificateAuthorityProvider">The certificate authority provider</param>
        /// <returns>The signing certificate provider</returns>
        public static ISigningCertificateProvider GetSigningCertificateProvider(
            this IServerCertificateFactory factory, 
            ICertificateAuthorityProvider certificateAuthorityProvider)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            return factory.GetSigningCertificateProvider(certificateAuthorityProvider, (CertificateCreateOptions)null);
        }

        /// <summary>
        /// Gets the deployment signing certificate from a binding certificate. Uses default options.
        /// </summary>
        /// <param name="factory">A certificate factory</param>
        /// <returns>The signing certificate provider</returns>
        public static ISigningCertificateProvider GetSigningCertificateProvider(this IServerCertificateFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            // Each call builds a fresh authority provider from defaults.
            return factory.GetSigningCertificateProvider(factory.GetCertificateAuthorityProvider());
        }
    }
}
