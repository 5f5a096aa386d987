/*
 * Stand-in for the marketing-connector framework (the host): the connector contract, saved
 * connector credentials and the manager that keeps them (in memory here), the script executor,
 * and the base of a connector's schema updater, which runs the version folders of an embedded zip
 * of SQL scripts and keeps the installed version for each connector.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;
using Episerver.Marketing.Connector.Framework.Data;

namespace Episerver.Marketing.Connector.Framework
{
    public interface IMarketingConnector
    {
        Guid Id { get; }
    }

    public interface IMarketingConnectorManager
    {
        bool SaveConnectorCredentials(ConnectorCredentials credentials);

        /// <summary>
        /// The saved credentials of a connector, keyed by instance id.
        /// </summary>
        Dictionary<Guid, ConnectorCredentials> GetActiveConnectorCredentials(Guid connectorId);
    }

    public class MarketingConnectorManager : IMarketingConnectorManager
    {
        private readonly ConcurrentDictionary<Guid, ConnectorCredentials> _credentials = new();

        public bool SaveConnectorCredentials(ConnectorCredentials credentials)
        {
            // Credentials are kept by instance id, so they cannot be saved without one.
            if (credentials.ConnectorInstanceId == Guid.Empty)
            {
                return false;
            }
            _credentials[credentials.ConnectorInstanceId] = credentials;
            return true;
        }

        public Dictionary<Guid, ConnectorCredentials> GetActiveConnectorCredentials(Guid connectorId)
        {
            return _credentials.Values.Where(c => c.ConnectorId == connectorId).ToDictionary(c => c.ConnectorInstanceId);
        }
    }

    public class ScriptExecutor
    {
        public virtual void ExecuteScript(DbConnection connection, string script)
        {
            using var command = connection.CreateCommand();
            command.CommandText = script;
            command.ExecuteNonQuery();
        }
    }
}

namespace Episerver.Marketing.Connector.Framework.Data
{
    public class ConnectorCredentials
    {
        public Guid ConnectorId { get; set; }
        public Guid ConnectorInstanceId { get; set; }
        public string ConnectorName { get; set; }
        public Dictionary<string, object> CredentialFields { get; set; } = new();

        public string GetStringValue(string key)
        {
            return CredentialFields.TryGetValue(key, out var value) ? value?.ToString() : null;
        }
    }
}

namespace Episerver.Marketing.Connector.Framework.SchemaUpdater
{
    public abstract class SchemaUpdaterBase
    {
        private readonly IDatabaseExecutor _databaseExecutor;
        private readonly ScriptExecutor _scriptExecutor;

        protected SchemaUpdaterBase(IDatabaseExecutor databaseExecutor, ScriptExecutor scriptExecutor)
        {
            _databaseExecutor = databaseExecutor;
            _scriptExecutor = scriptExecutor;
        }

        /// <summary>
        /// Manifest name of the zip, in the derived class's assembly, whose top folders are versions.
        /// </summary>
        protected abstract string UpgradeScriptResource { get; }
        protected abstract string Version { get; }
        protected abstract IMarketingConnector _marketingConnector { get; }

        protected SchemaStatus GetStatus(IEnumerable<ConnectionStringOptions> connectionStringOptions)
        {
            var options = connectionStringOptions.First();
            using var connection = _databaseExecutor.OpenConnection(options);
            return new SchemaStatus
            {
                ConnectionStringName = options.Name,
                DatabaseVersion = GetInstalledVersion(connection),
                ApplicationRequiredVersion = System.Version.Parse(Version)
            };
        }

        /// <summary>
        /// Runs, in version order, the scripts of each folder above the installed version up to
        /// Version, then records Version as installed.
        /// </summary>
        protected void Update(ConnectionStringOptions connectionStringOptions)
        {
            using var connection = _databaseExecutor.OpenConnection(connectionStringOptions);
            var installed = GetInstalledVersion(connection) ?? new Version(0, 0);
            var target = System.Version.Parse(Version);
            using var zip = new ZipArchive(GetType().Assembly.GetManifestResourceStream(UpgradeScriptResource));
            var folders = zip.Entries.Where(e => e.Name.Length > 0)
                .GroupBy(e => System.Version.Parse(e.FullName.Split('/')[0]))
                .Where(f => f.Key > installed && f.Key <= target)
                .OrderBy(f => f.Key);
            foreach (var folder in folders)
            {
                foreach (var entry in folder.OrderBy(e => e.FullName, StringComparer.Ordinal))
                {
                    using var reader = new StreamReader(entry.Open());
                    _scriptExecutor.ExecuteScript(connection, reader.ReadToEnd());
                }
            }
            Execute(connection, "INSERT INTO tblConnectorSchemaVersion (ConnectorId, Version) VALUES ($id, $version) " +
                                "ON CONFLICT (ConnectorId) DO UPDATE SET Version = $version", target.ToString());
        }

        private Version GetInstalledVersion(DbConnection connection)
        {
            Execute(connection, "CREATE TABLE IF NOT EXISTS tblConnectorSchemaVersion (ConnectorId TEXT PRIMARY KEY, Version TEXT NOT NULL)", null);
            using var command = Command(connection, "SELECT Version FROM tblConnectorSchemaVersion WHERE ConnectorId = $id", null);
            return command.ExecuteScalar() is string version ? System.Version.Parse(version) : null;
        }

        private void Execute(DbConnection connection, string sql, string version)
        {
            using var command = Command(connection, sql, version);
            command.ExecuteNonQuery();
        }

        private DbCommand Command(DbConnection connection, string sql, string version)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            AddParameter(command, "$id", _marketingConnector.Id.ToString());
            AddParameter(command, "$version", version);
            return command;
        }

        private static void AddParameter(DbCommand command, string name, string value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = (object)value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }
}
