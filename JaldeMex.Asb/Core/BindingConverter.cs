namespace JaldeMex.Asb.Core
{
    using System;
    using System.Globalization;
    using System.Net;

    /// <summary>
    /// Turns a binding address into the host form that the HTTP server API reserves, where a
    /// wildcard address (0.0.0.0 or ::) becomes "+": https://0.0.0.0:443/api/asb/X gives
    /// "https://+:443/api/asb/X" (no trailing slash).
    /// </summary>
    public static class BindingConverter
    {
        public static string ToHost(this Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }

            IPAddress address;
            string host = uri.Host;
            if (IPAddress.TryParse(host.Trim('[', ']'), out address) && (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)))
            {
                host = "+";
            }

            return string.Format(CultureInfo.InvariantCulture, "{0}://{1}:{2}{3}", uri.Scheme, host, uri.Port, uri.AbsolutePath.TrimEnd('/'));
        }
    }
}
