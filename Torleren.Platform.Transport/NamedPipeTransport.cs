/*
 * Connects peers on this machine over named pipes and passes each raw pipe through
 * SecureStreamHelper.Secure before use. NamedPipeTransport is the client side: it connects to the
 * pipe within a timeout and returns the secured stream. NamedPipeListener is the server side: a
 * background thread creates a fresh server instance for each client, waits for a connection and
 * hands the pipe to the thread pool to be secured and passed to the callback. Stop clears the
 * running flag and wakes the blocked wait so the thread can end.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Torleren.Platform.Tasks;
using Torleren.Platform.Tasks.Diagnostics;

namespace Torleren.Platform.Transport
{
    /// <summary>
    /// Reaches a peer on this machine through the named pipe it listens on.
    /// </summary>
    public class NamedPipeTransport : ITransport
    {
        private readonly string _pipeName;
        private readonly string _resourceName;
        private readonly ISecureStreamConfigurationFactory _configFactory;

        public NamedPipeTransport(ITaskQueue taskQueue, string pipeName, string resourceName, IDiagnosticService diagnostics,
                                  ISecureStreamConfigurationFactory configFactory)
        {
            TaskQueue = taskQueue;
            _pipeName = pipeName;
            _resourceName = resourceName;
            _configFactory = configFactory;
        }

        public ITaskQueue TaskQueue { get; private set; }

        public string Remote
        {
            // The local pipe path, used as the name of the peer; Connect itself uses "." and the
            // pipe name.
            get { return @"\\.\pipe\" + _pipeName; }
        }

        public Stream Connect(int timeoutMilliseconds, out string securityDescription)
        {
            var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                // Throws TimeoutException if no server instance accepts within the timeout.
                pipe.Connect(timeoutMilliseconds);
                // With no factory, Secure receives a null configuration; false here and true in
                // the listener mark the two ends of the link.
                return SecureStreamHelper.Secure(pipe, _configFactory?.CreateClientConfiguration(), false, _resourceName, out securityDescription);
            }
            catch
            {
                // A failed connect or securing step disposes the pipe before the exception reaches
                // the caller.
                pipe.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Accepts peers of one listener transport and hands over each new stream.
    /// </summary>
    public interface ITransportListener
    {
        /// <summary>
        /// The callback receives the secured stream, the remote name and the security description,
        /// on a thread-pool thread.
        /// </summary>
        void Start(Action<Stream, string, string> accepted);

        void Stop();
    }

    /// <summary>
    /// Listens on a named pipe of this machine; every client that connects gets its own pipe instance.
    /// </summary>
    public class NamedPipeListener : ITransportListener
    {
        private readonly string _pipeName;
        private readonly string _resourceName;
        private readonly ISecureStreamConfigurationFactory _configFactory;
        private readonly IDiagnosticService _diagnostics;
        /// <summary>
        /// Volatile because Stop writes it on one thread while AcceptLoop reads it on another.
        /// </summary>
        private volatile bool _running;
        private Thread _thread;

        /// <param name="allowRemote">Named pipes here serve this machine only; kept for the callers' signature.</param>
        public NamedPipeListener(ITaskQueue taskQueue, string pipeName, string resourceName, bool allowRemote,
                                 IDiagnosticService diagnostics, ISecureStreamConfigurationFactory configFactory)
        {
            TaskQueue = taskQueue;
            _pipeName = pipeName;
            _resourceName = resourceName;
            _configFactory = configFactory;
            _diagnostics = diagnostics;
        }

        public ITaskQueue TaskQueue { get; private set; }

        public void Start(Action<Stream, string, string> accepted)
        {
            // A second Start while the listener is running returns without starting another
            // thread.
            if (_running)
            {
                return;
            }
            _running = true;
            _thread = new Thread(() => AcceptLoop(accepted)) { IsBackground = true, Name = "NamedPipeListener " + _pipeName };
            _thread.Start();
        }

        public void Stop()
        {
            if (!_running)
            {
                return;
            }
            _running = false;
            // A blocked WaitForConnection is released by connecting to it once.
            try
            {
                using (var wake = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut))
                {
                    wake.Connect(1000);
                }
            }
            catch (Exception)
            {
            }
            // Waits at most 2 seconds; the thread is a background thread, so one still running
            // does not keep the process alive.
            _thread.Join(2000);
        }

        private void AcceptLoop(Action<Stream, string, string> accepted)
        {
            while (_running)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    // A new instance for every client; MaxAllowedServerInstances lets many clients
                    // stay connected at once while the next instance waits.
                    pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                                                     PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    pipe.WaitForConnection();
                }
                catch (Exception ex)
                {
                    // After a failure the loop waits ClientRetryTime and tries again as long as
                    // the listener runs.
                    pipe?.Dispose();
                    SessionBase.Trace(_diagnostics, "Pipe " + _pipeName + " could not accept: " + ex.Message);
                    Thread.Sleep(SessionHost.ClientRetryTime);
                    continue;
                }
                // After Stop, the connection just accepted is the wake-up client from Stop, so it
                // is closed here instead of being passed on.
                if (!_running)
                {
                    pipe.Dispose();
                    break;
                }
                NamedPipeServerStream client = pipe;
                // Securing runs on the thread pool so that a slow handshake does not hold up the
                // next WaitForConnection.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        string security;
                        Stream stream = SecureStreamHelper.Secure(client, _configFactory?.CreateServerConfiguration(), true, _resourceName, out security);
                        // Every client of this listener gets the same remote name, the local pipe
                        // path.
                        accepted(stream, @"\\.\pipe\" + _pipeName, security);
                    }
                    catch (Exception ex)
                    {
                        // A failed handshake or a callback that throws closes this client's pipe
                        // and is traced, and the accept loop carries on.
                        client.Dispose();
                        SessionBase.Trace(_diagnostics, "Pipe " + _pipeName + " refused a client: " + ex.Message);
                    }
                });
            }
        }
    }
}
