/*
 * Checks that MutexLocker.Run chooses its branch by whether the named mutex is already held. While
 * the first delegate runs, a separate probe process given the same name must take the other
 * branch, and after Run returns a new probe takes the first branch. The GUID in the name keeps
 * separate runs apart.
 */
using System;
using System.Diagnostics;
using System.IO;
using Torleren.Platform.Synchronization;
using Xunit;

namespace Torleren.Platform.Tests
{
    public class MutexLockerTests
    {
        [Fact]
        public void FirstHolderRunsTheFirstDelegateAndAnotherProcessMeanwhileTheOther()
        {
            string name = "TorlerenTest" + Guid.NewGuid().ToString("N");
            string branch = null;
            string probeWhileHeld = null;

            MutexLocker.Run(name, () =>
            {
                branch = "first";
                probeWhileHeld = RunProbe(name);
            }, () => branch = "other");

            Assert.Equal("first", branch);
            Assert.Equal("other", probeWhileHeld);
            Assert.Equal("first", RunProbe(name));
        }

        private static string RunProbe(string name)
        {
            string probe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MutexProbe.exe");
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // On Windows the probe executable runs directly; elsewhere it is launched through
            // mono, with the quoted path and the name as arguments.
            var start = new ProcessStartInfo(windows ? probe : "mono", windows ? name : "\"" + probe + "\" " + name)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                return output;
            }
        }
    }
}
