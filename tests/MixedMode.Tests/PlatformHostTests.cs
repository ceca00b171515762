/*
 * Tests the platform host's exports against a native side that records the calls it receives. The
 * areas covered are user instances tracked per transport client, hardware alarms raised from
 * alerts, counter pacing and table teardown, runtime manager messages forwarded over a named pipe,
 * /env: parsing, process statistics, session diagnostic lines, error code mapping and the
 * scheduling persist path. The Kernel helper reads the native log and message queue so each test
 * can compare what crossed the boundary.
 */
extern alias PlatformHost;
extern alias PlatformTran;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Torleren.PelnoVik.InterProcessComms;
using Torleren.PelnoVik.PlatformMessages;
using Torleren.Platform.Tasks;
using Torleren.Platform.Tasks.Diagnostics;
using Torleren.Platform.Transport;
using Xunit;
using HardwareAlarmAlerter = PlatformHost::HardwareAlarmAlerter;
using Module1 = PlatformHost::Module1;
using PlatformRuntimeManagerSessionProxy = PlatformHost::Torleren.PelnoVik.PlatformPipes.PlatformRuntimeManagerSessionProxy;
using USERINFO_VAR = PlatformHost::USERINFO_VAR;
using NullSession = PlatformTran::Torleren.Platform.Transport.NullSession;

namespace MixedMode.Tests
{
    public unsafe class PlatformHostTests
    {
        /// <summary>
        /// The upper bound for each SpinUntil wait on a pipe connection or message delivery.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

        /// <summary>The runtime kernel's own side of its stand-in (stubs/NativeRuntime/PlatformHostNative.c).</summary>
        private static class Kernel
        {
            [DllImport("PlatformHostNative", EntryPoint = "PlatformHostNative_ReadLog")]
            private static extern int ReadLog(StringBuilder buffer, int size);

            /// <summary>
            /// The test treats a return of 1 as a delivered message with its type, integer field
            /// and text filled in.
            /// </summary>
            [DllImport("PlatformHostNative", EntryPoint = "PlatformHostNative_NextMessage")]
            public static extern int NextMessage(out int type, out int intField, StringBuilder text, int size);

            /// <summary>
            /// Returns the lines the native side has logged, read into a 4096-character buffer.
            /// </summary>
            public static string ReadLog()
            {
                var buffer = new StringBuilder(4096);
                ReadLog(buffer, buffer.Capacity);
                return buffer.ToString();
            }
        }

        /// <summary>
        /// ASCII bytes with a trailing zero, ready to pin and pass as C strings.
        /// </summary>
        private static byte[] Ansi(string text) => Encoding.ASCII.GetBytes(text + "\0");

        [Fact]
        public void UserInstancesAreKeptPerTransportClient()
        {
            // A 260-byte Windows user record whose first byte is 3 and whose bytes from offset 4
            // read SID. GetWindowsUserInfo returns those 3 bytes into info.
            var record = new byte[260];
            record[0] = 3;
            Encoding.ASCII.GetBytes("SID", 0, 3, record, 4);
            var text = new sbyte[16];
            var info = new byte[3];
            uint loginId = 0;
            fixed (byte* op = Ansi("Operator"), win = Ansi("PLANT\\op"), winInfo = record, got = info)
            fixed (sbyte* name = text)
            {
                // The Torleren user is client 10 and the Windows user is client 11 on transport 1.
                // The Torleren user is also added as client 20 on transport 2.
                void* user = Module1.AddNewTorlerenUserInstance(1, 10, 3, (sbyte*)op, 1033, 1);
                void* winUser = Module1.AddNewWindowsUserInstance(1, 11, 4, (sbyte*)win, (USERINFO_VAR*)winInfo, 1031, 0);
                Module1.AddUserInstToTran(2, 20, user);
                Assert.True(Module1.FindUserInstFromClient(1, 11) == winUser);
                Assert.Equal(20, Module1.FindClientFromUserInst(2, user));
                Assert.Equal("Operator", new string(Module1.GetUserInstanceName(user)));
                Assert.Equal(1033, Module1.GetUserLocaleId(user));
                Assert.Equal(1, Module1.GetWindowsUserInfo(winUser, got, info.Length));
                Assert.Equal("SID", Encoding.ASCII.GetString(info));
                // Asked for Torleren info, the Windows user gives its account name and a nonzero
                // login id.
                Assert.Equal(1, Module1.GetTorlerenUserInfo(winUser, &loginId, name, text.Length));
                Assert.Equal("PLANT\\op", new string(name));
                Assert.NotEqual(0u, loginId);

                // After removal from transport 2, the reverse lookup returns -1. Freeing the
                // instance also clears its client entry on transport 1.
                Module1.RemoveUserInstFromTran(2, 20, user);
                Assert.Equal(-1, Module1.FindClientFromUserInst(2, user));
                Module1.FreeManagedInstance(user);
                Assert.True(Module1.FindUserInstFromClient(1, 10) == null);
                Module1.FreeManagedInstance(winUser);
            }
        }

