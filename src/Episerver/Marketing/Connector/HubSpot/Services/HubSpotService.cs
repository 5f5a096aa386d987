/*
 * Talks to the HubSpot contacts API over HTTP on behalf of one connector instance. Every call
 * except Login(string) goes through CallHubSpot, which looks up the instance's saved credentials,
 * attaches a bearer token header and chooses POST or GET. Login(string) builds the same headers
 * from a token the caller supplies, so a token can be checked before it is stored.
 * GetContactDefinition and GetContact turn JSON responses into flat lists of string pairs, while
 * SaveContact and UpdateContact turn a field dictionary into a properties array through PropToJSON
 * and post it. Missing or empty credentials surface as ConfigurationInvalidException before any
 * request is made.
 */
using System.Net;
using System.Text.Json;
using EPiServer.ServiceLocation;
using Episerver.Marketing.Common;
using Episerver.Marketing.Common.Exceptions;
using Episerver.Marketing.Common.Helpers;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;

namespace Episerver.Marketing.Connector.HubSpot.Services
{
    /// <summary>
    /// Implementation of the HubSpot service.
    /// </summary>
    [ServiceConfiguration(typeof(IHubSpotService))]
    public class HubSpotService : IHubSpotService
    {
        /// <summary>
        /// Key of the token inside ConnectorCredentials.CredentialFields; the controller stores the
        /// form's token under this same constant, so both sides stay in step.
        /// </summary>
        internal const string AccessToken = "AccessToken";
        internal const string UserAgent = "Episerver HubSpot Provider";
        internal const string ContentType = "application/json;charset=utf-8";
        /// <summary>
        /// Serves both as the login probe and as the source of field names in GetContactDefinition.
        /// </summary>
        internal const string ContactUrl = "https://api.hubapi.com/contacts/v1/properties";

        private readonly IWebClientHelper _clientHelper;
        /// <summary>
        /// Source of saved credentials, queried afresh through the Credentials property on each
        /// lookup.
        /// </summary>
        private readonly IMarketingConnectorManager _marketingConnectorManager;

        // Constructors
        /// <summary>
        /// Instantiates a new instance of HubSpotService.
        /// </summary>
        // ReSharper disable once UnusedMember.Global
        public HubSpotService(IWebClientHelper clientHelper, IMarketingConnectorManager marketingConnectorManager)
        {
            _clientHelper = clientHelper;
            _marketingConnectorManager = marketingConnectorManager;
        }

        // Public Properties
        /// <summary>
        /// Returns the list of credentials that have been saved with this connector.
        /// </summary>
        public virtual Dictionary<Guid, ConnectorCredentials> Credentials => _marketingConnectorManager.GetActiveConnectorCredentials(Constants.HubSpotConnectorId);

        /// <summary>
        /// This function validates that the client was able to sign in using the saved access token.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns>Returns true if login succeeds else otherwise.</returns>
        public bool Login(Guid instanceId)
        {
            var success = false;
            try
            {
                // Any non-blank body counts as success; the content itself is not inspected.
                // Credential lookup failures from CallHubSpot are not WebExceptions and pass
                // through uncaught.
                if (!string.IsNullOrWhiteSpace(CallHubSpot(ContactUrl, WebRequestMethods.Http.Get, instanceId)))
                {
                    success = true;
                }
            }
            catch (WebException ex)
            {
                var webResponse = ex.Response as HttpWebResponse;

                // Only a 401 is treated as a rejected token. A WebException without an HTTP
                // response, such as a DNS or timeout failure, leaves webResponse null and falls to
                // the rethrow.
                if (webResponse != null && webResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    success = false;
                }
                else
                {
                    // Keeps the original exception as InnerException, so callers get one message
                    // but keep the cause.
                    throw new WebException("Could not connect to HubSpot", ex);
                }
            }
            return success;
        }

