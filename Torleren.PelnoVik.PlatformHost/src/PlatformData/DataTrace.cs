namespace PlatformData
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using Torleren.Platform.Data;
    using Torleren.Platform.Logging;

    /// <summary>
    /// Tracing DDE entry points
    /// </summary>
    public class DataTrace
    {
        private string _context;
        private int _handle;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataTrace"/> class.
        /// </summary>
        /// <param name="hContext">DDE message handle, appear in log file.</param>
        /// <param name="pPreamble0">Name of IO Server.</param>
        /// <param name="pPreamble1">Name of Data.</param>
        /// <param name="pPreamble2">Data action.</param>
        /// <param name="pPost">The post.</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Interop code")]
        public unsafe DataTrace(int hContext, sbyte* pPreamble0, sbyte* pPreamble1, sbyte* pPreamble2, sbyte* pPost)
        {
            // The handle is kept so it appears in the trace prefix in brackets.
            _handle = hContext;

            // Prefix layout is "<server><data> (<handle>) <action>"; e.g. "IOSrvTag1 (42) Read".
            // The post text is not used.
            _context = string.Format("{0}{1} ({2}) {3}", new string(pPreamble0), new string(pPreamble1), _handle, new string(pPreamble2));

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Gets the context.
        /// </summary>
        /// <returns>Context string.</returns>
        public string GetContext()
        {
            return _context;
        }

        /// <summary>
        /// Sets the context.
        /// </summary>
        /// <param name="context">The context.</param>
        public void SetContext(string context)
        {
            _context = context;
        }

        /// <summary>
        /// Adds a string field to the trace.
        /// </summary>
        /// <param name="name">Field name.</param>
        /// <param name="pValue">Pointer to string.</param>
        /// <returns>True if successful; otherwise false.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Interop code")]
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool AddString(string name, sbyte* pValue)
        {
            bool added;

            if (pValue == null)
            {
                // A null string is traced as NAME=NULL, without quotes, so it can be told apart
                // from an empty string.
                added = this.AddString(string.Format("{0}=NULL,", name));
            }
            else
            {
                // Non-null values are quoted; each field ends with a comma that FormAndWrite trims
                // off the last one.
                added = this.AddString(string.Format("{0}=\"{1}\",", name, new string(pValue)));
            }

            GC.KeepAlive(this);
            return added;
        }

        /// <summary>
        /// Adds a string field to the trace.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <returns>True if successful; otherwise false.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Interop code")]
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddString(string context)
        {
            // Null text is rejected without changing the context, and reported as failure.
            if (context == null)
            {
                GC.KeepAlive(this);
                return false;
            }

            _context += context;

            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Adds a 16-bit variable.
        /// </summary>
        /// <param name="name">Field name.</param>
        /// <param name="value">The value.</param>
        /// <returns>True if successful; otherwise false.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1509:InvalidParameterToFormat", Justification = "Interop code")]
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddInt16(string name, short value)
        {
            _context += string.Format("{0}={1},", name, value.ToString());

            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Adds a 32-bit variable.
        /// </summary>
        /// <param name="name">Field name.</param>
        /// <param name="value">The value.</param>
        /// <returns>True if successful; otherwise false.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1509:InvalidParameterToFormat", Justification = "Interop code")]
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddInt32(string name, int value)
        {
            _context += string.Format("{0}={1},", name, value.ToString());

            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Adds a floating-point variable to the trace.
        /// </summary>
        /// <param name="name">Field name.</param>
        /// <param name="value">The value.</param>
        /// <returns>True if successful; otherwise false.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Interop code")]
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddReal(string name, double value)
        {
            // G15 keeps up to 15 significant digits, e.g. 0.1 traces as 0.1 rather than its full
            // binary expansion.
            _context += string.Format("{0}={1},", name, value.ToString("G15"));

            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Adds a Pointer to the trace.
        /// </summary>
        /// <param name="name">Field name.</param>
        /// <param name="pValue">Pointer to add.</param>
        /// <returns> True if successful; otherwise false.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Interop code")]
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool AddPointer(string name, void* pValue)
        {
            // The pointer is traced as a 32-bit integer, so only the low 32 bits show in a 64-bit
            // process.
            return this.AddInt32(name, (int)pValue);
        }

        /// <summary>
        /// Puts the trace into the log file.
        /// </summary>
        /// <returns> True if successful; otherwise false.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Interop code")]
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FormAndWrite()
        {
            // Removes everything from the last comma on, so the trailing field separator is
            // dropped before closing; with no comma the text is kept whole.
            int lastComma = _context.LastIndexOf(',');
            if (lastComma >= 0)
            {
                _context = _context.Remove(lastComma);
            }

            // Closing bracket pairs with the field list; e.g. "...Read a=1,b=2," is written as
            // "...Read a=1,b=2)".
            _context += ")";
            Logger.Write(_context, 0, System.Diagnostics.TraceEventType.Information, DataManager.LoggingCategory);

            GC.KeepAlive(this);
            return true;
        }
    }
}
