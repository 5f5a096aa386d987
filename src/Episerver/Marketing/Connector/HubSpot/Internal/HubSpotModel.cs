/*
 * Form model for the HubSpot connector that adds the API key to the base fields.
 */
using System.ComponentModel.DataAnnotations;
using Episerver.Marketing.Connector.Internal;

namespace Episerver.Marketing.Connector.HubSpot.Internal
{
    public class HubSpotModel : BaseConnectorModel
    {
        public string ApiKey { get; set; }
    }
}