        /// <summary>
        /// This function validates that the client was able to sign in using the provided access token.
        /// Overload that takes an access token as a string
        /// </summary>
        /// <param name="accessToken">Access token used to login.</param>
        /// <returns>Returns true if login succeeds else otherwise.</returns>
        public bool Login(string accessToken)
        {
            var success = false;
            try
            {
                // Mirrors the headers CallHubSpot builds, but from the supplied token instead of
                // saved credentials.
                var header = new Dictionary<string, string>
                      {
                      {"User-Agent", UserAgent},
                      {"Content-Type", ContentType},
                      {"Authorization", "Bearer " + accessToken }
                      };
                // Always a GET; the body is not inspected beyond being non-blank.
                if (!string.IsNullOrWhiteSpace(_clientHelper.GetResponse(ContactUrl, null, null, header)))
                {
                    success = true;
                }
            }
            catch (WebException ex)
            {
                var webResponse = ex.Response as HttpWebResponse;

                if (webResponse != null && webResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    success = false;
                }
                else
                {
                    throw new WebException("Could not connect to HubSpot", ex);
                }
            }
            return success;
        }

        /// <summary>
        /// Calls HubSpot and retrieves a generic object hash of the contact fields.
        /// </summary>
        /// <returns>List of Fields and their defaults.</returns>
        public List<KeyValuePair<string, string>> GetContactDefinition(Guid instanceId)
        {
            var result = new List<KeyValuePair<string, string>>();
            var response = CallHubSpot(ContactUrl, WebRequestMethods.Http.Get, instanceId);
            var options = JsonOptions.GetJsonSerializerOptions(o => o.Converters.Add(new ListKeyValuePairConverter()));
            // The deserialized pairs are filtered so only those keyed "name" are used, each value
            // taken as a field name.
            var nameFields = JsonSerializer.Deserialize<List<KeyValuePair<string, string>>>(response, options).Where(x => x.Key.Equals("name"));
            foreach (var field in nameFields)
            {
                // Skips names beginning with "hs_" and drops repeats, so each kept name appears
                // once with itself as both key and label. Example: names firstname,
                // hs_analytics_source, email, firstname give (firstname, firstname) and (email,
                // email).
                if (!field.Value.StartsWith("hs_") && !result.Exists(f => f.Key == field.Value) )
                {
                    result.Add(new KeyValuePair<string, string>(field.Value, field.Value));
                }
            }

            // Adds a vid entry labelled "Id" after the HubSpot fields unless one is already there;
            // the example above ends as firstname, email, vid.
            if (!result.Exists(f => f.Key == "vid"))
            {
                result.Add(new KeyValuePair<string, string>("vid", "Id"));
            }
            return result;
        }

        /// <summary>
        /// This function retrieves a contact from HubSpot. The property value passed to the lookup criteria can be contact Id - vid, contact email - email and contact name - utk. The utk query string is for the user token, which is a value stored in the Contact's cookie property. The Contact is only exposed after the server sets its cookie. In general, ignore the utk query parameter, focusing instead on email and vid.
        /// </summary>
        /// <param name="instanceId">Credentials for the connector instance.</param>
        /// <param name="lookupCriteria">Criteria used to identify the contact in the request.</param>
        /// <returns>Returns a List of Tuples containing the contact information.</returns>
        /// <example>http://developers.hubspot.com/docs/overview </example>
        public List<KeyValuePair<string, string>> GetContact(Guid instanceId, Dictionary<string, object> lookupCriteria)
        {
            var crmUser = new List<KeyValuePair<string, string>>();
            var lookupValue = string.Empty;
            var lookupType = string.Empty;
            // Only the first entry of lookupCriteria is used, in the dictionary's enumeration
            // order, and the rest are ignored. An empty dictionary leaves both strings empty and
            // falls to the utk branch below. A null value throws at ToString.
            foreach (var item in lookupCriteria)
            {
                lookupValue = item.Value.ToString();
                lookupType = item.Key;
                break;
            }

            switch (lookupType)
            {
                case "vid":
                    lookupValue = $"vid/{Uri.EscapeDataString(lookupValue)}";
                    break;
                case "utk":
                    lookupValue = $"utk/{Uri.EscapeDataString(lookupValue)}";
                    break;
                default:
                    if (lookupValue.IndexOf('@') > 0)
                    {
                        lookupValue = $"email/{Uri.EscapeDataString(lookupValue)}";
                        break;
                    }
                    lookupValue = $"utk/{Uri.EscapeDataString(lookupValue)}";
                    break;
            }

            var url = $"https://api.hubapi.com/contacts/v1/contact/{lookupValue}/profile";
            var response = CallHubSpot(url, WebRequestMethods.Http.Get, instanceId);

            // Parse throws JsonException if the response is not valid JSON; the using declaration
            // disposes the document when the method returns, after every string has been copied
            // out.
            using var document = JsonDocument.Parse(response);
            var root = document.RootElement;

            // Only a non-empty properties object yields data; otherwise the list comes back empty,
            // without even a vid entry.
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("properties", out JsonElement properties) &&
                properties.ValueKind == JsonValueKind.Object &&
                properties.EnumerateObject().Any())
            {
                    // Get VID
                    long vid = 0L;
                    // When data is present, vid is the first pair. ToString gives the raw text of
                    // a number or the content of a string, so either form parses; a missing or
                    // unparsable vid leaves 0, giving ("vid", "0").
                    if (root.TryGetProperty("vid", out JsonElement vidElement))
                    {
                        long.TryParse(vidElement.ToString(), out vid);
                    }
                    crmUser.Add(new KeyValuePair<string, string>("vid", vid.ToString()));

                    foreach (var prop in properties.EnumerateObject())
                    {
                        // Properties that are not objects or lack a value key are skipped; version
                        // history and other members of each property are not read.
                        if (prop.Value.ValueKind == JsonValueKind.Object &&
                            prop.Value.TryGetProperty("value", out JsonElement valueElement))
                        {
                            // Strings are unwrapped. Other kinds fall back to
                            // JsonElement.ToString, so a number 42 becomes "42" and a nested
                            // object or array becomes its raw JSON text.
                            var value = valueElement.ValueKind == JsonValueKind.String
                                ? valueElement.GetString()
                                : valueElement.ToString();  // fallback for numbers/bool/etc.

                        // If properties itself has a key named vid, it is added too, so the list
                        // can then hold two vid pairs.
                        crmUser.Add(new KeyValuePair<string, string>(prop.Name, value));
                        }
                    }
                }

