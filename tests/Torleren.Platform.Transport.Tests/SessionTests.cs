/*
 * Runs a client and a server session over a named pipe whose name carries a fresh GUID.
 * StartListener opens a listener on the server queue and blocks until it has started. Connect
 * starts a client host on its own queue and waits up to fifteen seconds for Connected. The tests
 * check that a request's reply reaches the request's task, and the negotiated version and
 * connection states. They also check that stopping the listener fails a pending request.
 */
using System;
using System.Threading;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;
using Xunit;

namespace Torleren.Platform.Transport.Tests
{
    public class SessionTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
        private readonly string _pipe = "TransportTest." + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Both queues come from TaskManager.Default and are created anew for each test, since
        /// xUnit builds one class instance per test.
        /// </summary>
        private readonly ITaskQueue _serverQueue = TaskManager.Default.CreateQueue("server");
        private readonly ITaskQueue _clientQueue = TaskManager.Default.CreateQueue("client");

        private SessionHostListener StartListener(SessionAddedEventHandler added)
        {
            // The server offers version 7.50.4 and the client 7.50.0; the server session later
            // reports 7.50.0, the client's.
            var listener = new SessionHostListener("Server", _serverQueue, TaskManager.Default, new MessageVersion(7, 50, 4), null);
            listener.AddTransportListener(new NamedPipeListener(_serverQueue, _pipe, "Test", false, null, null));
            listener.SessionAdded += added;
            listener.Start().EnqueueAndWait();
            return listener;
        }

        private SessionProxy Connect(ManualResetEventSlim disconnected)
        {
            var host = new SessionHost("Client", _clientQueue, new MessageVersion(7, 50, 0), null);
            host.AddTransport(new NamedPipeTransport(_clientQueue, _pipe, "Test", null, null), false);
            var client = new SessionProxy(host, _clientQueue);
            var connected = new ManualResetEventSlim();
            client.Connected += s => connected.Set();
            client.Disconnected += s => disconnected.Set();
            client.Attach();
            host.Start().Enqueue();
            Assert.True(connected.Wait(Wait));
            return client;
        }

        [Fact]
        public void RequestOverNamedPipeIsAnsweredByIdAndDisconnectIsSeen()
        {
            SessionProxy server = null;
            var serverGone = new ManualResetEventSlim();
            SessionHostListener listener = StartListener(session =>
            {
                server = new SessionProxy(session, _serverQueue);
                // The server answers each request with a reply carrying the request's id.
                server.RegisterReceivedMessageHandler(typeof(TextMessage), (s, m, t) =>
                    s.Send(new TextReply(((TextMessage)m).TaskId, ((TextMessage)m).Text.ToUpperInvariant())));
                server.Disconnected += s => serverGone.Set();
                server.Attach();
            });
            SessionProxy client = Connect(new ManualResetEventSlim());
            ITask seenTask = null;
            string reply = null;
            var answered = new ManualResetEventSlim();
            // The third handler argument is the task given to SendAsyncRequest, which the
            // assertion below compares by reference.
            client.RegisterReceivedMessageHandler(typeof(TextReply), (s, m, t) => { reply = ((TextReply)m).Text; seenTask = t; answered.Set(); });

            var request = new Task(_clientQueue, t => { });
            // The id from NextMessageId is what ties the reply to request, whose task then reaches
            // the reply handler.
            client.SendAsyncRequest(new TextMessage(client.NextMessageId(), "ping"), request, t => { });

            Assert.True(answered.Wait(Wait));
            Assert.Equal("PING", reply);
            Assert.Same(request, seenTask);
            // The two ends report different states for the same live link: Connected for the
            // client and Established for the server.
            Assert.Equal(ConnectionState.Connected, client.State);
            Assert.Equal(ConnectionState.Established, server.State);
            Assert.Equal(new MessageVersion(7, 50, 0), server.MessageVersion);

            // Cleanup on the client closes the link, which the server sees as Disconnected.
            client.Cleanup();
            Assert.True(serverGone.Wait(Wait));
            Assert.Equal(ConnectionState.Disconnected, server.State);
            listener.Stop().EnqueueAndWait();
        }

        [Fact]
        public void LostPeerFailsTheWaitingRequest()
        {
            SessionHostListener listener = StartListener(session => { });
            var disconnected = new ManualResetEventSlim();
            SessionProxy client = Connect(disconnected);
            ITask failedTask = null;

            // Nobody answers; stopping the listener closes its sessions.
            var request = new Task(_clientQueue, t => { });
            // The third argument is called with the request task when the request fails.
            client.SendAsyncRequest(new TextMessage(client.NextMessageId(), "unanswered"), request, t => failedTask = t);
            listener.Stop().EnqueueAndWait();

            Assert.True(disconnected.Wait(Wait));
            Assert.Same(request, failedTask);
            // After the lost link the client ends Inactive rather than Disconnected, and Send
            // returns false.
            Assert.Equal(ConnectionState.Inactive, client.State);
            Assert.False(client.Send(new TextMessage(0, "late")));
        }
    }
}
