namespace Torleren.Authentication.Torleren
{
    using System;
    using System.Collections.Generic;

    public static partial class HashDataHelper
    {
        /// <summary>
        /// Reads a native hash: its raw bytes up to the terminating zero byte. Null gives null.
        /// </summary>
        public static unsafe Byte[] NativeStringToBytes(sbyte* s)
        {
            if (s == null)
            {
                return null;
            }
            List<Byte> bytes = new List<Byte>();
            for (sbyte* p = s; *p != 0; ++p)
            {
                bytes.Add((Byte)(*p));
            }
            return bytes.ToArray();
        }
    }
}