            return crmUser;
        }

        /// <summary>
        /// Saves a contact to hubspot.
        /// </summary>
        /// <param name="instanceId">The instance Id credentials to use.</param>
        /// <param name="fields">The fields to use when saving.</param>
        /// <returns>The VID of the saved contact.</returns>
        /// <example>
        /// http://developers.hubspot.com/docs/endpoint/contacts/contacts/create-or-update
        /// </example>
        /// <remarks>This method should not need to be updated since we are dealing with a HubSpot api that is not based on versions.</remarks>
        public string SaveContact(Guid instanceId, Dictionary<string, string> fields)
        {
            if (fields == null)
            {
                throw new ArgumentNullException(nameof(fields));
            }
            var contactEmail = string.Empty;
            var props = new List<props>();
            foreach (var field in fields)
            {
                // Null values are dropped, so they are neither sent nor used as the email.
                if (field.Value != null)
                {
                    // The email key is matched case-insensitively; if several spellings are
                    // present, the last one enumerated wins. Its value is still sent as an
                    // ordinary property as well.
                    if (field.Key.ToLower() == "email")
                    {
                        contactEmail = field.Value;
                    }
                    props.Add(new props(field.Key, field.Value));
                }
            }

            var body = PropToJSON(props);
            // The email becomes an escaped part of the path; with no email field the URL ends in email//.
            var url = "https://api.hubapi.com/contacts/v1/contact/createOrUpdate/email/" +
                      Uri.EscapeDataString(contactEmail) + "/";

            // The Deserailize function should never return null so if it blows up there's a problem with the response.
            var response = CallHubSpot(url, WebRequestMethods.Http.Post, instanceId, body);
            var options = JsonOptions.GetJsonSerializerOptions(o => o.Converters.Add(new DictionaryStringObjectJsonConverter()));
            // Reads vid from the response and returns its string form; the indexer throws
            // KeyNotFoundException when vid is absent.
            return JsonSerializer.Deserialize<Dictionary<string, object>>(response, options)["vid"].ToString();
        }

        /// <summary>
        /// Updates an existing contact
        /// </summary>
        /// <param name="instanceId">The instance Id credentials to use.</param>
        /// <param name="vid">VID of contact to update</param>
        /// <param name="fields">Fields to use when updating</param>
        /// <returns>The VID of the saved contact.</returns>
        public string UpdateContact(Guid instanceId, string vid, Dictionary<string, string> fields)
        {
            // Unlike SaveContact there is no null guard, so a null fields dictionary throws
            // NullReferenceException at the foreach.
            var props = new List<props>();
            foreach (var field in fields)
            {
                if (field.Value != null)
                {
                    props.Add(new props(field.Key, field.Value));
                }
            }

            //http://developers.hubspot.com/docs/endpoint/contacts/contacts/update
            var body = PropToJSON(props);
            var url = "https://api.hubapi.com/contacts/v1/contact/vid/" + vid + "/profile/";

            // The response body is discarded; success is signalled only by the absence of an
            // exception.
            CallHubSpot(url, WebRequestMethods.Http.Post, instanceId, body);
            // Returns the caller's vid unchanged rather than one read from HubSpot.
            return vid;
        }

