/*
 * Stand-in for the CMS's data layer (the host): connection strings, the executor that opens a
 * database connection (SQLite through Microsoft.Data.Sqlite here), and the schema updater contract
 * with the status it reports.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace EPiServer.Data
{
    public class ConnectionStringOptions
    {
        public string Name { get; set; }
        public string ConnectionString { get; set; }
    }

    public interface IDatabaseExecutor
    {
        DbConnection OpenConnection(ConnectionStringOptions connectionStringOptions);
    }

    public class SqliteDatabaseExecutor : IDatabaseExecutor
    {
        public DbConnection OpenConnection(ConnectionStringOptions connectionStringOptions)
        {
            var connection = new SqliteConnection(connectionStringOptions.ConnectionString);
            connection.Open();
            return connection;
        }
    }
}

namespace EPiServer.Data.SchemaUpdates
{
    public interface ISchemaUpdater
    {
        SchemaStatus GetStatus(IEnumerable<ConnectionStringOptions> connectionStringOptions);
        void Update(ConnectionStringOptions connectionStringOptions);
    }

    public class SchemaStatus
    {
        public string ConnectionStringName { get; set; }
        /// <summary>
        /// The version installed in the database, or null when none is.
        /// </summary>
        public Version DatabaseVersion { get; set; }
        public Version ApplicationRequiredVersion { get; set; }
        public bool IsUpdateRequired => DatabaseVersion == null || DatabaseVersion < ApplicationRequiredVersion;

        public override string ToString()
        {
            return $"{ConnectionStringName}: database at {DatabaseVersion?.ToString() ?? "none"}, required {ApplicationRequiredVersion}, " +
                   (IsUpdateRequired ? "update required" : "current");
        }
    }
}
