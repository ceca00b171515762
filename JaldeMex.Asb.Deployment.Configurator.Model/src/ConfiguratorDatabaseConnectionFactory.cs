namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    using System.Security;
    using JaldeMex.Asb.Deployment.Core.DataAccess;

    /// <summary>
    /// A SQLite connection factory that auto-creates a new database if the database file does not points to existing file
    /// </summary>
    public class ConfiguratorDatabaseConnectionFactory : VersionedSqliteConnectionFactory
    {
        /// <summary>
        /// The supported deployment server database schema version.
        /// </summary>
        private const int SchemaVersion = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfiguratorDatabaseConnectionFactory"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string. It must not be <c>null</c> or empty.</param>
        /// <param name="databasePassword">Database password to use.</param>
        public ConfiguratorDatabaseConnectionFactory(
            string connectionString,
            SecureString databasePassword)
            : base(connectionString, databasePassword, SchemaVersion)
        {
            // The database is initialized in the constructor, so a missing database file is
            // created as soon as the factory is built.
            this.InitializeDatabase();
        }
    }
}