        [Fact]
        public void PlatformAlertsRaiseAndResetHardwareAlarmsOfTheRunMode()
        {
            // The run mode comes from app domain data, and only the part after the dot, Cluster1,
            // appears in the alarm.
            AppDomain.CurrentDomain.SetData("RunModeString", "Alarm.Cluster1");
            ITaskQueue queue = TaskManager.Default.CreateQueue("alerts");
            var alerter = new HardwareAlarmAlerter(queue);
            var alert = new Alert { Title = "Connection refused", Description = "Server refused the session" };
            alerter.RaiseAlert(alert);
            alerter.ResetAlert(alert);
            // An empty task is enqueued and waited on, so the log is read after the alerter's work
            // on the same queue.
            new Task(queue, task => { }).EnqueueAndWait();
            // The alarm carries the alert's description, not its title.
            Assert.Equal("HWALARM 5 1333 Cluster1|Server refused the session|-1\nHWRESET 1333 -1\n", Kernel.ReadLog());
        }

        [Fact]
        public void CounterSettingsArePacedByTheKernelSleepAndTheCounterTableIsDestroyedOnce()
        {
            Stopwatch watch = Stopwatch.StartNew();
            Module1.ApplyCountersAndSleep(0);
            // Applying the counters includes a kernel sleep of at least 4.9 seconds.
            Assert.True(watch.ElapsedMilliseconds >= 4900);
            Module1.gd = 7;
            Module1.TblPerfCounterDestroy();
            // The second destroy finds gd already at -1 and sends nothing, so the log shows a
            // single TBLDESTROY for handle 7.
            Module1.TblPerfCounterDestroy();
            Assert.Equal(-1, Module1.gd);
            Assert.Equal("TBLDESTROY 7\n", Kernel.ReadLog());
        }

        [Fact]
        public void RuntimeManagerMessagesAreQueuedForTheKernel()
        {
            ITaskQueue queue = TaskManager.Default.CreateQueue("runtime manager");
            var listener = new SessionHostListener("RuntimeManager", queue, TaskManager.Default, (MessageVersion)InterOpUtil.DllGetProdFullVersion(), null);
            listener.AddTransportListener(new NamedPipeListener(queue, PlatformRuntimeManagerSessionProxy.PipeName, "RuntimeManager", false, null, null));
            ISession server = null;
            // Captures the server side of the session that the proxy opens on the pipe name both
            // ends share.
            listener.SessionAdded += session => server = session;
            listener.Start().EnqueueAndWait();
            var proxy = new PlatformRuntimeManagerSessionProxy();
            proxy.Start();
            // Both the server session and the proxy must be connected before the message is sent.
            Assert.True(SpinWait.SpinUntil(() => server != null && proxy.State == ConnectionState.Connected, Wait));

            server.Send(new RuntimeManagerMessage(RuntimeManagerMessageType.Shutdown_Update, 1, "now"));
            int type = -1, intField = 0;
            var text = new StringBuilder(64);
            Assert.True(SpinWait.SpinUntil(() => Kernel.NextMessage(out type, out intField, text, text.Capacity) == 1, Wait));
            // Shutdown_Update reaches the kernel as type 3, with its integer field and text
            // unchanged.
            Assert.Equal("3 1 now", type + " " + intField + " " + text);
            proxy.Stop();
            listener.Stop().EnqueueAndWait();
        }

