namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Provides extension convenience methods for <see cref="IClientCertificateFactory"/>
    /// </summary>
    public static class ClientCertificateFactoryExtensions
    {
        /// <summary>
        /// Find all valid certificcates.
        /// </summary>
        /// <param name="factory">
        /// Current <see cref="IClientCertificateFactory"/>.
        /// </param>
        /// <returns>
        /// Collection of valid certificates.
        /// </returns>
        public static IEnumerable<IBindingCertificate> FindBindingCertificates(this IClientCertificateFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            // A null filter is passed, which is meant to return all binding certificates.
            return factory.FindBindingCertificates(null);
        }
    }
}
