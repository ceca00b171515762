/*
 * Reads and changes the HTTP server API's URL reservations and SSL certificate bindings by running
 * netsh and parsing its text output. Each create-or-update method first queries the current
 * entries and deletes a matching one before adding the new one, so a repeated call replaces the
 * entry instead of colliding with it. Every command runs synchronously through Netsh, which throws
 * Win32Exception on a non-zero exit code. The query methods rebuild UrlAclConfiguration and
 * BoundCert objects line by line from the "name : value" output.
 */
namespace JaldeMex.Asb.Deployment.Certificate.Management
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Security.Principal;
    using System.Text.RegularExpressions;

    /// <summary>
    /// An SSL certificate bound to an address and port of the HTTP server API (http.sys).
    /// </summary>
    public class BoundCert
    {
        /// <summary>
        /// Raw hash bytes as parsed from netsh output; GetCertificateHash hands out a clone, so
        /// callers cannot change the stored array.
        /// </summary>
        private readonly byte[] certificateHash;

        public BoundCert(IPEndPoint endPoint, byte[] certificateHash)
        {
            this.EndPoint = endPoint;
            this.certificateHash = certificateHash;
        }

        public IPEndPoint EndPoint { get; }

        public byte[] GetCertificateHash()
        {
            return (byte[])this.certificateHash.Clone();
        }
    }

    /// <summary>
    /// A URL reservation of the HTTP server API: the URL prefix and who may listen on it.
    /// </summary>
    public class UrlAclConfiguration
    {
        /// <summary>
        /// The descriptor may start empty and be filled in later, as
        /// QueryServiceUrlAclConfigurations does when it reaches the SDDL line.
        /// </summary>
        public UrlAclConfiguration(string urlPrefix, string stringSecurityDescriptor)
        {
            this.KeyDesc = new UrlAclKey { UrlPrefix = urlPrefix };
            this.ParamDesc = new UrlAclParam { StringSecurityDescriptor = stringSecurityDescriptor };
        }

        public UrlAclKey KeyDesc { get; }

        public UrlAclParam ParamDesc { get; }

        public class UrlAclKey
        {
            public string UrlPrefix { get; set; }
        }

        public class UrlAclParam
        {
            public string StringSecurityDescriptor { get; set; }
        }
    }

    /// <summary>
    /// URL reservations and SSL port bindings of the HTTP server API, through the system's
    /// "netsh http" commands (which need an elevated process).
    /// </summary>
    public static class HttpUtilities
    {
        /// <summary>
        /// The application id recorded with the deployment's SSL bindings.
        /// </summary>
        private const string ApplicationId = "{6c2a1d3e-3b8f-4a59-9c37-2f4d6b7e8a10}";

        /// <summary>
        /// SDDL that lets the account listen on a URL (generic execute), e.g.
        /// "D:(A;;GX;;;S-1-5-80-...)".
        /// </summary>
        public static string SecurityDescriptorVirtualAccount(string accountName)
        {
            return string.Format(CultureInfo.InvariantCulture, "D:(A;;GX;;;{0})", GetSidFromName(accountName).Value);
        }

        public static SecurityIdentifier GetSidFromName(string accountName)
        {
            // NTAccount.Translate throws IdentityNotMappedException when the name cannot be
            // resolved to a SID.
            return (SecurityIdentifier)new NTAccount(accountName).Translate(typeof(SecurityIdentifier));
        }

        public static void CreateOrUpdateUrlAcl(string url, string securityDescriptor)
        {
            url = ToPrefix(url);
            // Prefixes are compared without regard to case, and a match is removed first so the
            // add below sets the new descriptor rather than meeting an existing reservation.
            if (QueryServiceUrlAclConfigurations().Any(x => string.Equals(x.KeyDesc.UrlPrefix, url, StringComparison.OrdinalIgnoreCase)))
            {
                DeleteUrlAcl(url);
            }

            Netsh(string.Format(CultureInfo.InvariantCulture, "http add urlacl url={0} sddl=\"{1}\"", url, securityDescriptor));
        }

        /// <exception cref="Win32Exception">when the reservation cannot be removed (e.g. it does not exist)</exception>
        public static void DeleteUrlAcl(string url)
        {
            Netsh(string.Format(CultureInfo.InvariantCulture, "http delete urlacl url={0}", ToPrefix(url)));
        }

        public static IEnumerable<UrlAclConfiguration> QueryServiceUrlAclConfigurations()
        {
            var result = new List<UrlAclConfiguration>();
            string url = null;
            // A "Reserved URL" line starts a new entry with an empty descriptor, and a later
            // "SDDL" line fills in the most recent entry. SDDL lines seen before any URL are
            // ignored because url is still null.
            foreach (var line in Netsh("http show urlacl"))
            {
                var value = Value(line);
                if (line.TrimStart().StartsWith("Reserved URL", StringComparison.OrdinalIgnoreCase))
                {
                    url = value;
                    result.Add(new UrlAclConfiguration(url, string.Empty));
                }
                else if (url != null && line.TrimStart().StartsWith("SDDL", StringComparison.OrdinalIgnoreCase))
                {
                    result[result.Count - 1].ParamDesc.StringSecurityDescriptor = value;
                }
            }

            return result;
        }

        public static IEnumerable<BoundCert> QueryServiceSslCertificates()
        {
            var result = new List<BoundCert>();
            IPEndPoint endPoint = null;
            // Lines are read in pairs: an "IP:port" line sets endPoint and the next "Certificate
            // Hash" line completes the entry. endPoint is then reset, so a hash without its own
            // endpoint is skipped. Endpoints that ParseEndPoint cannot read, such as hostname:port
            // bindings, leave endPoint null and their hash is ignored.
            foreach (var line in Netsh("http show sslcert"))
            {
                var trimmed = line.TrimStart();
                if (trimmed.StartsWith("IP:port", StringComparison.OrdinalIgnoreCase))
                {
                    endPoint = ParseEndPoint(Value(line));
                }
                else if (endPoint != null && trimmed.StartsWith("Certificate Hash", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(new BoundCert(endPoint, FromHex(Value(line))));
                    endPoint = null;
                }
            }

            return result;
        }

        public static void CreateOrUpdateBinding(IPEndPoint endPoint, byte[] certificateHash)
        {
            if (QueryServiceSslCertificates().Any(x => x.EndPoint.Equals(endPoint)))
            {
                DeleteBinding(endPoint);
            }

            // The hash is written as lowercase hex with no separators, e.g. bytes {0xAB, 0x01}
            // give "ab01". certstorename=MY makes netsh look the certificate up in the personal
            // store, and IPEndPoint formats IPv6 addresses in brackets, e.g. "[::]:443".
            Netsh(string.Format(
                CultureInfo.InvariantCulture,
                "http add sslcert ipport={0} certhash={1} appid={2} certstorename=MY",
                endPoint,
                string.Concat(certificateHash.Select(x => x.ToString("x2", CultureInfo.InvariantCulture))),
                ApplicationId));
        }

        public static void DeleteBinding(IPEndPoint endPoint)
        {
            Netsh(string.Format(CultureInfo.InvariantCulture, "http delete sslcert ipport={0}", endPoint));
        }

        private static string ToPrefix(string url)
        {
            return url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
        }

        private static string Value(string line)
        {
            var index = line.IndexOf(": ", StringComparison.Ordinal);
            return index < 0 ? string.Empty : line.Substring(index + 2).Trim();
        }

        private static IPEndPoint ParseEndPoint(string text)
        {
            var match = Regex.Match(text, @"^\[?(?<address>.+?)\]?:(?<port>\d+)$");
            IPAddress address;
            return match.Success && IPAddress.TryParse(match.Groups["address"].Value, out address)
                ? new IPEndPoint(address, int.Parse(match.Groups["port"].Value, CultureInfo.InvariantCulture))
                : null;
        }

        private static byte[] FromHex(string text)
        {
            // Two hex digits per byte, e.g. "ab01" gives {0xAB, 0x01}.
            return Enumerable.Range(0, text.Length / 2).Select(x => Convert.ToByte(text.Substring(x * 2, 2), 16)).ToArray();
        }

        private static IList<string> Netsh(string arguments)
        {
            var startInfo = new ProcessStartInfo("netsh", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };

            using (var process = Process.Start(startInfo))
            {
                // All output is read before WaitForExit, so a full output pipe cannot leave netsh
                // blocked while this process waits for it to exit.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    // The exit code becomes the exception's error code, and the command and its
                    // output become the message.
                    throw new Win32Exception(process.ExitCode, "netsh " + arguments + ": " + output.Trim());
                }

                // Both line-ending conventions are split on. Empty lines stay in the list, and the
                // parsers pass over them because they match no prefix.
                return output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            }
        }
    }
}
