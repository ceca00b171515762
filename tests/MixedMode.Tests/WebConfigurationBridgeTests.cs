/*
 * Calls the web-bridge module's exported functions with NUL-terminated byte strings. It checks
 * that core web files are generated and then re-stamped with a new project name, and that LogError
 * writes a tab-separated error line into the log file named after the run mode.
 */
extern alias WebBridge;
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Torleren.Platform.Logging;
using Xunit;
using Module1 = WebBridge::Module1;

namespace MixedMode.Tests
{
    public unsafe class WebConfigurationBridgeTests
    {
        /// <summary>
        /// Both strings are encoded with Encoding.Default plus a NUL and stay pinned only while
        /// call runs, so the pointers must not be kept after it returns.
        /// </summary>
        private static void WithAnsi(string a, string b, Action<IntPtr, IntPtr> call)
        {
            byte[] first = Encoding.Default.GetBytes(a + "\0"), second = Encoding.Default.GetBytes(b + "\0");
            fixed (byte* p = first)
            fixed (byte* q = second)
                call((IntPtr)p, (IntPtr)q);
        }

        [Fact]
        public void CoreWebFilesAreCreatedThenUpdatedForTheProjectName()
        {
            // A fresh temp folder per run; the finally deletes it recursively whatever the
            // assertions do.
            string project = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                WithAnsi(project, "Plant", (p, n) => Module1.GenerateAIGCoreWebFiles((sbyte*)p, (sbyte*)n));
                string web = Path.Combine(project, "GraphicsV2", "Web");
                Assert.True(Directory.Exists(Path.Combine(web, "DisplayFiles")));
                Assert.True(File.Exists(Path.Combine(web, "Navigation.json")));
                Assert.Equal("Plant", XDocument.Load(Path.Combine(web, "AigAppConfig.xml")).Root.Element("ProjectName").Value);

                // The update rewrites ProjectName in the same AigAppConfig.xml that generation
                // produced.
                WithAnsi(project, "Plant2", (p, n) => Module1.UpdateAIGCoreWebFilesWithProjectName((sbyte*)p, (sbyte*)n));
                Assert.Equal("Plant2", XDocument.Load(Path.Combine(web, "AigAppConfig.xml")).Root.Element("ProjectName").Value);
            }
            finally
            {
                Directory.Delete(project, true);
            }
        }

        [Fact]
        public void LogErrorWritesAnErrorLineInTheCategory()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The logger is restarted so it picks up the folder and run mode set in the app-domain
            // data; the file is then expected as MixedMode.log, after the run mode string.
            Logger.Stop();
            AppDomain.CurrentDomain.SetData("TorlerenLog", folder);
            AppDomain.CurrentDomain.SetData("RunModeString", "MixedMode");
            Logger.Start();
            try
            {
                WithAnsi("compile failed", "AIGWeb", (m, c) => Module1.LogError((sbyte*)m, (sbyte*)c));
            }
            finally
            {
                // Stopping in finally ends the logger even if LogError throws, and before its file
                // is read. TorlerenLog is cleared so later starts do not use this folder.
                Logger.Stop();
                AppDomain.CurrentDomain.SetData("TorlerenLog", null);
            }
            string line = File.ReadAllText(Path.Combine(folder, "MixedMode.log"));
            Directory.Delete(folder, true);
            // Only the tail of the line is matched: level, 0, category and message, separated by
            // tabs.
            Assert.Contains("\tError\t0\tAIGWeb\tcompile failed", line);
        }
    }
}
