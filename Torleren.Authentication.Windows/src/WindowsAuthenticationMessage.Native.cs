/*
 * Builds and reads the byte form of token-handshake messages. Each message is a 16-byte header of
 * four 32-bit fields in the order of AUTH_SESSION_MSG, followed by the token bytes. CreateMessage
 * writes the header and copies the token from native memory. The Type, Error and Token properties
 * read the same offsets back from Data.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Torleren.Authentication.Windows
{
    public enum AUTH_SESSION_MSG_TYPE : uint
    {
        Validate = 1,
        Complete = 2,
        Close = 3
    }

    /// <summary>
    /// The native layout of a token-handshake message: type, session handle, error and token length,
    /// each 32 bits, followed by the token bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AUTH_SESSION_MSG
    {
        public AUTH_SESSION_MSG_TYPE Type;
        public uint hSession;
        public uint Error;
        public uint Length;
    }

    public partial class WindowsAuthenticationMessage
    {
        /// <summary>
        /// This is four 32-bit fields. A 5-byte token gives a 21-byte message, with the type at
        /// offset 0, the session at 4, the error at 8, the length at 12 and the token from 16.
        /// </summary>
        internal const int HeaderSize = 16;

        private static unsafe WindowsAuthenticationMessage CreateMessage(AUTH_SESSION_MSG_TYPE type, uint hSession, uint error, byte* pToken, uint length)
        {
            byte[] data = new byte[HeaderSize + length];
            using (BinaryWriter bw = new BinaryWriter(new MemoryStream(data)))
            {
                bw.Write((uint)type);
                bw.Write(hSession);
                bw.Write(error);
                bw.Write(length);
            }
            // When pToken is null, the token area is left as zeros while the Length field still
            // holds length.
            if (pToken != null && length > 0)
            {
                Marshal.Copy((IntPtr)pToken, data, HeaderSize, (int)length);
            }
            return new WindowsAuthenticationMessage(data);
        }

        internal AUTH_SESSION_MSG_TYPE Type
        {
            get { return (AUTH_SESSION_MSG_TYPE)BitConverter.ToUInt32(Data, 0); }
        }

        internal uint Error
        {
            get { return BitConverter.ToUInt32(Data, 8); }
        }

        internal byte[] Token
        {
            get
            {
                // The token length comes from the Length field at offset 12, not from the array
                // size.
                byte[] token = new byte[BitConverter.ToUInt32(Data, 12)];
                Buffer.BlockCopy(Data, HeaderSize, token, 0, token.Length);
                return token;
            }
        }
    }
}
