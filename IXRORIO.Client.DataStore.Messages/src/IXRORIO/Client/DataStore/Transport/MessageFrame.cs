using System;
using System.IO;

namespace IXRORIO.Client.DataStore.Transport
{
    /// <summary>
    /// Framing on the pipe, shared by client and service: a little-endian ushort message type, an
    /// int body length, then the body (UTF-8 JSON of the message's data contract).
    /// </summary>
    public static class MessageFrame
    {
        public static void Write(Stream stream, ushort messageType, byte[] body, int maximumLength)
        {
            if (body.Length > maximumLength)
            {
                throw new InvalidDataException("Message exceeds the maximum length.");
            }

            var header = new byte[6];
            BitConverter.GetBytes(messageType).CopyTo(header, 0);
            BitConverter.GetBytes(body.Length).CopyTo(header, 2);
            stream.Write(header, 0, header.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// Reads one frame; returns false when the peer closed the connection before a frame began.
        /// </summary>
        public static bool TryRead(Stream stream, int maximumLength, out ushort messageType, out byte[] body)
        {
            messageType = 0;
            body = null;
            var header = new byte[6];
            if (!ReadExactly(stream, header, true))
            {
                return false;
            }

            messageType = BitConverter.ToUInt16(header, 0);
            int length = BitConverter.ToInt32(header, 2);
            if (length < 0 || length > maximumLength)
            {
                throw new InvalidDataException("Message exceeds the maximum length.");
            }

            body = new byte[length];
            ReadExactly(stream, body, false);
            return true;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, bool endAllowed)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read == 0)
                {
                    if (endAllowed && offset == 0)
                    {
                        return false;
                    }

                    throw new EndOfStreamException();
                }

                offset += read;
            }

            return true;
        }
    }
}
