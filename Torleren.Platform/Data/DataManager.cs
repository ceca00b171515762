namespace Torleren.Platform.Data
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using Torleren.Platform.Logging;

    public enum DataManagerErrors
    {
        NoError = 0,
        UnknownError = 1,
        InvalidConnectionHandle = 2
    }

    /// <summary>A recordset opened through a data connection or statement.</summary>
    public class DataRecordsetProxy
    {
    }

    /// <summary>A database connection known to the data manager by its handle.</summary>
    public class DataConnectionProxy
    {
        /// <summary>The recordset a connection handle stands for when used as a recordset handle.</summary>
        public DataRecordsetProxy DefaultRecordsetProxy { get; } = new DataRecordsetProxy();
    }

    /// <summary>A statement of a connection known to the data manager by its handle.</summary>
    public class DataStatementProxy
    {
        /// <summary>The handle of the connection the statement belongs to.</summary>
        public int ConnectionProxyHandle { get; set; }
    }

    /// <summary>
    /// The process's registry of data connections, statements and recordsets by handle, and of the
    /// data settings ([group] parameter = value) set at run time.
    /// </summary>
    public class DataManager
    {
        public const string LoggingCategory = "Data";
        private static readonly DataManager Current = new DataManager();
        private readonly Dictionary<int, DataConnectionProxy> connections = new Dictionary<int, DataConnectionProxy>();
        private readonly Dictionary<int, DataStatementProxy> statements = new Dictionary<int, DataStatementProxy>();
        private readonly Dictionary<int, DataRecordsetProxy> recordsets = new Dictionary<int, DataRecordsetProxy>();
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);

        public static DataManager Instance()
        {
            return Current;
        }

        /// <summary>
        /// Logs an error of a data call: the function, the message, the handle and its context.
        /// </summary>
        public static void SetAndLogError(string function, string message, int handle, string context, DataManagerErrors error)
        {
            Logger.Write(string.Format("{0} failed ({1}): {2} handle={3} {4}", function, error, message, handle, context), 0, TraceEventType.Error, LoggingCategory);
        }

        public DataConnectionProxy GetConnectionProxy(int handle)
        {
            lock (connections)
            {
                DataConnectionProxy proxy;
                return connections.TryGetValue(handle, out proxy) ? proxy : null;
            }
        }

        public DataStatementProxy GetStatementProxy(int handle)
        {
            lock (statements)
            {
                DataStatementProxy proxy;
                return statements.TryGetValue(handle, out proxy) ? proxy : null;
            }
        }

        public DataRecordsetProxy GetRecordsetProxy(int handle)
        {
            lock (recordsets)
            {
                DataRecordsetProxy proxy;
                return recordsets.TryGetValue(handle, out proxy) ? proxy : null;
            }
        }

        public int SetIniParameterAsInt(string group, string name, int value)
        {
            return SetParameter(group, name, value);
        }

        public int SetIniParameterAsString(string group, string name, string value)
        {
            return SetParameter(group, name, value);
        }

        private int SetParameter(string group, string name, object value)
        {
            if (string.IsNullOrEmpty(group) || string.IsNullOrEmpty(name))
            {
                return (int)DataManagerErrors.UnknownError;
            }

            lock (parameters)
            {
                parameters[group + "." + name] = value;
            }

            return (int)DataManagerErrors.NoError;
        }
    }
}
