////////////////////////////////////////////////////////////////////////////////////////////////////
// file:	HubSpotService\Contracts\Interfaces\IHubSpotService.cs
//
// summary:	Interface hubspot service
////////////////////////////////////////////////////////////////////////////////////////////////////

using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace EPiServer.MarketingAutomation.HubSpotService.Contracts.Interfaces
{
    /// <summary>
    /// Contract for calls to the CRM service: a login, listing the contact definition, a contact
    /// lookup, contact creation and contact update. The definition and lookup return lists of
    /// string pairs rather than typed objects. The lookup takes object-valued criteria, while
    /// creation and update take string-to-string field maps and return the contact's id as a
    /// string. The update also takes the target's vid as a separate first argument.
    /// </summary>
    public interface IHubSpotService
    {
        /// <summary>
        /// Logs into the HubSpot system with the appropriate credentials
        /// </summary>
        /// <returns></returns>
        bool Login();

        /// <summary>
        /// Gets a list of possible keys for contacts keys for hubspot segment system
        /// </summary>
        /// <returns></returns>
        List<KeyValuePair<string, string>> GetContactDefinition();

        /// <summary>
        /// Makes the call into HubSpot and gets back the Contacts that correspond with the Lookup Criteria
        /// </summary>
        /// <param name="lookupCriteria"></param>
        /// <returns></returns>
        List<KeyValuePair<string, string>> GetContact(Dictionary<string, object> lookupCriteria);

        /// <summary>
        /// Saves a new contact to HubSpot when they enter the segment. 
        /// Can provide an override value to not save if already exists.
        /// </summary>
        /// <param name="fields">Passed Dictionary that contains HubSpot properties.</param>
        /// <returns>The vid of the saved object</returns>
        string SaveContact(Dictionary<string, string> fields);

        /// <summary>
        /// Updates an existing contact record in HubSpot.
        /// </summary>
        /// <param name="fields">A dictionary with key values pairs representing the data to update. Key = field name, Value = data.
        /// Only can pass a single value, arrays are not supported by the HubSpot API currently</param>
        /// <returns>The Id of the Person modified. If more than one person matched then the first record is returned but no updates are made.</returns>
        string UpdateContact(string vid, Dictionary<string, string> fields);

    }
}
