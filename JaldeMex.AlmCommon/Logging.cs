/*
 * Builds log lines lazily. LoggingConstraint.Create asks the platform logger first and returns
 * null when the line would be dropped. WriteLog returns at once on a null constraint, so the
 * FormatHelper parts are turned into text only for lines that are actually written, joined by
 * single spaces.
 */
namespace JaldeMex.AlmCommon
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using Torleren.Platform.Logging;

    /// <summary>
    /// The priority, severity and category of a log line; null from Create when the logger would drop it.
    /// </summary>
    public class LoggingConstraint
    {
        private LoggingConstraint(int priority, TraceEventType severity, string category)
        {
            Priority = priority;
            Severity = severity;
            Category = category;
        }

        public int Priority { get; private set; }

        public TraceEventType Severity { get; private set; }

        public string Category { get; private set; }

        public static LoggingConstraint Create(int priority, TraceEventType severity, string category)
        {
            // The logger's filter is checked once, here. A null result is what makes WriteLog skip
            // the line without formatting anything.
            return Logger.ShouldLog(priority, severity, category) ? new LoggingConstraint(priority, severity, category) : null;
        }

        public static LoggingConstraint Create(LoggingMask mask, TraceEventType severity, string category)
        {
            return Create((int)mask, severity, category);
        }

        /// <summary>
        /// Asks the logger again with the stored values, giving the logger's current answer for
        /// this constraint.
        /// </summary>
        public bool Accepted()
        {
            return Logger.ShouldLog(Priority, Severity, Category);
        }
    }

    /// <summary>
    /// A format string and its arguments, formatted only when the line is written.
    /// </summary>
    public class FormatHelper
    {
        private readonly string _format;
        private readonly object[] _args;

        private FormatHelper(string format, object[] args)
        {
            _format = format;
            _args = args;
        }

        public static FormatHelper Create(string format, params object[] args)
        {
            return new FormatHelper(format, args);
        }

        public override string ToString()
        {
            // With no arguments the format is returned as is, so braces in it are not parsed and
            // cannot make string.Format throw.
            if (_args == null || _args.Length == 0)
            {
                return _format;
            }
            // Null arguments print as "<null>", and the invariant culture makes numbers format the
            // same on every machine. For example, Create("{0}={1}", "x", null) gives "x=<null>".
            return string.Format(CultureInfo.InvariantCulture, _format, _args.Select(a => a ?? "<null>").ToArray());
        }
    }

    /// <summary>
    /// Writes the alarm components' log lines through the platform logger.
    /// </summary>
    public static class LoggingHelper
    {
        public static FormatHelper FormattedMethodName(string methodName)
        {
            // Gives a prefix such as "Refresh:" for the first part of a message.
            return FormatHelper.Create("{0}:", methodName);
        }

        public static void WriteLog(LoggingConstraint constraint, params FormatHelper[] parts)
        {
            if (constraint == null)
            {
                return;
            }
            // Null parts are skipped rather than printed, and no parts at all gives an empty
            // message.
            string message = string.Join(" ", parts.Where(p => p != null).Select(p => p.ToString()));
            Logger.Write(message, constraint.Priority, constraint.Severity, constraint.Category);
        }
    }
}
