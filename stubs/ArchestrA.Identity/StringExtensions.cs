// Stand-in for the ArchestrA identity SDK: plain string and SecureString conversions.
using System.Runtime.InteropServices;
using System.Security;

namespace ArchestrA.Identity
{
    public static class StringExtensions
    {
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
            if (value == null)
            {
                return null;
            }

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
