/*
 * Keeps one process-wide log file: each line that passes the options is appended as tab-separated
 * time, severity, priority, category and text, a timer flushes the file, and a file grown past
 * MaxFileSize is set aside so a new one can begin. Start opens the file and starts the timer,
 * Write checks each line with ShouldLog and then writes it, and Stop closes both. A non-null
 * writer is the started state that ShouldLog, Stop and Flush check, and every shared field is read
 * or changed only under Sync.
 */
namespace Torleren.Platform.Logging
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// The process log. Lines carry time, severity, priority and category and go to
    /// &lt;folder&gt;/&lt;run mode&gt;.log; the folder is the application domain's "TorlerenLog" data and
    /// the run mode its "RunModeString" data (else the entry assembly's name). Lines written
    /// while the logger is stopped, or filtered out by the options, are dropped.
    /// </summary>
    public static class Logger
    {
        private static readonly object Sync = new object();
        private static LogOptions options = new LogOptions();
        private static StreamWriter writer;
        private static string path;
        private static Timer flushTimer;

        public static bool Started
        {
            get
            {
                lock (Sync)
                {
                    return writer != null;
                }
            }
        }

        public static void Start()
        {
            Start(new LogOptions());
        }

        public static void Start(LogOptions logOptions)
        {
            lock (Sync)
            {
                // The options are replaced even when the log already runs, so a second Start only
                // changes filtering; the file and the timer stay as the first Start set them.
                options = logOptions ?? new LogOptions();
                if (writer != null)
                {
                    return;
                }

                string folder = AppDomain.CurrentDomain.GetData("TorlerenLog") as string;
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Path.GetTempPath(), "Torleren", "Logs");
                }

                string name = AppDomain.CurrentDomain.GetData("RunModeString") as string;
                if (string.IsNullOrEmpty(name))
                {
                    name = (Assembly.GetEntryAssembly() ?? typeof(Logger).Assembly).GetName().Name;
                }

                Directory.CreateDirectory(folder);
                path = Path.Combine(folder, name + ".log");
                Open();
                // Math.Max keeps the period at 1 ms or more, because a zero or negative
                // FlushPeriod would turn off periodic flushing or make the Timer constructor
                // throw.
                int period = Math.Max(1, LoggerSettings.Default.FlushPeriod);
                flushTimer = new Timer(state => Flush(), null, period, period);
            }
        }

        public static void Stop()
        {
            lock (Sync)
            {
                if (writer == null)
                {
                    return;
                }

                // A timer callback may still run after Dispose; Flush then takes Sync, finds the
                // writer null and does nothing.
                flushTimer.Dispose();
                flushTimer = null;
                writer.Dispose();
                writer = null;
            }
        }

        public static void SetLogOptions(LogOptions logOptions)
        {
            lock (Sync)
            {
                options = logOptions ?? new LogOptions();
            }
        }

        public static bool ShouldLog(int priority, TraceEventType severity, string category)
        {
            lock (Sync)
            {
                // Lower numbers are more important: with Priority 20, lines of priority 0 to 20
                // are written and a LegacyAPIVerbose line (30) is dropped.
                if (writer == null || !options.Enabled || priority > options.Priority)
                {
                    return false;
                }

                bool severityListed = (options.SeverityFilter & (int)severity) != 0;
                // A line passes when being listed matches Include mode. With SeverityFilter set to
                // Error (2) in Exclude mode, an Error line is dropped and a Warning (4) passes;
                // the defaults (0, Exclude) pass every severity.
                if (severityListed != (options.SeverityFilterMode == FilterMode.Include))
                {
                    return false;
                }

                // A null list counts as naming nothing, so in Exclude mode every category passes
                // and in Include mode none does.
                bool categoryListed = options.CategoryFilters != null
                    && options.CategoryFilters.Any(c => string.Equals(c, category, StringComparison.OrdinalIgnoreCase));
                return categoryListed == (options.CategoryFilterMode == FilterMode.Include);
            }
        }

        public static void Write(object message, int priority, TraceEventType severity, string category)
        {
            Write(null, message, priority, severity, category);
        }

        /// <summary>
        /// Writes a line; with <paramref name="args"/> the message is a format string.
        /// </summary>
        public static void Write(string title, object message, int priority, TraceEventType severity, string category, params object[] args)
        {
            // ShouldLog takes Sync again, which is allowed because the lock is re-entrant, so the
            // check and the write see the same writer and options.
            lock (Sync)
            {
                if (!ShouldLog(priority, severity, category))
                {
                    return;
                }

                // The message is used as a format string only when args are given, so braces in a
                // plain message are written as they are.
                string text = args != null && args.Length > 0
                    ? string.Format(CultureInfo.InvariantCulture, Convert.ToString(message, CultureInfo.InvariantCulture), args)
                    : Convert.ToString(message, CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(title))
                {
                    text = title + ": " + text;
                }

                writer.WriteLine(string.Join("\t",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                    severity.ToString(),
                    priority.ToString(CultureInfo.InvariantCulture),
                    category,
                    text));
                // Length counts only what has reached the FileStream, so text still buffered in
                // the StreamWriter is not included and the file can go slightly over the limit
                // before it is rotated.
                if (writer.BaseStream.Length > LoggerSettings.Default.MaxFileSize)
                {
                    Rotate();
                }
            }
        }

        private static void Open()
        {
            // Append creates a missing file and writes at its end, and FileShare.ReadWrite lets
            // other readers and writers open the file while it is held.
            writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
        }

        private static void Flush()
        {
            lock (Sync)
            {
                writer?.Flush();
            }
        }

        private static void Rotate()
        {
            // Disposing writes any pending text and releases the file before it is moved.
            writer.Dispose();
            string aside = LoggerSettings.Default.ArchiveFiles == 1
                ? Path.ChangeExtension(path, DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".log")
                : Path.ChangeExtension(path, ".bak");
            // File.Move does not overwrite, so an older .bak is deleted first. File.Delete does
            // nothing when no file exists. For example, Service.log becomes Service.bak, or
            // Service.<stamp>.log when ArchiveFiles is 1.
            File.Delete(aside);
            File.Move(path, aside);
            Open();
        }
    }
}
