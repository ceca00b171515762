namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    using System;

    /// <summary>
    /// <see cref="Uri"/> extension
    /// </summary>
    internal static class UriExtensions
    {
        /// <summary>
        /// Create a copy of the address with another port
        /// </summary>
        /// <param name="uri">Address</param>
        /// <param name="port">Port number</param>
        /// <returns>The address with the given port</returns>
        public static Uri SetPort(this Uri uri, int port)
        {
            // Scheme, host, path and query are kept; only the port changes.
            return new UriBuilder(uri) { Port = port }.Uri;
        }
    }
}
