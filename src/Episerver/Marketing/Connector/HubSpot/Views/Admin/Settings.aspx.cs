/*
 * Registers an admin configuration page for the connector, under the given display name, with its
 * URL resolved relative to the module folder and its localized texts under the given language
 * path.
 */
using EPiServer.Framework.Localization;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Framework.UI;
using EPiServer.MarketingAutomation.HubSpotService;
using EPiServer.PlugIn;
using System.Diagnostics.CodeAnalysis;
using System.Web.UI.WebControls;

namespace Episerver.Marketing.Connector.HubSpot.Views.Admin
{
    /// <summary>
    /// The class declares no members, so all of the page's behavior comes from the generic base,
    /// typed with the settings control and the connector type.
    /// </summary>
    [GuiPlugIn(Area = PlugInArea.AdminConfigMenu, DisplayName = "HubSpot Connector", 
        UrlFromModuleFolder = "Views/Admin/Settings.aspx", LanguagePath = "/episerver/hubspot/admin")]

    [ExcludeFromCodeCoverage]
    public class Settings : MarketingConnectorWebFormBase<SettingsControl, HubSpotConnector>
    {
        
    }
}
