extern alias PlatformHost;
extern alias PlatformTran;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Torleren.Platform.Transport;
using Xunit;
using Module1 = PlatformHost::Module1;
using NullSession = PlatformTran::Torleren.Platform.Transport.NullSession;

namespace MixedMode.Tests
{
    public unsafe class PlatformHostTests
    {
        [Fact]
        public void EnvArgumentsBecomeTrimmedPairsAndTheLastRepeatWins()
        {
            IDictionary<string, string> env = Module1.ParseEnvArguments(new[] { " /ENV:Path=\"C:\\x\" ", "/env:A=1", "/env:A=2", "/env:B=C=D", "/env:E=", "-x" });
            Assert.Equal(new Dictionary<string, string> { { "Path", "C:\\x" }, { "A", "2" } }, env);
        }

        [Fact]
        public void ProcessStatisticsDescribeThisProcess()
        {
            Assert.True(Module1.PlatformHostGetProcessMemoryWorkingSetSize() > 0);
            Assert.True(Module1.PlatformHostGetProcessThreadCount() > 0);
            Module1.PlatformHostGetProcessPrivateMemorySize();
            Module1.PlatformHostGetProcessTotalHandleCount();
        }

        [Fact]
        public void SessionDiagnosticLinesShowTheRecord()
        {
            var record = new SessionDiagnosticRecord(new NullSession("s", false, null, MessageVersion.Version1, null));
            Assert.Equal(string.Empty, Module1.FormatSessionLine(record, 0));
            Assert.StartsWith("Session Type:  Client               Remote Address:", Module1.FormatSessionLine(record, 1));
            Assert.StartsWith("Session State: Inactive ", Module1.FormatSessionLine(record, 3));
            Assert.Null(Module1.FormatSessionLine(record, 4));
        }

        [Fact]
        public void DataErrorsMapToNativeCodes()
        {
            Assert.Equal(0, Module1.MapDataErrorsFromManagedToUnmanaged(0));
            Assert.Equal(274, Module1.MapDataErrorsFromManagedToUnmanaged(7));
            Assert.Equal(457, Module1.MapDataErrorsFromManagedToUnmanaged(20));
            Assert.Equal(256, Module1.MapDataErrorsFromManagedToUnmanaged(21));
        }

        [Fact]
        public void SchedulingPersistPathFallsBackToTheDataFolderAndCreatesIt()
        {
            string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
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
