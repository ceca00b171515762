/*
 * Opens an in-and-out connection to a named pipe on the local machine (server ".") and exposes the
 * pipe as the stream.
 */
using System;
using System.IO;
using System.IO.Pipes;

namespace IXRORIO.Client.DataStore.Transport
{
    /// <summary>
    /// Connection over the local named pipe of the service.
    /// </summary>
    internal sealed class PipeClientStream : IClientStream
    {
        private readonly NamedPipeClientStream pipe;

        public PipeClientStream(string pipeName, TimeSpan connectTimeout)
        {
            pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            try
            {
                // The timeout is given in milliseconds (5 seconds becomes 5000). On any failure
                // the pipe is disposed before the rethrow.
                pipe.Connect((int)connectTimeout.TotalMilliseconds);
            }
            catch
            {
                pipe.Dispose();
                throw;
            }
        }

        public Stream Stream => pipe;

        public void Dispose() => pipe.Dispose();
    }
}
