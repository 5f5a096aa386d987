namespace Episerver.Marketing.Connector.HubSpot.Services
{
    using System;
    using System.Collections.Generic;
    using Episerver.Marketing.Connector.Framework.Data;

    public interface IHubSpotService
    {
        /// <summary>
        /// Logs into HubSpot using an instance id
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns>true is success, false otherwise</returns>
        bool Login(Guid instanceId);

        /// <summary>
        /// Logs into HubSpot using an api key
        /// </summary>
        /// <param name="apiKey">Hub Spot API Key</param>
        /// <returns>true is success, false otherwise</returns>
        bool Login(string apiKey);

        /// <summary>
        /// Gets the contact definition from HubSpot using an instance id
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        List<KeyValuePair<string, string>> GetContactDefinition(Guid instanceId);

        /// <summary>
        /// Gets the HubSpot contact properties using an instance id
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="lookupCriteria"></param>
        /// <returns></returns>
        List<KeyValuePair<string, string>> GetContact(Guid instanceId, Dictionary<string, object> lookupCriteria);

        /// <summary>
        /// This method Save HubSpot contact
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="fields"></param>
        string SaveContact(Guid instanceId, Dictionary<string, string> fields);
               
        /// <summary>
        /// This method Update HubSpot contact profile
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="vid"></param>
        /// <param name="fields"></param>
        /// <returns></returns>
        string UpdateContact(Guid instanceId, string vid, Dictionary<string, string> fields);
    }
}
