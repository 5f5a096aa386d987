namespace Episerver.Marketing.Connector.HubSpot.SchemaUpdater
{
    using System.Diagnostics.CodeAnalysis;
    using Episerver.Marketing.Connector.Framework;
    using Episerver.Marketing.Connector.Framework.SchemaUpdater;
    using EPiServer.Data;
    using EPiServer.Data.SchemaUpdates;
    using EPiServer.ServiceLocation;
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>
    /// This class implements ISchemaUpdater for HubSpot connector. Schema updater is used to update customer DB's.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [ServiceConfiguration(typeof(ISchemaUpdater))]
    public class SchemaUpdater : SchemaUpdaterBase, ISchemaUpdater
    {
        /// <summary>
        /// Gets the UpgradeScriptResource
        /// </summary>
        protected override string UpgradeScriptResource => "Episerver.Marketing.Connector.HubSpot.SchemaUpdater.UpgradeScript.zip";

        /// <summary>
        /// Gets the Version
        /// </summary>
        protected override string Version => "4.1.0";

        /// <summary>
        /// A new connector is created on every access, resolved through the service locator.
        /// </summary>
        protected override IMarketingConnector _marketingConnector => ActivatorUtilities.CreateInstance<HubSpot.HubSpotConnector>(ServiceLocator.Current);

        public SchemaUpdater(IDatabaseExecutor databaseHandler, ScriptExecutor scriptExecutor)
            : base(databaseHandler, scriptExecutor)
        {
        }

        /// <summary>
        /// This method gets status
        /// </summary>
        SchemaStatus ISchemaUpdater.GetStatus(System.Collections.Generic.IEnumerable<ConnectionStringOptions> connectionStringOptions) => GetStatus(connectionStringOptions);

        /// <summary>
        /// This method updates database
        /// </summary>
        void ISchemaUpdater.Update(ConnectionStringOptions connectionStringOptions) => Update(connectionStringOptions);
    }
}
