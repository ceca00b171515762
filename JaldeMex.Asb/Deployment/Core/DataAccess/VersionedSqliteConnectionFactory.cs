namespace JaldeMex.Asb.Deployment.Core.DataAccess
{
    using System;
    using System.Data;
    using System.Globalization;
    using System.Net;
    using System.Security;
    using System.Security.Cryptography;
    using ServiceStack.OrmLite;

    /// <summary>
    /// Opens the deployment store (an SQLite file) through OrmLite. The store records its schema
    /// version and a salted PBKDF2 hash of its password in the DatabaseVersion table; every open
    /// checks the password against it, so a wrong password cannot open the store. (The SQLite
    /// builds that are served carry no page encryption, so the file itself is not encrypted.)
    /// </summary>
    public class VersionedSqliteConnectionFactory : OrmLiteConnectionFactory
    {
        private const int Iterations = 10000;
        private SecureString password;

        public VersionedSqliteConnectionFactory(string databasePath, SecureString password, int schemaVersion)
            : base(databasePath, SqliteDialect.Provider)
        {
            this.password = password;
            this.SchemaVersion = schemaVersion;
        }

        public int SchemaVersion { get; }

        /// <summary>
        /// Creates the store (file and version table) when new; otherwise checks the password and
        /// that the store's schema is not newer than this version.
        /// </summary>
        public void InitializeDatabase()
        {
            using (var connection = base.OpenDbConnection())
            {
                Execute(connection, "CREATE TABLE IF NOT EXISTS DatabaseVersion (Version INTEGER NOT NULL, Salt TEXT NOT NULL, PasswordHash TEXT NOT NULL)");
                var version = Scalar(connection, "SELECT Version FROM DatabaseVersion LIMIT 1");
                if (version == null)
                {
                    var salt = NewSalt();
                    Execute(connection, "INSERT INTO DatabaseVersion (Version, Salt, PasswordHash) VALUES (@version, @salt, @hash)", this.SchemaVersion, salt, Hash(this.password, salt));
                    return;
                }

                this.CheckPassword(connection);
                if (Convert.ToInt32(version, CultureInfo.InvariantCulture) > this.SchemaVersion)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The database schema version {0} is newer than {1}", version, this.SchemaVersion));
                }
            }
        }

        /// <summary>
        /// Opens a connection once the password has been checked.
        /// </summary>
        public override IDbConnection OpenDbConnection()
        {
            var connection = base.OpenDbConnection();
            try
            {
                this.CheckPassword(connection);
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Replaces the password (the current one must open the store).
        /// </summary>
        public void ChangeDbPassword(SecureString newPassword)
        {
            using (var connection = this.OpenDbConnection())
            {
                var salt = NewSalt();
                Execute(connection, "UPDATE DatabaseVersion SET Salt = @salt, PasswordHash = @hash", salt, Hash(newPassword, salt));
            }

            this.password = newPassword;
        }

        private void CheckPassword(IDbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT Salt, PasswordHash FROM DatabaseVersion LIMIT 1";
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read() || reader.GetString(1) != Hash(this.password, reader.GetString(0)))
                    {
                        throw new UnauthorizedAccessException("The database password is not valid");
                    }
                }
            }
        }

        private static string NewSalt()
        {
            var salt = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }

            return Convert.ToBase64String(salt);
        }

        private static string Hash(SecureString password, string salt)
        {
            var text = password == null ? string.Empty : new NetworkCredential(string.Empty, password).Password;
            using (var pbkdf2 = new Rfc2898DeriveBytes(text, Convert.FromBase64String(salt), Iterations))
            {
                return Convert.ToBase64String(pbkdf2.GetBytes(32));
            }
        }

        private static void Execute(IDbConnection connection, string sql, params object[] values)
        {
            using (var command = Prepare(connection, sql, values))
            {
                command.ExecuteNonQuery();
            }
        }

        private static object Scalar(IDbConnection connection, string sql)
        {
            using (var command = Prepare(connection, sql))
            {
                return command.ExecuteScalar();
            }
        }

        private static IDbCommand Prepare(IDbConnection connection, string sql, params object[] values)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            var names = sql.Split(new[] { ' ', ',', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
            int index = 0;
            foreach (var name in names)
            {
                if (name.StartsWith("@", StringComparison.Ordinal) && index < values.Length)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = name;
                    parameter.Value = values[index++];
                    command.Parameters.Add(parameter);
                }
            }

            return command;
        }
    }
}
