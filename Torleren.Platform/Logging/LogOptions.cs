namespace Torleren.Platform.Logging
{
    using System.Collections.Generic;

    public enum FilterMode
    {
        /// <summary>Only what the filter names is logged.</summary>
        Include,

        /// <summary>Everything but what the filter names is logged.</summary>
        Exclude
    }

    /// <summary>
    /// What the logger writes: a line is written when logging is enabled, its priority is at most
    /// Priority, and both its severity and its category pass their filters.
    /// </summary>
    public class LogOptions
    {
        public bool Enabled { get; set; } = true;

        /// <summary>The highest (most detailed) priority written; 0 writes only priority 0.</summary>
        public int Priority { get; set; }

        public FilterMode SeverityFilterMode { get; set; } = FilterMode.Exclude;

        /// <summary>TraceEventType values combined as flags.</summary>
        public int SeverityFilter { get; set; }

        public FilterMode CategoryFilterMode { get; set; } = FilterMode.Exclude;

        /// <summary>Category names, compared without regard to case.</summary>
        public IList<string> CategoryFilters { get; set; } = new List<string>();
    }

    /// <summary>
    /// Settings of the log file.
    /// </summary>
    public class LoggerSettings
    {
        public static LoggerSettings Default { get; } = new LoggerSettings();

        /// <summary>Size in bytes above which the log file is set aside and a new one begun.</summary>
        public int MaxFileSize { get; set; } = 10 * 1024 * 1024;

        /// <summary>1 keeps every full file under a time-stamped name; 0 keeps only the last as .bak.</summary>
        public int ArchiveFiles { get; set; }

        /// <summary>Milliseconds between flushes of the log file.</summary>
        public int FlushPeriod { get; set; } = 1000;
    }

    /// <summary>
    /// Priorities of the legacy alarm API log lines.
    /// </summary>
    public enum LoggingMask
    {
        Warning = 0,
        LegacyAPI = 20,
        LegacyAPIVerbose = 30
    }
}
