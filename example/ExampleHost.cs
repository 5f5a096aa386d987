/*
 * Does the host's part for the HubSpot connector and no more: registers the host's stand-ins and
 * every class that the connector marks [ServiceConfiguration(typeof(X))] as X, serves the
 * connector's controllers and views on {controller}/{action}, and brings the database named by
 * ConnectionStrings:EPiServerDB up to the schema that each ISchemaUpdater asks for.
 */
using System.Reflection;
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using Episerver.Marketing.Common.Helpers;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.HubSpot;

namespace Example
{
    /// <summary>
    /// Runs in two steps: Build must come first, because UpdateSchemas reads its services and
    /// configuration from the built application.
    /// </summary>
    public static class ExampleHost
    {
        /// <summary>
        /// The same assemblies are scanned for ServiceConfiguration attributes and added as MVC
        /// application parts, so one entry here serves both loops below.
        /// </summary>
        private static readonly Assembly[] PlugIns = { typeof(HubSpotConnector).Assembly };

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // The service is built here, not when first asked for, so the lang folder under the
            // output directory is read during Build.
            builder.Services.AddSingleton(new LocalizationService(Path.Combine(AppContext.BaseDirectory, "lang")));
            builder.Services.AddSingleton<IMarketingConnectorManager, MarketingConnectorManager>();
            builder.Services.AddSingleton<IWebClientHelper, WebClientHelper>();
            builder.Services.AddSingleton<IDatabaseExecutor, SqliteDatabaseExecutor>();
            builder.Services.AddSingleton<ScriptExecutor>();
            foreach (var type in PlugIns.SelectMany(a => a.GetTypes()))
            {
                // A class with several attributes is registered once under each service type.
                // GetServices returns every registration, so every class marked as ISchemaUpdater
                // is run by UpdateSchemas.
                foreach (var configuration in type.GetCustomAttributes<ServiceConfigurationAttribute>())
                {
                    builder.Services.AddTransient(configuration.ServiceType, type);
                }
            }
            var mvc = builder.Services.AddControllersWithViews();
            foreach (var plugIn in PlugIns)
            {
                mvc.AddApplicationPart(plugIn);
            }

            var app = builder.Build();
            // The container is only reachable this way after Build; anything that reads
            // ServiceLocator.Current earlier sees null.
            ServiceLocator.Current = app.Services;
            // The route has no defaults, so a URL needs both segments, as in
            // HubSpotConnector/GetConnectorForm.
            app.MapControllerRoute("default", "{controller}/{action}");
            return app;
        }

        public static void UpdateSchemas(WebApplication app)
        {
            var options = new ConnectionStringOptions
            {
                Name = "EPiServerDB",
                ConnectionString = app.Configuration.GetConnectionString("EPiServerDB")
            };
            foreach (var updater in app.Services.GetServices<ISchemaUpdater>())
            {
                // The status is asked of a single-element sequence holding only this connection.
                var status = updater.GetStatus(new[] { options });
                app.Logger.LogInformation("{Updater}: {Status}", updater.GetType().FullName, status);
                // For example, a database at 1.0 with 1.2 required, or with no version at all, is
                // updated, and its new status is logged after.
                if (status.IsUpdateRequired)
                {
                    updater.Update(options);
                    app.Logger.LogInformation("{Updater}: {Status}", updater.GetType().FullName, updater.GetStatus(new[] { options }));
                }
            }
        }
    }
}