        [Fact]
        public void EnvArgumentsBecomeTrimmedPairsAndTheLastRepeatWins()
        {
            // The /env: switch is matched in any case after trimming, and quotes are stripped.
            // Values containing a second '=' and empty values are dropped, other switches are
            // ignored, and a repeated key keeps its last value.
            IDictionary<string, string> env = Module1.ParseEnvArguments(new[] { " /ENV:Path=\"C:\\x\" ", "/env:A=1", "/env:A=2", "/env:B=C=D", "/env:E=", "-x" });
            Assert.Equal(new Dictionary<string, string> { { "Path", "C:\\x" }, { "A", "2" } }, env);
        }

        [Fact]
        public void EnvKeyRepeatedWithSpacesAroundItTakesTheLastValue()
        {
            // Spaces around the key are trimmed, so "A " replaces the earlier A.
            IDictionary<string, string> env = Module1.ParseEnvArguments(new[] { "/env:A=1", "/env:A =2" });
            Assert.Equal(new Dictionary<string, string> { { "A", "2" } }, env);
        }

        [Fact]
        public void ProcessStatisticsDescribeThisProcess()
        {
            Assert.True(Module1.PlatformHostGetProcessMemoryWorkingSetSize() > 0);
            Assert.True(Module1.PlatformHostGetProcessThreadCount() > 0);
            // These two are only called; their values are not asserted.
            Module1.PlatformHostGetProcessPrivateMemorySize();
            Module1.PlatformHostGetProcessTotalHandleCount();
        }

        [Fact]
        public void SessionDiagnosticLinesShowTheRecord()
        {
            var record = new SessionDiagnosticRecord(new NullSession("s", false, null, MessageVersion.Version1, null));
            // Index 0 gives an empty line, indexes 1 and 3 give the type and state lines, and
            // index 4 is past the last line and gives null.
            Assert.Equal(string.Empty, Module1.FormatSessionLine(record, 0));
            Assert.StartsWith("Session Type:  Client               Remote Address:", Module1.FormatSessionLine(record, 1));
            Assert.StartsWith("Session State: Inactive ", Module1.FormatSessionLine(record, 3));
            Assert.Null(Module1.FormatSessionLine(record, 4));
        }

        [Fact]
        public void DataErrorsMapToNativeCodes()
        {
            // Each managed data error maps to the native code pinned here, and 0 stays 0.
            Assert.Equal(0, Module1.MapDataErrorsFromManagedToUnmanaged(0));
            Assert.Equal(274, Module1.MapDataErrorsFromManagedToUnmanaged(7));
            Assert.Equal(457, Module1.MapDataErrorsFromManagedToUnmanaged(20));
            Assert.Equal(256, Module1.MapDataErrorsFromManagedToUnmanaged(21));
        }

        [Fact]
        public void SchedulingPersistPathFallsBackToTheDataFolderAndCreatesIt()
        {
            string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // An empty first path falls back to the data folder, which is created if missing, and
            // the file is named cluster.server.scheduling.
            fixed (byte* empty = Encoding.ASCII.GetBytes("\0"))
            fixed (byte* dir = Encoding.ASCII.GetBytes(data + "\0"))
            fixed (byte* cluster = Encoding.ASCII.GetBytes("C1\0"))
            fixed (byte* server = Encoding.ASCII.GetBytes("S1\0"))
                Assert.Equal(Path.Combine(data, "C1.S1.scheduling"), Module1.BuildSchedulingPersistPath((sbyte*)empty, (sbyte*)dir, (sbyte*)cluster, (sbyte*)server));
            Assert.True(Directory.Exists(data));
            Directory.Delete(data);
        }
    }
}
