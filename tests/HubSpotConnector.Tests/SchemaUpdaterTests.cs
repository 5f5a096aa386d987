/*
 * Runs the one registered schema updater against a fresh SQLite file. It checks that the status
 * moves from "update required" to current at version 4.1.0, and that the credentials table exists
 * afterwards.
 */
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HubSpotConnector.Tests
{
    [Collection("host")]
    public class SchemaUpdaterTests
    {
        private readonly HostFixture _host;

        public SchemaUpdaterTests(HostFixture host)
        {
            _host = host;
        }

        [Fact]
        public void UpdateRunsTheScriptsOnceAndReportsTheDatabaseCurrent()
        {
            // Path.GetTempFileName creates an empty file, which SQLite opens as an empty database
            // with no tables.
            var options = new ConnectionStringOptions { Name = "test", ConnectionString = "Data Source=" + Path.GetTempFileName() };
            var updater = Assert.Single(_host.Host.Services.GetServices<ISchemaUpdater>());

            Assert.True(updater.GetStatus(new[] { options }).IsUpdateRequired);
            updater.Update(options);
            // The second Update call makes the test fail if running the scripts again on a current
            // database throws.
            updater.Update(options);

            var status = updater.GetStatus(new[] { options });
            Assert.False(status.IsUpdateRequired);
            Assert.Equal(new Version(4, 1, 0), status.DatabaseVersion);
            using var connection = new SqliteConnection(options.ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = 'tblHubSpotConnectorCredentials'";
            Assert.NotNull(command.ExecuteScalar());
        }
    }
}
