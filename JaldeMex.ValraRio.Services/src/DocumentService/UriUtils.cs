using JaldeMex.Common.ThrowHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    /// <summary>
    /// A static helper class for generating and parsing document URIs.
    /// </summary>
    public static class UriUtils
    {
        #region Fields
        private static readonly Regex parser = new Regex(@"^[a-zA-Z]*://(?<doctype>[a-zA-Z]*)/(?<docpath>[^\?#]*)[\?]?.*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        #endregion

        /// <summary>
        /// Gets the host name.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <returns>
        /// The decoded host name.
        /// </returns>
        public static string GetHost(this Uri uri)
        {
            ThrowHelper.ThrowIfArgumentNull(uri, "uri");

            // Host names may carry escaped characters, so they are decoded here; "my%20host" comes
            // back as "my host".
            return Uri.UnescapeDataString(uri.Host);
        }

        /// <summary>
        /// Creates a URI path from the specified parts.
        /// </summary>
        /// <param name="parts">The parts.</param>
        /// <returns>The URI path.</returns>
        public static string CreatePath(params string[] parts)
        {
            // The parts need to be encoded manually because the system will try to unescape a '%' in path parts.
            // CreateQuery differs in that a '%' is explicitly suppported (mode=%20) and will be double-escaped if encoded manually.

            return string.Join("/", parts.Select(Uri.EscapeDataString));
        }

        /// <summary>
        /// Gets the URI's path parts.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <returns>
        /// A list of the URI's decoded path parts.
        /// </returns>
        public static string[] GetPathParts(this Uri uri)
        {
            ThrowHelper.ThrowIfArgumentNull(uri, "uri");

            IEnumerable<string> parts = uri.AbsolutePath.Split(new[] { '/' });

            // An absolute path such as "/a/b" splits into "", "a", "b"; the leading empty part is
            // dropped so the result is "a", "b".
            if (parts.First().Length == 0)
            {
                parts = parts.Skip(1);
            }

            // Each part is decoded after splitting, so an escaped slash inside a part stays within
            // that part.
            return parts.Select(Uri.UnescapeDataString).ToArray();
        }

        /// <summary>
        /// Creates a URI query from a single key and value pair.
        /// </summary>
        /// <param name="key">The query key.</param>
        /// <param name="value">The query value.</param>
        /// <returns>The resultant query string.</returns>
        /// <exception cref="ArgumentNullException">key</exception>
        public static string CreateQuery(string key, string value)
        {
            // Blank keys are rejected here, but the tuple overload below accepts them unchecked.
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(key, "key");

            return CreateQuery(Tuple.Create(key, value));
        }

        /// <summary>
        /// Creates a URI query from the specified parts.
        /// </summary>
        /// <param name="parts">The parts.</param>
        /// <returns>The URI query.</returns>
        public static string CreateQuery(params Tuple<string, string>[] parts)
        {
            // CreateQuery needs to be able to encode '%' in the query parts so the
            // query parts can't be escaped manually. If both the '%' character AND any
            // equals signs ('=') are to be passed in the query they need to be escaped
            // manually. For example: mode=RepositorySearch%3d%45.

            return string.Join("&", parts.Select(p =>  string.IsNullOrWhiteSpace(p.Item2) ? p.Item1 : p.Item1 + "=" + p.Item2));
        }

        /// <summary>
        /// Appends a query parameter to the specified uri.
        /// </summary>
        /// <param name="uri">The uri.</param>
        /// <param name="key">The key name.</param>
        /// <param name="value">The key value or null for key alone.</param>
        /// <returns>
        /// The uri with the appended query.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// uri
        /// or
        /// key
        /// </exception>
        public static Uri AddToQuery(Uri uri, string key, string value)
        {
            ThrowHelper.ThrowIfArgumentNull(uri, "uri");
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(key, "key");

            // Use the indexer to preserve any existing keys with the same name.

            var uribuilder = new UriBuilder(uri);
            // Keys already present keep their position; a repeated key is overwritten with the new
            // value.
            var query      = uri.GetQueryParts();

            query[key]     = value;

            // An empty or whitespace value writes the key alone, so a key given with null comes
            // out as "key" without "=".
            uribuilder.Query = CreateQuery(query.Keys.Zip(query.Values).ToArray());

            return uribuilder.Uri;
        }

        /// <summary>
        /// Gets the URI's query parts.
        /// </summary>
        /// <param name="uri">The uri.</param>
        /// <returns>A dictionary of the query keys and values.</returns>
        public static System.Collections.Generic.IDictionary<string, string> GetQueryParts(this Uri uri)
        {
            ThrowHelper.ThrowIfArgumentNull(uri, "uri");

            var result = new System.Collections.Generic.Dictionary<string, string>();

            // Return an empty result for no result

            if (string.IsNullOrEmpty(uri.Query))
            {
                return result;
            }

            // Split the query into it's parts, removing any leading '?', and split again into key/value pairs.

            foreach (var part in uri.Query.TrimStart('?').Split(new[] { ';', '&' }))
            {
                // Only the text up to a second '=' is kept; "k=a=b" gives value "a".
                var keyvalue = part.Split(new[] { '=' });
                var key      = keyvalue[0];
                var value    = keyvalue.Length > 1 ? keyvalue[1] : string.Empty;

                // The indexer makes the last duplicate key win; a key with no '=' gets an empty
                // string value.
                result[key]  = value;
            }

            return result;
        }

      

        /// <summary>
        /// Determines whether this instance is doc URI.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <returns>True if the instance is recognized as a document URI.</returns>
        public static bool IsValidDocUri(this Uri uri)
        {
            if (uri == null)
            {
                return false;
            }

            // Unlike DocType and DocPath, this returns false instead of throwing for null or
            // unmatched URIs.
            var match = parser.Match(uri.ToString());
            return match.Success;
        }

        /// <summary>
        /// Gets the type of the document.  This represents the first token after the host reference.
        /// </summary>
        /// <param name="uri">The uri.</param>
        /// <returns>The type of the URI document.</returns>
        public static string DocType(this Uri uri)
        {
            var match = parser.Match(uri.ToString());
            // A URI that does not match the parser pattern throws instead of returning an empty
            // type.
            ThrowHelper.ThrowIfArgumentOutOfRange(!match.Success, "uri");
            // The type is lowered, so "Grid" and "grid" compare equal.
            return match.Groups["doctype"].Value.ToLowerInvariant();
        }

        /// <summary>
        /// Gets the path of the document.  This represents the remaining tokens after the doctype.
        /// </summary>
        /// <param name="uri">The uri.</param>
        /// <returns>The body (or path) of the URI document.  </returns>
        public static string DocPath(this Uri uri)
        {
            // The public overload always lowers the path; the case-preserving form is private.
            return DocPath(uri, true);
        }


        /// <summary>
        /// Gets the document's type name from the query's type and assembly parameters.
        /// </summary>
        /// <param name="uri">The uri.</param>
        /// <returns>The type name, qualified with the assembly when one is given.</returns>
        public static string DocJsonTypePath(this Uri uri)
        {
            var parameters = UriUtils.GetQueryParts(uri);
            string typeValue;
            string assemblyValue;

            // Combine the type and assembly query parameters into an assembly-qualified type name.
            if (parameters.TryGetValue("type", out typeValue) && parameters.TryGetValue("assembly", out assemblyValue))
            {
                // With both parameters, "type=A.B&assembly=C" gives "A.B, C"; with only type, the
                // bare type name is returned.
                typeValue = typeValue + ", " + assemblyValue;
            }

            // Null is returned when the query has no "type" parameter.
            return typeValue;
        }

        private static string DocPath(this Uri uri, bool toLowerInvariant)
        {
            var match = parser.Match(uri.ToString());
            ThrowHelper.ThrowIfArgumentOutOfRange(!match.Success, "uri");
            return toLowerInvariant == false ? match.Groups["docpath"].Value : match.Groups["docpath"].Value.ToLowerInvariant();
        }
    }
}
