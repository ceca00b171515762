/*
 * Builds a throwaway alarm database for one test. A fresh temp folder is published through the
 * TORLEREN_ALARM_DB_DIR environment variable, then an ODBC connection to server ALM1 runs
 * schema.sql followed by any insert statements passed in. Dispose clears the variable and deletes
 * the folder, so a using block around an instance bounds the database's life. The static User and
 * Connector give a default TorlerenUser and a ServerConnector for Cluster1 on ALM1.
 */
using System;
using System.Collections;
using System.Data.Odbc;
using System.IO;
using Torleren.PelnoVik.User;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Server.Connection.Manager;

namespace Alarm.Tests
{
    /// <summary>
    /// A stand-in alarm database in a temp folder (stubs/AlarmDatabase), reached through the
    /// "Torleren Alarm Driver" ODBC stand-in, and a server connector of part 005 over it. The folder
    /// is named by a process-wide setting, so the tests using it share the "AlarmDatabase" collection.
    /// </summary>
    internal sealed class AlarmDatabase : IDisposable
    {
        internal const string Server = "ALM1";
        internal const string Cluster = "Cluster1";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "alarmdb-" + Guid.NewGuid().ToString("N"));

        internal AlarmDatabase(params string[] inserts)
        {
            Directory.CreateDirectory(_folder);
            // The variable is set before the connection below is opened, so the driver is given
            // this folder.
            Environment.SetEnvironmentVariable("TORLEREN_ALARM_DB_DIR", _folder);
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
            using (var connection = new OdbcConnection("Driver=Torleren Alarm Driver;Server=" + Server))
            {
                connection.Open();
                // Schema and inserts are joined and then split on every semicolon, so no single
                // statement may contain a semicolon of its own. Empty pieces from doubled or
                // trailing semicolons are skipped below.
                foreach (string statement in (schema + ";" + string.Join(";", inserts)).Split(';'))
                {
                    // Lines whose first non-blank characters are -- are dropped, so a piece that
                    // holds only comments becomes blank and is not executed.
                    string sql = string.Join("\n", Array.FindAll(statement.Split('\n'), l => !l.TrimStart().StartsWith("--")));
                    if (sql.Trim().Length > 0)
                    {
                        using (var command = new OdbcCommand(sql, connection))
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        internal static TorlerenUser User(string name = "Operator")
        {
            return new TorlerenUser(name, 1, 1033, false);
        }

        internal static ServerConnector Connector()
        {
            var subscription = new ClientSubscription(TaskManager.Default.CreateQueue("ClientSubscription"), null, null, new BitArray(256));
            var monitor = new AlarmModel.ServerStatusMonitor(TaskManager.Default.CreateQueue("ServerStatus"));
            return new ServerConnector(Cluster, Server, "Operator", BlockingTaskManager.Default, TaskManager.Default, subscription, null, null, null, monitor,
                                       User(), null, null, 1000);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TORLEREN_ALARM_DB_DIR", null);
            Directory.Delete(_folder, true);
        }
    }
}
