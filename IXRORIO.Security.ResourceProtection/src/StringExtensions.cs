/*
 * Turns a plain string into a read-only SecureString and back again. The reverse direction copies
 * the secret through unmanaged memory, which is zeroed and freed before the method returns.
 */
namespace IXRORIO.Security.ResourceProtection
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Plain string and SecureString conversions for secret values.
    /// </summary>
    internal static class StringExtensions
    {
        /// <summary>
        /// A null value throws when the loop enumerates it. MakeReadOnly means no caller can append
        /// to the result afterwards.
        /// </summary>
        public static SecureString ToSecureString(this string value)
        {
            var result = new SecureString();
            foreach (var c in value)
            {
                result.AppendChar(c);
            }

            result.MakeReadOnly();
            return result;
        }

        public static string ToUnsecureString(this SecureString value)
        {
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer, value.Length);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
