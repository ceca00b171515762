/*
 * Drives the PlatformTran module's exported functions from managed code the way a native caller
 * would. Each session test starts a named-pipe SessionHostListener on a unique pipe, served by a
 * PlatformTranManager, then opens a client through Module1 that connects, authenticates or sends,
 * and closes. The pointer returned by PlatformTranOpenClient is a GCHandle to a
 * PlatformSessionProxyClient, so the tests read its state directly. Server-side objects are
 * wrapped with GCHandle.Alloc by the test and freed by it. Callbacks handed to the module are
 * function pointers made from delegates, kept reachable with GC.KeepAlive until they have fired.
 */
extern alias PlatformTran;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Torleren.Authentication.Torleren;
using Torleren.Authentication.Windows;
using PlatformTran::Torleren.PelnoVik.PlatformTran;
using Torleren.Platform.Tasks;
using Torleren.Platform.Tasks.Diagnostics;
using Torleren.Platform.Transport;
using Torleren.Platform.Transport.Authentication;
using Xunit;
using CredBlob = PlatformTran::CredBlob;
using Module1 = PlatformTran::Module1;
using NullSession = PlatformTran::Torleren.Platform.Transport.NullSession;

namespace MixedMode.Tests
{
    /// <summary>Plays the native runtime: opens client sessions through the module and serves them.</summary>
    public unsafe class PlatformTranTests
    {
        /// <summary>
        /// Upper bound for every SpinUntil and event wait below, so a session that never reaches
        /// the awaited state fails the test after 15 seconds instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Adds are locked because reports may arrive on more than one thread while the test holds
        /// the list; the first test asserts it stays empty.
        /// </summary>
        private class Exceptions : IExceptionManager
        {
            public readonly List<Exception> Seen = new List<Exception>();
            public void HandleException(Exception exception) { lock (Seen) Seen.Add(exception); }
        }

        /// <summary>
        /// Accepts a credential only when its user name is exactly "operator", the name the tests
        /// authenticate with; any other name is rejected.
        /// </summary>
        private class OperatorValidator : IUserValidator<TorlerenCredential>
        {
            public bool Validate(IUserInfo<TorlerenCredential> userInfo) => userInfo.UserName == "operator";
        }

        /// <summary>
        /// The module's sbyte* parameters are read as C strings, hence the trailing NUL; non-ASCII
        /// characters become '?'. For "hello" this gives 6 bytes, of which only 5 are later passed
        /// as the message length.
        /// </summary>
        private static byte[] Ansi(string text) => Encoding.ASCII.GetBytes(text + "\0");

