using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using IXRORIO.Client.DataStore.Messages;

namespace IXRORIO.Client.DataStore.Extensions
{
    /// <summary>
    /// Conversions between the client API and the wire: secret values to and from data-protected
    /// base64 ciphertext, access rules to and from their message form.
    /// </summary>
    public static class DataStoreExtensions
    {
        /// <summary>
        /// Unprotects base64 ciphertext into a read-only SecureString.
        /// </summary>
        public static SecureString ToSecureString(this string cypher, DataProtectionScope scope)
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(cypher), null, scope);
            try
            {
                var result = new SecureString();
                foreach (var c in Encoding.UTF8.GetChars(bytes))
                {
                    result.AppendChar(c);
                }

                result.MakeReadOnly();
                return result;
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Protects the value and returns the ciphertext as base64.
        /// </summary>
        public static string ToCypherString(this SecureString value, DataProtectionScope scope)
        {
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            byte[] bytes = null;
            try
            {
                bytes = Encoding.UTF8.GetBytes(Marshal.PtrToStringUni(pointer, value.Length));
                return Convert.ToBase64String(ProtectedData.Protect(bytes, null, scope));
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
                if (bytes != null)
                {
                    Array.Clear(bytes, 0, bytes.Length);
                }
            }
        }

        public static JsonUserGroupAccessRule ToProtocol(this AccessControlEntry entry) =>
            new JsonUserGroupAccessRule { ContextType = entry.ContextType, Identity = entry.Name, Access = entry.Access };

        public static List<JsonUserGroupAccessRule> ToProtocol(this IEnumerable<AccessControlEntry> entries) =>
            entries.Select(e => e.ToProtocol()).ToList();

        /// <summary>
        /// A missing list stays null.
        /// </summary>
        public static List<AccessControlEntry> ToApi(this IEnumerable<JsonUserGroupAccessRule> rules) =>
            rules?.Select(r => new AccessControlEntry(r.Identity, r.Access, r.ContextType)).ToList();
    }
}
