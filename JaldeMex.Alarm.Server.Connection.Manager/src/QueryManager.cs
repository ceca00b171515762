/*
 * Runs SQL text over a cached ODBC connection and fills the supplied DataTables, with every state
 * change performed as a task on one task queue. The connection string is built from the
 * connector's server name, the systems XML path, the locale id and, when a user name is present, a
 * one-shot password obtained from the connector. Changing the path, the credential or the locale
 * disposes the cached connection, so the next query reconnects with the new values. ExecuteQueries
 * runs each query as its own task in order, stops at the first failure or cancellation, and
 * disposes the connection when that happens. A static threshold shared by all instances controls
 * slow-query logging.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Collections.Generic;
using System.Diagnostics;
using Torleren.Platform.Tasks;
using Torleren.Platform.Logging;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Server.Model.Interfaces;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    internal class QueryManager : BaseReleasable, IQueryManager
    {
        private readonly IServerConnector _connector;
        private readonly ITaskQueue _taskQueue;

        private string SystemsXmlPath { get; set; }

        private IDBCredential Credentials { get; set; }

        private Int32 LocaleId { get; set; }

        private IDbConnection _dbConnection;

        /// <summary>
        /// Threshold in milliseconds, shared by all instances; a value of -1 turns the slow-query
        /// log off.
        /// </summary>
        private static long _maxQueryExecuteTime = 2000;

        public static void InitialiseMaxQueryExecuteTime(long maxQueryExecuteTime)
        {
            _maxQueryExecuteTime = maxQueryExecuteTime;
        }

        internal QueryManager(IServerConnector connector, ITaskQueue taskQueue)
            : base(true)
        {
            _connector = connector;
            _taskQueue = taskQueue;
        }

        private string UserName
        {
            get 
            {
                // Null when no credential is set. A null or empty name leaves Uid and Pwd out of
                // the connection string.
                return Credentials == null ? null : Credentials.UserName;
            }
        }

        internal OdbcConnectionStringBuilder ConnectionString
        {
            get
            {
                var builder = new OdbcConnectionStringBuilder();
                builder.Add("Driver", "Torleren Alarm Driver");
                builder.Add("Server", _connector.ServerName);
                builder.Add("SystemsXml", SystemsXmlPath);
                // Written as four uppercase hex digits; for example, 1033 becomes "0409".
                builder.Add("Locale", LocaleId.ToString("X4"));

                if (!String.IsNullOrEmpty(UserName))
                {
                    builder.Add("Uid", UserName);
                    // A new one-shot password is fetched every time this property is read.
                    // GetOrCreateDbConnection reads it only when it builds a new connection, and
                    // DisposeDbConnection later removes that password again.
                    builder.Add("Pwd", _connector.GetOneShotPassword());
                }
                return builder;
            }
        }

        public override string ToString()
        {
            return string.Format("{0}.QueryManager", _connector);
        }

        public override ITask Release()
        {
            return new Task(_taskQueue,
                t =>
                {
                    // Makes a second Release a no-op, and makes every later setter and query
                    // return early.
                    if (!_isValid)
                    {
                        return;
                    }

                    _isValid = false;

                    DisposeDbConnection();
                });
        }

        public ITask SetSystemXmlPath(string systemXmlPath)
        {
            return new Task(_taskQueue,
                t =>
                {
                    if (!_isValid)
                    {
                        return;
                    }

                    // The connection is reset only when the value actually changes, so setting the
                    // same path again keeps the open connection.
                    if (systemXmlPath != SystemsXmlPath)
                    {
                        SystemsXmlPath = systemXmlPath;
                        DisposeDbConnection();
                    }
                });

        }

        public ITask SetCredential(IDBCredential credential)
        {
            return new Task(_taskQueue,
                t =>
                {
                    if (!_isValid)
                    {
                        return;
                    }

                    // Compared by reference through the interface, so an equal but distinct
                    // credential object still resets the connection.
                    if (credential != Credentials)
                    {
                        Credentials = credential;
                        DisposeDbConnection();
                    }
                });
        }

        public ITask SetLocaleId(Int32 localeId)
        {
            return new Task(_taskQueue,
                t =>
                {
                    if (!_isValid)
                    {
                        return;
                    }

                    if (localeId != LocaleId)
                    {
                        LocaleId = localeId;
                        DisposeDbConnection();
                    }
                });
        }

        private IDbConnection GetOrCreateDbConnection()
        {
            if (_dbConnection == null)
            {
                // The connection is created but not opened; ExecuteQueryTasks opens it when the
                // state is not Open.
                _dbConnection = new OdbcConnection(ConnectionString.ToString());
            }

            return _dbConnection;
        }

        private void DisposeDbConnection()
        {
            if (_dbConnection != null)
            {
                Logger.Write(string.Format("{0}.DisposeDbConnection()", this), 0, TraceEventType.Warning,
                    "AlarmServerComms");
                // The stored connection string is parsed to recover the password it carried, and
                // that one-shot password is then removed through DBCredential. The result of the
                // removal is ignored.
                var connString = new OdbcConnectionStringBuilder(_dbConnection.ConnectionString);
                object pwd;
                if (connString.TryGetValue("Pwd", out pwd))
                {
                    DBCredential credential;
                    DBCredential.TryRemoveOneShotPassword(pwd as string, out credential);
                }
                connString.Clear();
                connString = null;
                _dbConnection.Close();
                _dbConnection.Dispose();
                // Cleared so that the next query builds a new connection with the current
                // settings.
                _dbConnection = null;
            }
        }

        public ITask<bool> ExecuteQueries(IEnumerable<Tuple<string, DataTable>> queries)
        {
            return new IterativeTask<bool>(false, _taskQueue,
                t => ExecuteQueriesTasks(t, queries));
        }

        protected IEnumerator<ITask> ExecuteQueriesTasks(IterativeTask<bool> parentTask, IEnumerable<Tuple<string, DataTable>> queries)
        {
            // A manager that was already released or a task cancelled before the start yields
            // false without running any query.
            if (!_isValid || parentTask.IsCanceled)
            {
                parentTask.Prop1 = false;
                yield break;
            }
        
            // Starts as true and becomes false only on a failure, so an empty query list yields
            // true.
            parentTask.Prop1 = true;

            foreach (var queryAndTable in queries)
            {
                var query = queryAndTable.Item1;
                var table = queryAndTable.Item2;

                // Each query runs in its own task. ExecuteQueryTasks does its work synchronously
                // inside that task and returns its success directly.
                var queryTask = new Task<bool>(false, _taskQueue,
                    t =>
                    {
                        t.Prop1 = ExecuteQueryTasks(t, query, table);
                    });

                yield return queryTask;
                if (!_isValid)
                {
                    parentTask.Prop1 = false;
                    yield break;
                }

                // Cancellation is checked only between queries. Either a failure or a cancellation
                // disposes the connection, so the next batch reconnects, and the remaining queries
                // are skipped.
                if (!queryTask.Prop1 || parentTask.IsCanceled)
                {
                    if (!queryTask.Prop1)
                    {
                        Logger.Write(string.Format("{0}.ExecuteQueriesTasks() Failed executing query: {1}", this, query),
                            0, TraceEventType.Warning,
                            "AlarmServerComms");
                    }
                    else
                    {
                        Logger.Write(string.Format("{0}.ExecuteQueriesTasks() Task cancelled when executing query: {1}", this, query),
                        0, TraceEventType.Warning,
                        "AlarmServerComms");
                    }

                    DisposeDbConnection();
                    parentTask.Prop1 = false;
                    yield break;
                }
            }
        }

        private bool ExecuteQueryTasks(ITask parentTask, string query, DataTable resultTable)
        {
            if (!_isValid)
            {
                return false;
            }

            var start = DateTime.Now;

            try
            {
                var connection = GetOrCreateDbConnection();

                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                    // If Open returns without the connection reaching the Open state, the query
                    // fails without disposing the connection.
                    if (connection.State != ConnectionState.Open)
                    {
                        Logger.Write(string.Format("{0}.ExecuteQueryTasks(): Connection was {1} when executing query: {2}", this, connection.State, query),
                            0, TraceEventType.Warning, "AlarmServerComms");
                        return false;
                    }
                }

                var command = connection.CreateCommand();
                try
                {
                    command.CommandText = query;

                    IDataReader reader = command.ExecuteReader();
                    if (reader != null)
                    {
                        try
                        {
                            resultTable.Load(reader);
                            reader.Close();
                        }
                        finally
                        {
                            // The reader and the command are disposed in later tasks on the
                            // parent's queue rather than inline.
                            new Task(parentTask.TaskQueue,
                                t => reader.Dispose()).Enqueue();
                        }
                    }
                }
                finally
                {
                    new Task(parentTask.TaskQueue, t => command.Dispose()).Enqueue();
                }
            }
            catch (ConstraintException)
            {
            }
            catch (Exception ex)
            {
                Logger.Write(
                    string.Format("{0}.ExecuteQueryTasks(): Error executing query: {1}. {2}", this, query, ex), 0, TraceEventType.Error,
                    "AlarmServerComms");
                // Any other exception disposes the connection. DbException and
                // InvalidCastException turn into a false result; every other exception is rethrown
                // to the running task.
                DisposeDbConnection();
                if (ex is DbException || ex is InvalidCastException)
                {
                    return false;
                }

                throw;
            }

            // The timing covers opening the connection, execution and loading. With the default of
            // 2000, a query that takes 2500 ms logs an error.
            if (_maxQueryExecuteTime != -1)
            {

                var totalTime = DateTime.Now.Subtract(start);
                if (totalTime.TotalMilliseconds > _maxQueryExecuteTime && Logger.ShouldLog(0, TraceEventType.Error, "AlarmServerComms"))
                {
                    Logger.Write(string.Format("{0}.ExecuteQueryTasks(): Query execution took too long, Time: {1}ms, Query: \n{2}", this, totalTime.TotalMilliseconds.ToString(), query),
                            0, TraceEventType.Error, "AlarmServerComms");
                }
            }
            return true;
        }
    }
}
