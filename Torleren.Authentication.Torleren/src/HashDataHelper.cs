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
            String _result2 = String.Empty;

            if (bytes != null)
            {
                // Each byte becomes two uppercase hex digits, e.g. { 0x1F, 0xA0 } gives "1FA0".
                List<String> _local3 = new List<String>();
                Int32 _local4 = 0;

                if (0 < bytes.Length)
                {
                    do
                    {
                        System.Byte _local7 = bytes[_local4];
                        _local3.Add(_local7.ToString("X2"));
                        ++_local4;
                    }
                    while (_local4 < bytes.Length);
                }

                // An empty array gives an empty string; only null input also gives the empty
                // string without entering the loop.
                _result2 = String.Join(String.Empty, _local3);
                _local3.Clear();
            }

            return _result2;
        }

        /// <summary>
        /// Convert a hash representation for a string from a String into a Byte[].
        /// </summary>
        /// <param name="s">The s.
        /// </param>
        /// <returns></returns>
        public static Byte[] StringToBytes(String s)
        {
            Byte[] _result = null;

            if (s != null)
            {
                Int32 _local5 = 0;
                // Odd-length input drops the last character: "ABC" gives one byte 0xAB.
                _result = new Byte[s.Length / 2];
                Int32 _local2;
                Char[] _local3 = s.ToCharArray();
                _local5 = 0;
                _local2 = _local5 * 2;

                if (0 < _result.Length)
                {
                    do
                    {
                        // Non-hex characters make Convert.ToByte throw FormatException.
                        _result[_local5] = System.Convert.ToByte((new String(new char[] { _local3[_local2] }) + new String(new char[] { _local3[_local2 + 1] })), 0x10);
                        ++_local5;
                        _local2 = unchecked(_local5 * 2);
                    }
                    while (_local5 < _result.Length);
                }
            }

            return _result;
        }

        /// <summary>
        /// Convert a hash representation for a string from a native String into a String.
        /// </summary>
        /// <param name="s">The s.
        /// </param>
        /// <returns></returns>
        public static unsafe String NativeStringToString(sbyte* s)
        {
            Byte[] _local2 = NativeStringToBytes(s);
            String ret = BytesToString(_local2);

            if (_local2 != null)
            {
                // Clears the intermediate raw hash bytes so they do not linger in managed memory
                // after conversion.
                Array.Clear(_local2, 0, _local2.Length);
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
                Byte[] _local2 = HashDataHelper.StringToBytes(ms);
                Int32 _local4 = _local2.Length;
                // Copies at most nbLength bytes; a longer hash is truncated and a shorter one
                // leaves the remaining native bytes untouched.
                Int32 _local3 = _local4 >= nbLength ? nbLength : _local4;
                Marshal.Copy(_local2, 0, (IntPtr)((void*)nb), _local3);
                // Wipes the managed copy of the hash once it is in the native buffer.
                Array.Clear(_local2, 0, _local2.Length);
            }
        }
    }
}
