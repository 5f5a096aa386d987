using Episerver.Marketing.Connector.Framework;

namespace Episerver.Marketing.Connector.HubSpot
{
    /// <summary>
    /// The HubSpot connector as the marketing-connector framework sees it.
    /// </summary>
    public class HubSpotConnector : IMarketingConnector
    {
        public Guid Id => Constants.HubSpotConnectorId;
    }
}
