/*
 * Wraps an opaque authentication payload and writes it on the wire as a four-byte length followed
 * by the raw bytes. Subclasses read the payload through Data. Serialize, Deserialize and Size all
 * report the same total, payload length plus four.
 */
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace Torleren.Platform.Transport.Authentication
{
    public class AuthenticationMessage<TCredential> : IMessage, ISelfSerializable where TCredential : ICredential, new()
    {
        private byte[] _bytes;

        protected byte[] Data { get { return _bytes; } }

        public AuthenticationMessage(byte[] bytes)
        {
            _bytes = bytes;
        }
        public virtual int Serialize(BinaryWriter bw, MessageVersion version)
        {
            bw.Write(_bytes.Length);
            bw.Write(_bytes);
            return _bytes.Length + 4;
        }

        public virtual int Deserialize(BinaryReader br, MessageVersion version)
        {
            int length = br.ReadInt32();
            // A negative length can only come from corrupt input, so it is rejected before any
            // allocation.
            if (length < 0)
            {
                throw new InvalidDataException("Authentication message length is negative.");
            }
            Stream stream = br.BaseStream;
            // When the stream can seek, an oversized length is caught here before a large buffer
            // is allocated; for non-seekable streams the read loop below detects the shortfall
            // instead.
            if (stream != null && stream.CanSeek && length > stream.Length - stream.Position)
            {
                throw new EndOfStreamException("Authentication message length exceeds the available data.");
            }
            _bytes = new byte[length];
            // Read may return fewer bytes than requested, so keep reading until the buffer is full.
            int offset = 0;
            while (offset < length)
            {
                int read = br.Read(_bytes, offset, length - offset);
                if (read == 0)
                {
                    throw new EndOfStreamException("Authentication message length exceeds the available data.");
                }
                offset += read;
            }
            // The extra four bytes are the Int32 length prefix, so a 10-byte payload reports 14.
            return _bytes.Length + 4;
        }
        public virtual int Size(MessageVersion version)
        {
            return _bytes.Length + 4;
        }

        /// <summary>
        /// Releases what a subclass holds besides the payload (e.g. a native copy).
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