        /// <summary>
        /// Pins a 64-byte buffer while call writes a C string into it, then returns the text up to
        /// the first NUL; the call's own return value is ignored. The callee must write a NUL
        /// within the 64 bytes: with none, IndexOf yields -1 and GetString throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static string Text(Func<IntPtr, int, object> call)
        {
            var buffer = new byte[64];
            fixed (byte* p = buffer) call((IntPtr)p, buffer.Length);
            return Encoding.ASCII.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));
        }

        [Fact]
        public void ClientSessionOpensAuthenticatesSendsAndCloses()
        {
            var exceptions = new Exceptions();
            TransportServiceLocator.Default.RegisterService<IExceptionManager>(exceptions);
            // A GUID in "N" form (32 hex digits) makes the pipe name unique per run, so no other
            // server on the machine can answer this client.
            string pipe = "PlatformTran." + Guid.NewGuid().ToString("N");
            ITaskQueue serverQueue = TaskManager.Default.CreateQueue("tran server");
            var manager = new PlatformTranManager();
            manager.RegisterUserValidator(new OperatorValidator());
            var listener = new SessionHostListener("Server", serverQueue, TaskManager.Default, MessageVersion.Version1, null);
            listener.AddTransportListener(new NamedPipeListener(serverQueue, pipe, "Test", false, null, null));
            manager.Listen(listener);
            // Waits for the start task, so the pipe exists before the client below tries to
            // connect to it.
            listener.Start().EnqueueAndWait();

            var received = new List<string>();
            var got = new ManualResetEventSlim();
            // Records each message the server receives as "type:text", built from length bytes at
            // data; the event lets the test wait for delivery.
            PlatformTranMessageCallback onMessage = (s, type, data, length) => { received.Add(type + ":" + new string((sbyte*)data, 0, length)); got.Set(); };
            void* client;
            fixed (byte* name = Ansi("Alarm.Client"))
                client = Module1.PlatformTranOpenClient((sbyte*)name, 2, 1);
            Assert.True(client != null);
            fixed (byte* server = Ansi(pipe))
            fixed (byte* resource = Ansi("Test"))
                Module1.PlatformTranClientAddNamedPipeSession(client, (sbyte*)server, (sbyte*)resource, 0, 1);
            // The opaque client pointer is a GCHandle to the managed proxy, so its connection
            // state can be polled directly.
            var proxy = (PlatformSessionProxyClient)GCHandle.FromIntPtr((IntPtr)client).Target;
            Module1.PlatformTranEnableClient(client);
            Assert.True(SpinWait.SpinUntil(() => proxy.State == ConnectionState.Ready, Wait));
            // The session type reported back is the 2 passed to PlatformTranOpenClient.
            Assert.Equal(2, Module1.PlatformTranSessionType(client));

            // User name and password are copied with their NUL terminators into the blob's fixed
            // buffers.
            CredBlob blob;
            byte[] user = Ansi("operator"), password = Ansi("secret");
            Marshal.Copy(user, 0, (IntPtr)blob.UserName, user.Length);
            Marshal.Copy(password, 0, (IntPtr)blob.Password, password.Length);
            // Authentication may still be in progress when this returns 1, so completion is
            // awaited by polling PlatformIsAuthenticated.
            Assert.Equal(1, Module1.PlatformTranSessionAuthenticateTorlerenUser(client, 7, &blob));
            Assert.True(SpinWait.SpinUntil(() => Module1.PlatformIsAuthenticated(client) == 1, Wait));

            // Exactly one server session must exist, the one this client opened. Only the fourth
            // callback slot, which takes the message callback, is set; the others are passed as 0.
            PlatformSessionProxyServer serverProxy = Assert.Single(manager.Sessions);
            serverProxy.SetCallbacks(0, 0, 0, (long)Marshal.GetFunctionPointerForDelegate(onMessage), 0, 0);
            // The module takes sessions as GCHandle pointers, so the server proxy is wrapped for
            // the call. The user handle it returns is also a GCHandle, which the test frees once
            // the name has been read.
            var serverHandle = GCHandle.Alloc(serverProxy);
            void* userHandle = Module1.PlatformTranGetAuthenticatedTorlerenUser((void*)GCHandle.ToIntPtr(serverHandle));
            Assert.Equal("operator", Text((p, n) => Module1.GetUserNameFromUserInstance(userHandle, (sbyte*)p, n)));
            GCHandle.FromIntPtr((IntPtr)userHandle).Free();
            serverHandle.Free();

            // Only the 5 characters of "hello" are sent, not its NUL, so the callback sees length
            // 5 and records "12:hello".
            fixed (byte* data = Ansi("hello"))
                Assert.Equal(1, Module1.PlatformTranSendMessage(12, data, 5, client, null));
            Assert.True(got.Wait(Wait));
            Assert.Equal("12:hello", received[0]);
            // Keeps the delegate reachable until the message has arrived. If it were collected,
            // the function pointer given to SetCallbacks would no longer be valid.
            GC.KeepAlive(onMessage);

            // Closing the client must bring the server session to Disconnected before the listener
            // is stopped and the exception list is checked.
            Module1.PlatformTranCloseClient(client);
            Assert.True(SpinWait.SpinUntil(() => serverProxy.Session.State == ConnectionState.Disconnected, Wait));
            listener.Stop().EnqueueAndWait();
            Assert.Empty(exceptions.Seen);
        }

        /// <summary>
        /// Rejects every Windows credential. It is registered alongside OperatorValidator so the
        /// server has a validator for both credential kinds.
        /// </summary>
        private class NobodyValidator : IUserValidator<WindowsCredential>
        {
            public bool Validate(IUserInfo<WindowsCredential> userInfo) => false;
        }

        [Fact]
        public void ForgedAcceptedOrCompleteMessageLeavesTheServerSessionUnauthenticated()
        {
            TransportServiceLocator.Default.RegisterService<IExceptionManager>(new Exceptions());
            string pipe = "PlatformTran." + Guid.NewGuid().ToString("N");
            ITaskQueue serverQueue = TaskManager.Default.CreateQueue("forged server");
            var manager = new PlatformTranManager();
            manager.RegisterUserValidator(new OperatorValidator());
            manager.RegisterUserValidator(new NobodyValidator());
            var listener = new SessionHostListener("Server", serverQueue, TaskManager.Default, MessageVersion.Version1, null);
            listener.AddTransportListener(new NamedPipeListener(serverQueue, pipe, "Test", false, null, null));
            manager.Listen(listener);
            listener.Start().EnqueueAndWait();

            void* client;
            fixed (byte* name = Ansi("Alarm.Client"))
                client = Module1.PlatformTranOpenClient((sbyte*)name, 2, 1);
            fixed (byte* server = Ansi(pipe))
            fixed (byte* resource = Ansi("Test"))
                Module1.PlatformTranClientAddNamedPipeSession(client, (sbyte*)server, (sbyte*)resource, 0, 1);
            var proxy = (PlatformSessionProxyClient)GCHandle.FromIntPtr((IntPtr)client).Target;
            Module1.PlatformTranEnableClient(client);
            // Waits for both sides, the client Ready and the manager holding its server session,
            // because Single() below needs exactly one.
            Assert.True(SpinWait.SpinUntil(() => proxy.State == ConnectionState.Ready && manager.Sessions.Any(), Wait));
            PlatformSessionProxyServer serverProxy = manager.Sessions.Single();
            var got = new ManualResetEventSlim();
            PlatformTranMessageCallback onMessage = (s, type, data, length) => got.Set();
            serverProxy.SetCallbacks(0, 0, 0, (long)Marshal.GetFunctionPointerForDelegate(onMessage), 0, 0);

            // Replies that no request asked for: FendaTra's accepted (kind 2, user, hash, login id)
            // and the Windows sign-in's complete.
            var accepted = new System.IO.MemoryStream();
            // Writes the kind byte, then each string length-prefixed in UTF-8, then the uint as 4
            // little-endian bytes. Disposing the writer flushes it, and ToArray still works after
            // the MemoryStream is closed.
            using (var bw = new System.IO.BinaryWriter(accepted, Encoding.UTF8))
            {
                bw.Write((byte)2);
                bw.Write("operator");
                bw.Write(string.Empty);
                bw.Write(0U);
            }
            Assert.True(proxy.Send(new TorlerenAuthenticationMessage(accepted.ToArray())));
            // 15 is the character count of DOMAIN\operator, leaving out the trailing NUL.
            fixed (byte* token = Ansi("DOMAIN\\operator"))
                Assert.True(proxy.Send(WindowsAuthenticationMessage.CreateCompleteMessage(0, token, 15)));

            // The server handles its messages in order: once this one is in, so are the forged ones.
            fixed (byte* data = Ansi("x"))
                Assert.Equal(1, Module1.PlatformTranSendMessage(12, data, 1, client, null));
            // Checked only after the ordinary message's callback has fired: neither forged reply
            // may raise the server session above None.
            Assert.True(got.Wait(Wait));
            GC.KeepAlive(onMessage);
            Assert.Equal(SessionAuthenticationLevel.None, serverProxy.AuthenticationLevel);

            Module1.PlatformTranCloseClient(client);
            listener.Stop().EnqueueAndWait();
        }

        /// <summary>A session whose peer is at the given address.</summary>
        private class RemoteSession : NullSession, ISession
        {
            /// <summary>
            /// Because the class lists ISession again, the interface's RemoteAddress maps to this
            /// new property, so callers going through ISession see the given address rather than
            /// the base class's.
            /// </summary>
            public RemoteSession(string address) : base("s", false, null, MessageVersion.Version1, null) { RemoteAddress = address; }
            public new string RemoteAddress { get; }
        }

        [Theory]
        [InlineData("10.1.2.3:2073", "10.1.2.3")]
        [InlineData("[fe80::1%3]:2073", "fe80::1")]
        [InlineData("plant-server", "plant-server")]
        public void LocationIsTheRemoteAddressWithoutPortOrZone(string remote, string location)
        {
            TransportServiceLocator.Default.RegisterService<IExceptionManager>(new Exceptions());
            // The proxy goes to the module as a GCHandle pointer and is freed after the read. Per
            // case: the IPv4 form loses its port; the IPv6 form loses its brackets, its %3 zone
            // and its port; a bare host name passes through unchanged.
            var handle = GCHandle.Alloc(new PlatformSessionProxy(new RemoteSession(remote), null));
            // The lambda returns null only to fit Text's Func signature; PlatformTranGetLocation
            // writes the location into the buffer.
            Assert.Equal(location, Text((p, n) => { Module1.PlatformTranGetLocation((void*)GCHandle.ToIntPtr(handle), (sbyte*)p, n); return null; }));
            handle.Free();
        }
    }
}
