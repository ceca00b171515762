// Stand-in for ServiceStack.OrmLite (OrmLiteConnectionFactory, SqliteDialect), which is not served as
// a package: only the members the deployment configurator calls, opening real SQLite connections
// through Microsoft.Data.Sqlite.
using System.Data;
using Microsoft.Data.Sqlite;

namespace ServiceStack.OrmLite
{
    public interface IOrmLiteDialectProvider
    {
        IDbConnection CreateConnection(string connectionString);
    }

    public static class SqliteDialect
    {
        public static IOrmLiteDialectProvider Provider { get; } = new SqliteOrmLiteDialectProvider();
    }

    public class SqliteOrmLiteDialectProvider : IOrmLiteDialectProvider
    {
        public IDbConnection CreateConnection(string connectionString)
        {
            // As in OrmLite, a bare file path is taken as the data source.
            if (!connectionString.Contains("="))
            {
                connectionString = new SqliteConnectionStringBuilder { DataSource = connectionString }.ToString();
            }

            return new SqliteConnection(connectionString);
        }
    }

    public class OrmLiteConnectionFactory
    {
        public OrmLiteConnectionFactory(string connectionString, IOrmLiteDialectProvider dialectProvider)
        {
            this.ConnectionString = connectionString;
            this.DialectProvider = dialectProvider;
        }

        public string ConnectionString { get; set; }

        public IOrmLiteDialectProvider DialectProvider { get; set; }

        public virtual IDbConnection CreateDbConnection()
        {
            return this.DialectProvider.CreateConnection(this.ConnectionString);
        }

        public virtual IDbConnection OpenDbConnection()
        {
            var connection = this.CreateDbConnection();
            connection.Open();
            return connection;
        }
    }
}
