namespace Torleren.Authentication.Torleren
{
    using global::Torleren.Platform.Tasks;
    using System;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;

    /// <summary>
    /// Data hash helper.
    /// </summary>
    public static partial class HashDataHelper
    {
        /// <summary>
        /// Convert a hash representation for a string from a Byte[] into a String.
        /// </summary>
        /// <param name="bytes">The bytes.
        /// </param>
        /// <returns></returns>
        public static String BytesToString(Byte[] bytes)
        {
            String result = String.Empty;

            if (bytes != null)
            {
                // Each byte becomes two uppercase hex digits, e.g. { 0x1F, 0xA0 } gives "1FA0".
                List<String> hexDigits = new List<String>();
                Int32 index = 0;

                if (0 < bytes.Length)
                {
                    do
                    {
                        hexDigits.Add(bytes[index].ToString("X2"));
                        ++index;
                    }
                    while (index < bytes.Length);
                }

                // An empty array gives an empty string; only null input also gives the empty
                // string without entering the loop.
                result = String.Join(String.Empty, hexDigits);
                hexDigits.Clear();
            }

            return result;
        }

        /// <summary>
        /// Convert a hash representation for a string from a String into a Byte[].
        /// </summary>
        /// <param name="s">The s.
        /// </param>
        /// <returns></returns>
        public static Byte[] StringToBytes(String s)
        {
            Byte[] result = null;

            if (s != null)
            {
                Int32 index = 0;
                // Odd-length input drops the last character: "ABC" gives one byte 0xAB.
                result = new Byte[s.Length / 2];
                Int32 charIndex;
                Char[] chars = s.ToCharArray();
                index = 0;
                charIndex = index * 2;

                if (0 < result.Length)
                {
                    do
                    {
                        // Non-hex characters make Convert.ToByte throw FormatException.
                        result[index] = System.Convert.ToByte((new String(new char[] { chars[charIndex] }) + new String(new char[] { chars[charIndex + 1] })), 0x10);
                        ++index;
                        charIndex = unchecked(index * 2);
                    }
                    while (index < result.Length);
                }
            }

            return result;
        }

        /// <summary>
        /// Convert a hash representation for a string from a native String into a String.
        /// </summary>
        /// <param name="s">The s.
        /// </param>
        /// <returns></returns>
        public static unsafe String NativeStringToString(sbyte* s)
        {
            Byte[] bytes = NativeStringToBytes(s);
            String ret = BytesToString(bytes);

            if (bytes != null)
            {
                // Clears the intermediate raw hash bytes so they do not linger in managed memory
                // after conversion.
                Array.Clear(bytes, 0, bytes.Length);
            }
            return ret;
        }

        /// <summary>
        /// Convert a hash representation for a string from a String into a native String.
        /// </summary>
        /// <param name="ms">The managed hash.</param>
        /// <param name="nb">The native bytes.</param>
        /// <param name="nbLength">The length of the native bytes.</param>
        public static unsafe void StringToNativeBytes(String ms, System.Byte* nb, Int32 nbLength)
        {
            //if caller does not pass anything, do nothing
            if (ms != null && nb != null)
            {
                // StringToBytes returns an empty array for an empty string, so nothing is copied
                // in that case.
                Byte[] bytes = HashDataHelper.StringToBytes(ms);
                Int32 length = bytes.Length;
                // Copies at most nbLength bytes; a longer hash is truncated and a shorter one
                // leaves the remaining native bytes untouched.
                Int32 count = length >= nbLength ? nbLength : length;
                Marshal.Copy(bytes, 0, (IntPtr)nb, count);
                // Wipes the managed copy of the hash once it is in the native buffer.
                Array.Clear(bytes, 0, bytes.Length);
            }
        }
    }
}
