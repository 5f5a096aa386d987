/*
 * Declares the HubSpot operations that the settings controller and other callers depend on, so
 * callers can be given HubSpotService or any other implementation. Every operation takes the
 * connector instance id to pick saved credentials, except Login(string), which works from a raw
 * token.
 */
namespace Episerver.Marketing.Connector.HubSpot.Services
{
    public interface IHubSpotService
    {
        /// <summary>
        /// In HubSpotService this returns true for a non-blank response and false on a 401, and it
        /// throws other web failures wrapped.
        /// </summary>
        bool Login(Guid instanceId);
        /// <summary>
        /// The parameter is sent as a bearer token; the controller passes HubSpotModel.AccessToken
        /// here before anything is saved.
        /// </summary>
        bool Login(string accessToken);

        /// <summary>
        /// Calls HubSpot and retrieves a generic object hash of the contact fields.
        /// </summary>
        /// <returns>List of Fields and their defaults.</returns>
        List<KeyValuePair<string, string>> GetContactDefinition(Guid instanceId);

        /// <summary>
        /// This function retrieves a contact from HubSpot. The property value passed to the lookup criteria can be contact Id - vid, contact email - email and contact name - utk. The utk query string is for the user token, which is a value stored in the Contact's cookie property. The Contact is only exposed after the server sets its cookie. In general, ignore the utk query parameter, focusing instead on email and vid.
        /// </summary>
        /// <param name="instanceId">Credentials for the connector instance.</param>
        /// <param name="lookupCriteria">Criteria to lookup the customer by.</param>
        /// <returns>Returns a List of Tuples containing the contact information.</returns>
        /// <example>http://developers.hubspot.com/docs/overview </example>
        List<KeyValuePair<string, string>> GetContact(Guid instanceId, Dictionary<string, object> lookupCriteria);

        /// <summary>
        /// Save a new contact to HubSpot.
        /// </summary>
        /// <param name="instanceId">The Connector Instance ID.</param>
        /// <param name="fields">The fields to assign.</param>
        /// <returns>The VID that was created.</returns>
        string SaveContact(Guid instanceId, Dictionary<string, string> fields);

        /// <summary>
        /// Updates an existing contact
        /// </summary>
        /// <param name="instanceId">The instance Id credentials to use.</param>
        /// <param name="vid">VID of contact to update</param>
        /// <param name="fields">Fields to use when updating</param>
        /// <returns>The VID of the saved contact.</returns>
        string UpdateContact(Guid instanceId, string vid, Dictionary<string, string> fields);
    }
}
