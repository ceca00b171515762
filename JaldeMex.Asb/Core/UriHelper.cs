namespace JaldeMex.Asb.Core
{
    using System;
    using System.Net;

    /// <summary>
    /// Builds the service addresses the deployment server and nodes listen on.
    /// </summary>
    public static class UriHelper
    {
        /// <summary>
        /// Same scheme, host and port with the given path (and query), e.g.
        /// https://0.0.0.0:443/ with "/api/aim/" gives https://0.0.0.0:443/api/aim/.
        /// </summary>
        public static Uri UpdatePathAndQuery(this Uri uri, string pathAndQuery)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }

            return new Uri(uri, pathAndQuery ?? string.Empty);
        }

        public static Uri CreateUri(string scheme, IPAddress address, int port)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            return CreateUri(scheme, address.ToString(), port);
        }

        public static Uri CreateUri(string scheme, string host, int port)
        {
            return new UriBuilder(scheme, host, port).Uri;
        }
    }
}
