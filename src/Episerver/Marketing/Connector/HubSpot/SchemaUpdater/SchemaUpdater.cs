/*
 * Registers a schema updater with EPiServer Data that leaves the status check and the upgrade to
 * SchemaUpdaterBase and supplies three values: the name of an embedded zip of upgrade scripts, the
 * version "4.1.0", and a connector instance built on demand. The two ISchemaUpdater members are
 * implemented explicitly and only forward to GetStatus and Update. The using alias pins
 * ISchemaUpdater to the EPiServer.Data interface, since the connector framework's SchemaUpdater
 * namespace is imported too.
 */
using System.Diagnostics.CodeAnalysis;
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;
using EPiServer.ServiceLocation;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.SchemaUpdater;
using Microsoft.Extensions.DependencyInjection;
using ISchemaUpdater = EPiServer.Data.SchemaUpdates.ISchemaUpdater;

namespace Episerver.Marketing.Connector.HubSpot.SchemaUpdater
{
    /// <summary>
    /// Registers the class with EPiServer's service configuration as an implementation of the
    /// EPiServer.Data ISchemaUpdater.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [ServiceConfiguration(typeof(ISchemaUpdater))]
    public class SchemaUpdater : SchemaUpdaterBase, ISchemaUpdater
    {
        protected override string UpgradeScriptResource
        {
            // Manifest resource name of the zip of upgrade scripts, handed to the base class as a
            // plain string.
            get { return "Episerver.Marketing.Connector.HubSpot.SchemaUpdater.UpgradeScript.zip"; }
        }

        protected override string Version
        {
            // Schema version this updater reports to the base class.
            get { return "4.1.0"; }
        }

        /// <summary>
        /// Expression-bodied, so every access builds a new HubSpotConnector, with constructor
        /// arguments resolved from ServiceLocator.Current.
        /// </summary>
        protected override IMarketingConnector _marketingConnector => ActivatorUtilities.CreateInstance<HubSpotConnector>(ServiceLocator.Current);

        public SchemaUpdater(IDatabaseExecutor databaseHandler, ScriptExecutor scriptExecutor) : base(databaseHandler, scriptExecutor)
        {
        }

        /// <summary>
        /// Returns the status of the Update
        /// </summary>
        /// <param name="connectionStringOptions">Connection strings</param>
        /// <returns></returns>
        SchemaStatus ISchemaUpdater.GetStatus(IEnumerable<ConnectionStringOptions> connectionStringOptions)
        {
            // Explicit implementation, reachable only through an ISchemaUpdater reference; it adds
            // no logic of its own.
            return GetStatus(connectionStringOptions);
        }

        /// <summary>
        /// Updater takes in the update.zip file from embedded resources, finds the folders name same as its version number and
        ///  retrieves the subsequent files and folder from all update till its current version (greater than installed version)
        /// </summary>
        /// <param name="connectionStringOptions">Connection strings options</param> 
        void ISchemaUpdater.Update(ConnectionStringOptions connectionStringOptions)
        {
            Update(connectionStringOptions);
        }
    }
}
