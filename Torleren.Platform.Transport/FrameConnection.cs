/*
 * Wraps a byte stream in frames of [int32 length][byte kind][payload], where the length counts the
 * kind byte plus the payload. Send builds a whole frame and writes it under a lock, and ReadFrame
 * reads one frame back. A caller can use ReadFrame directly for a handshake, then call
 * StartReceiving, whose background thread repeats ReadFrame and raises FrameReceived for each
 * frame. Close can be reached from Send, from the reader thread or from outside, but only its
 * first call disposes the stream and raises Closed.
 */
using System;
using System.IO;
using System.Threading;

namespace Torleren.Platform.Transport
{
    /// <summary>
    /// One open link to a peer: frames of [int32 length][byte kind][payload] both ways. A reader thread
    /// reports each frame and, once, the loss of the link.
    /// </summary>
    internal sealed class FrameConnection
    {
        internal const byte HelloFrame = 1;
        internal const byte MessageFrame = 2;
        /// <summary>
        /// The length read from a header is checked against this 64 MiB bound before the body
        /// buffer is allocated.
        /// </summary>
        private const int MaxFrameLength = 64 * 1024 * 1024;

        private readonly Stream _stream;
        private readonly object _writeLock = new object();
        /// <summary>
        /// 0 while open, 1 once closed; an int so Interlocked.Exchange can switch it exactly once.
        /// </summary>
        private int _closed;

        public FrameConnection(Stream stream, string remote)
        {
            _stream = stream;
            Remote = remote;
        }

        public string Remote { get; private set; }

        public string SecurityDescription { get; set; }

        public event Action<byte, byte[]> FrameReceived;

        public event Action Closed;

        public bool IsClosed
        {
            get { return _closed != 0; }
        }

        /// <summary>
        /// FrameReceived runs on this thread, so a slow handler delays the reading of the next
        /// frame; a frame that arrives while no handler is attached is dropped.
        /// </summary>
        public void StartReceiving()
        {
            var thread = new Thread(ReceiveLoop) { IsBackground = true, Name = "FrameConnection " + Remote };
            thread.Start();
        }

        public bool Send(byte kind, byte[] payload)
        {
            if (IsClosed)
            {
                return false;
            }
            // For a 3-byte payload the frame is 8 bytes: the header holds 4 (kind plus payload),
            // in the machine's byte order from BitConverter, then the kind, then the payload.
            var frame = new byte[payload.Length + 5];
            BitConverter.GetBytes(payload.Length + 1).CopyTo(frame, 0);
            frame[4] = kind;
            payload.CopyTo(frame, 5);
            try
            {
                // The lock keeps frames sent from different threads from interleaving on the
                // stream.
                lock (_writeLock)
                {
                    _stream.Write(frame, 0, frame.Length);
                    _stream.Flush();
                }
                return true;
            }
            catch (Exception)
            {
                // A failed write ends the link, and the caller gets false instead of an exception.
                Close();
                return false;
            }
        }

        /// <summary>
        /// Reads one frame on the calling thread; used for the handshake before the reader thread starts.
        /// Returns false when the link ends first.
        /// </summary>
        public bool ReadFrame(out byte kind, out byte[] payload)
        {
            kind = 0;
            payload = null;
            var header = new byte[4];
            if (!ReadExactly(header))
            {
                return false;
            }
            int length = BitConverter.ToInt32(header, 0);
            // The minimum is 1 because the kind byte is always present; a payload may be empty.
            if (length < 1 || length > MaxFrameLength)
            {
                throw new InvalidDataException("Bad frame length " + length + ".");
            }
            var body = new byte[length];
            if (!ReadExactly(body))
            {
                return false;
            }
            kind = body[0];
            payload = new byte[length - 1];
            Buffer.BlockCopy(body, 1, payload, 0, payload.Length);
            return true;
        }

        public void Close()
        {
            // Only the first caller gets past here, so Closed is raised once even when Send and
            // the reader thread close at the same time.
            if (Interlocked.Exchange(ref _closed, 1) != 0)
            {
                return;
            }
            try
            {
                _stream.Dispose();
            }
            catch (Exception)
            {
            }
            Closed?.Invoke();
        }

        private bool ReadExactly(byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                // Read may return fewer bytes than asked for, so the loop continues until the
                // buffer is full; 0 means the stream has ended.
                int read = _stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                {
                    return false;
                }
                offset += read;
            }
            return true;
        }

        private void ReceiveLoop()
        {
            try
            {
                byte kind;
                byte[] payload;
                // The IsClosed check ends the loop once another thread has closed the link.
                while (!IsClosed && ReadFrame(out kind, out payload))
                {
                    FrameReceived?.Invoke(kind, payload);
                }
            }
            catch (Exception)
            {
                // A broken pipe or a corrupt frame ends the link like an orderly close.
            }
            Close();
        }
    }
}
