/*
 * Starts the logger with priority, severity and category filters, writes five lines of which two
 * should pass, stops it and reads the file back. The folder and run-mode name reach the logger
 * through AppDomain data, and the finally block stops it again and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Torleren.Platform.Logging;
using Xunit;

namespace Torleren.Platform.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LogFileGetsOnlyTheLinesTheOptionsLetThrough()
        {
            string folder = Path.Combine(Path.GetTempPath(), "TorlerenLoggerTest" + Guid.NewGuid().ToString("N"));
            AppDomain.CurrentDomain.SetData("TorlerenLog", folder);
            AppDomain.CurrentDomain.SetData("RunModeString", "FilterTest");
            try
            {
                Logger.Start(new LogOptions
                {
                    Priority = 20,
                    SeverityFilterMode = FilterMode.Include,
                    SeverityFilter = (int)(TraceEventType.Error | TraceEventType.Warning),
                    CategoryFilterMode = FilterMode.Exclude,
                    CategoryFilters = new[] { "Noise" },
                });
                Logger.Write("kept error", 0, TraceEventType.Error, "App");
                Logger.Write("Title", "kept {0}", 20, TraceEventType.Warning, "App", "warning");
                Logger.Write("dropped by severity", 0, TraceEventType.Information, "App");
                // The excluded category is listed as Noise, so dropping this lowercase one shows
                // that category matching ignores case.
                Logger.Write("dropped by category", 0, TraceEventType.Error, "noise");
                // Priority 30 exceeds the limit of 20 and is dropped, while the warning at exactly
                // 20 is kept.
                Logger.Write("dropped by priority", 30, TraceEventType.Error, "App");
                Logger.Stop();

                // The test expects the file to be named after the run-mode string set above.
                string[] lines = File.ReadAllLines(Path.Combine(folder, "FilterTest.log"));
                Assert.Equal(2, lines.Length);
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\tError\t0\tApp\tkept error$", lines[0]);
                Assert.EndsWith("\tWarning\t20\tApp\tTitle: kept warning", lines[1]);
            }
            finally
            {
                Logger.Stop();
                Directory.Delete(folder, true);
            }
        }
    }
}