        /// <summary>
        /// Calls HubSpot API with given credentials.
        /// </summary>
        /// <param name="apiurl">HubSpot API url to make a call</param>
        /// <param name="instanceId">The instance Id to look up credentails with.</param>
        /// <param name="method">The http method to use for making a call.</param>
        /// <param name="package">The JSON object to use to make HTTP POST.</param>
        /// <returns>Response Stream</returns>
        /// <remarks>This method will use the saved credentials.</remarks>
        internal string CallHubSpot(string apiurl, string method, Guid instanceId, string package = null)
        {
            // Get the access token from the connector credentials
            var credentials = GetConnectorCredentials(instanceId);

            // Built only after GetConnectorCredentials has accepted the instance; these are the
            // same three headers as Login(string) sends.
            var header = new Dictionary<string, string>
            {
                {"User-Agent", UserAgent},
                {"Content-Type", ContentType},
                {"Authorization", $"Bearer {credentials.CredentialFields[AccessToken]}" }
            };

            string response;
            // Exact, case-sensitive match on WebRequestMethods.Http.Post, "POST".
            // Every other method string, including PUT or lower-case post, is sent as a GET and
            // package is ignored.
            if (method == WebRequestMethods.Http.Post)
            {
                response = _clientHelper.HttpPostData(apiurl, null, null, header, package);
            }
            else
            {
                response = _clientHelper.GetResponse(apiurl, null, null, header);
            }
            return response;
        }

        private static string PropToJSON(List<props> ps)
        {
            // Builds the body by hand in the shape { "properties" : [
            // {"property":name,"value":text}, ... ] }.
            var json = "";
            json += "{ \"properties\" : [";
            foreach (var p in ps)
            {
                json += "{\"property\":\"" + JsonEncodedText.Encode(p.property ?? "").ToString() + "\",\"value\":\"" + (p.value != null ? JsonEncodedText.Encode(p.value.ToString() ?? "").ToString() : "") + "\"},";
            }

            // Removes the comma after the last element; with no properties the result is {
            // "properties" : [] } followed by a space.
            json = json.TrimEnd(',') + "] } ";

            return json;
        }

        /// <summary>
        /// This connector only supports one set of credentials so this method returns the first set saved.
        /// </summary>
        /// <param name="instanceId">The credentials to retrieve based on instanceId</param>
        /// <returns>ConnectorCredentials</returns>
        private ConnectorCredentials GetConnectorCredentials(Guid instanceId)
        {
            // Each access to Credentials calls the manager again, so this check and the lookup
            // below fetch the dictionary twice. An unknown instance id throws before any request
            // is made.
            if (!Credentials.ContainsKey(instanceId))
            {
                throw new ConfigurationInvalidException($"Error connecting to the HubSpot instance {instanceId}");
            }

            var credentials = Credentials[instanceId];

            if (AreCredentialsValid(credentials))
            {
                return credentials;
            }

            throw new ConfigurationInvalidException("HubSpot Credentials not found or some required parameters are missing.");
        }

        /// <summary>
        /// Used to determine whether credentials are valid
        /// </summary>
        /// <param name="credentials">The Connector credentials</param>
        /// <returns>Validity of the credentials - the required credential fields exist</returns>
        private bool AreCredentialsValid(ConnectorCredentials credentials)
        {
            // Only null or empty tokens fail; a whitespace-only token passes this check and is
            // sent as is.
            return !string.IsNullOrEmpty(credentials.GetStringValue(AccessToken));
        }
    }

    /// <summary>
    /// Used to handle the HubSpot parameters.
    /// </summary>
    public class props
    {
        /// <summary>
        /// Written as the property name in PropToJSON, where null becomes an empty string.
        /// </summary>
        public string property { get; set; }
        /// <summary>
        /// Typed object; PropToJSON calls ToString on it, and a null value becomes an empty string.
        /// </summary>
        public object value { get; set; }

        public props(string p, object v)
        {
            property = p;
            value = v;
        }
    }
}
