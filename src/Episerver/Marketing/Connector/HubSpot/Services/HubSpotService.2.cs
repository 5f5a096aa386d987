namespace Episerver.Marketing.Connector.HubSpot.Services
{
    using Episerver.Marketing.Common.Exceptions;
    using Episerver.Marketing.Common.Helpers;
    using Episerver.Marketing.Connector.Framework;
    using Episerver.Marketing.Connector.Framework.Data;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text.Json;
    using System.Xml;
    using Json = Newtonsoft.Json;
    using Episerver.Marketing.Connector.HubSpot.DataClasses;
    using Episerver.Marketing.Common;
    using System.Text.Json.Serialization;

    /// <summary>
    /// HubSpotService contains methods that make web calls to the HubSpot API
    /// using the HttpWebClient and returns the results to the EpiHubSpot connector
    /// </summary>
    public class HubSpotService : IHubSpotService
    {
        /// <summary>
        /// Key under which the API key is stored in the connector credential fields; the controller
        /// writes and reads the same key, so renaming it orphans saved credentials.
        /// </summary>
        internal const string ApiKey = "ApiKey";
        internal const string UserAgent = "Episerver HubSpot Provider";
        internal const string ContentType = "application/json;charset=utf-8";
        /// <summary>
        /// Used both to verify a key and to list contact fields, so a successful call here proves
        /// the key works.
        /// </summary>
        internal const string ContactUrl = "https://api.hubapi.com/contacts/v1/properties";
        private readonly IWebClientHelper _clientHelper;
        private readonly IMarketingConnectorManager _marketingConnectorManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="HubSpotService" /> class.
        /// </summary>
        public HubSpotService(IWebClientHelper clientHelper, IMarketingConnectorManager marketingConnectorManager)
        {
            _clientHelper = clientHelper;
            _marketingConnectorManager = marketingConnectorManager;
        }

        /// <summary>
        /// Gets all active connector credentials
        /// </summary>
        public virtual Dictionary<Guid, ConnectorCredentials> Credentials
        {
            get
            {
                return _marketingConnectorManager.GetActiveConnectorCredentials(Constants.HubSpotConnectorId);
            }
        }

        /// <summary>
        /// Verifies connection for the provided instance id
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        public bool Login(Guid instanceId)
        {
            // Only a 401 counts as a failed login; any other web error is rethrown so callers can
            // tell a bad key from an outage.
            var isValid = false;
            try
            {
                // Call HubSpot to verify connections
                var response = CallHubSpot(ContactUrl, "GET", instanceId);
                // A call that returns only whitespace is treated as not logged in rather than as
                // an error.
                if (!string.IsNullOrWhiteSpace(response))
                {
                    isValid = true;
                }
            }
            catch (WebException webEx)
            {
                var response = webEx.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    isValid = false;
                }
                else
                {
                    throw new WebException("Could not connect to HubSpot", webEx);
                }
            }               
    
            return isValid;
        }

        /// <summary>
        /// Verifies connection using the provided api key
        /// </summary>
        /// <param name="apiKey"></param>
        /// <returns></returns>
        public bool Login(string apiKey)
        {
            // Same rules as the instance-id overload, but the key is passed in directly, so it can
            // be checked before any credentials are saved.
            var isValid = false;
            try
            {
                // Call HubSpot to verify connections
                var response = CallHubSpot(ContactUrl, "GET", apiKey);
                if (!string.IsNullOrWhiteSpace(response))
                {
                    isValid = true;
                }
            }
            catch (WebException webEx)
            {
                var response = webEx.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    isValid = false;
                }
                else
                {
                    throw new WebException("Could not connect to HubSpot", webEx);
                }
            }

            return isValid;
        }

        /// <summary>
        /// Returns a list of contact properties for the provided instance id
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        public List<KeyValuePair<string, string>> GetContactDefinition(Guid instanceId)
        {
            List<KeyValuePair<string, string>> contactDefinitions = new List<KeyValuePair<string, string>>();

            // Unknown instance ids or a missing key throw ConfigurationInvalidException from
            // GetConnectorCredentials before any request is sent.
            string result = CallHubSpot(ContactUrl, "GET", instanceId);

            var serializerOptions = JsonOptions.GetJsonSerializerOptions(o =>
            {
                o.Converters.Add(new ListKeyValuePairConverter());
            });
            // Only pairs whose key is "name" are kept, so each property contributes its field name
            // and nothing else.
            var nameFields = JsonSerializer.Deserialize<List<KeyValuePair<string, string>>>(result, serializerOptions)
                                                          .Where(x => x.Key.Equals("name"));
            foreach (KeyValuePair<string, string> value in nameFields)
            {
                // Names are deduplicated, and names starting with "hs_" are dropped; key and value
                // are both the raw property name.
                if (!value.Value.StartsWith("hs_") && !contactDefinitions.Exists(f => f.Key == value.Value)) // don't want hubspot internal = hs_*
                { contactDefinitions.Add(new KeyValuePair<string, string>(value.Value, value.Value)); }
            }
            // "vid" is appended last with the display label "Id", so it can be mapped even though
            // the properties call does not return it.
            if (!contactDefinitions.Exists(f => f.Key == "vid")) // manually add, can't find a list/contact/property/vid
                contactDefinitions.Add(new KeyValuePair<string, string>("vid", "Id"));

            return contactDefinitions;
        }

        /// <summary>
        /// Returns a kvp list of contacts based on a search criteria for the provided instance id
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="lookupCriteria"></param>
        /// <returns></returns>
        public List<KeyValuePair<string, string>> GetContact(Guid instanceId, Dictionary<string, object> lookupCriteria)
        {
            List<KeyValuePair<string, string>> contact = new List<KeyValuePair<string, string>>();

            string lookup = string.Empty;
            string lookupType = string.Empty;

            // Pulls KeyValuePair out from the CriteriaLookup dictionary
            // Currently EpiHubSpotConnector only support HubSpot Search by vid, utk, email
            foreach (KeyValuePair<string, object> kvp in lookupCriteria)
            {
                // Only the first entry is read; later entries are ignored, and an empty dictionary
                // falls through to the default case with an empty lookup.
                lookup = kvp.Value.ToString();
                lookupType = kvp.Key.ToString();
                break;  // only one lookup value is supported
            }

            switch (lookupType)
            {  // clean up lookup string for HubSpot
                case "vid":
                    lookup = "vid/" + Uri.EscapeDataString(lookup);
                    break;
                case "utk":
                    lookup = "utk/" + Uri.EscapeDataString(lookup);
                    break;
                default:
                    if (lookup.IndexOf('@') > 0)     // if @ not found, indexof function returns -1 so search only when fields starts after the 0th position.
                    { lookup = "email/" + Uri.EscapeDataString(lookup); }
                    else
                    { lookup = "utk/" + Uri.EscapeDataString(lookup); }    // utk is default
                    break;
            }

            // The lookup value goes into the path escaped.
            var url = string.Format("https://api.hubapi.com/contacts/v1/contact/{0}/profile", lookup);

            // Call HubSpot to get Contacts.
            var response = CallHubSpot(url, "GET", instanceId);
            // convert the JSON response to XML so it is easier to handle
            var xml = Json.JsonConvert.DeserializeXmlNode("{EPiServerHubSpot:" + response + "}");
            // Matches only a top-level "properties" object; a response without one returns an
            // empty list.
            var xmlProperties = xml.SelectNodes("EPiServerHubSpot/properties");

            foreach (XmlNode property in xmlProperties)
            {
                // User has been found
                if (property.HasChildNodes)
                {
                    long vid;
                    // If vid does not parse, it is reported as "0".
                    long.TryParse(property.ParentNode["vid"].InnerText, out vid);

                    // Add KeyValuePairs to list
                    contact.Add(new KeyValuePair<string, string>("vid", vid.ToString()));

                    foreach (XmlNode node in property.ChildNodes)
                    {
                        if (node.HasChildNodes)
                        {
                            // Only the first "value" child of each property is taken; properties
                            // without one are skipped.
                            foreach (XmlNode valueNode in node.ChildNodes)
                            {
                                if (valueNode.Name == "value")
                                {
                                    // Add KeyValuePairs to list
                                    contact.Add(new KeyValuePair<string, string>(node.Name, valueNode.InnerText));
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return contact;
        }

        /// <summary>
        /// This method creates OR updates a Hubspot contact for the given instanceId and fields values
        /// </summary>
        public string SaveContact(Guid instanceId, Dictionary<string, string> Fields)
        {
            // Null values are skipped below; if no field is named "email" (case-insensitive), the
            // e-mail segment of the URL stays empty.
            if(Fields == null)
            {
                throw new ArgumentNullException("Fields");
            }

            var email = string.Empty;
            var properties = new List<props>();     //use generic collection below
            foreach (KeyValuePair<string, string> field in Fields)
            {
                if (field.Value != null)
                {
                    if (field.Key.ToLower() == "email")
                    { email = field.Value; }
                    // The email field is also sent as a property, not only used in the URL.
                    properties.Add(new props(field.Key, field.Value));
                }
            }

            //create/update user based on field values
            var post_data = PropToJSON(properties);
            var url = "https://api.hubapi.com/contacts/v1/contact/createOrUpdate/email/" + Uri.EscapeDataString(email) + "/";

            //call HubSpot to create/update contact            
            var response = CallHubSpot(url, "POST", instanceId, post_data);
            JsonSerializerOptions serializerOptions = JsonOptions.GetJsonSerializerOptions(o =>
            {
                o.Converters.Add(new DictionaryStringObjectJsonConverter());
            });
            var result = JsonSerializer.Deserialize<Dictionary<string, Object>>(response, serializerOptions);
            // Throws KeyNotFoundException if the response has no "vid".
            return result["vid"].ToString();            
        }

        /// <summary>
        /// This method updates a Hubspot contact for the given instanceId, vid and fields values
        /// </summary>
        public string UpdateContact(Guid instanceId, string vid, Dictionary<string, string> fields)
        {            
            var properties = new List<props>();     //use generic collection below
            // Null fields throw NullReferenceException here, unlike SaveContact, which checks.
            foreach (KeyValuePair<string, string> field in fields)
            {
                if (field.Value != null)
                {
                    properties.Add(new props(field.Key, field.Value));
                }
            }

            //update user profile based on field values
            var post_data = PropToJSON(properties);
            var url = "https://api.hubapi.com/contacts/v1/contact/vid/" + vid + "/profile/";

            //call HubSpot to update contact profile
            CallHubSpot(url, "POST", instanceId, post_data);            

            // Returns the given vid unchanged; the response body is ignored.
            return vid;
        }

        /// <summary>
        /// credsParam must be a Guid (resolved through stored credentials) or a string API key; any
        /// other type throws InvalidCastException.
        /// </summary>
        internal string CallHubSpot(string apiurl, string method, object credsParam, string package = null)
        {
            string url;

            if (credsParam.GetType() == typeof(Guid))
            {
                var instanceId = (Guid)credsParam;
                // Get the credentials using instanceid
                var credentials = GetConnectorCredentials(instanceId);

                // Use the credentials
                url = apiurl + (apiurl.Contains('?') ? "&" : "?") + "hapikey=" + credentials.GetStringValue(ApiKey);
            }
            else // this is for situations like validating login or determining contact type when using provided credentials
            {
                var apiKey = (string)credsParam;
                url = apiurl + (apiurl.Contains('?') ? "&" : "?") + "hapikey=" + apiKey;
            }

            // Prepare the headers
            var headersCollection = new Dictionary<string, string>
            {
                { "User-Agent", UserAgent },
                { "Content-Type", ContentType }
            };

            var result = string.Empty;

            // Determine Method Type
            switch (method)
            {
                // Only "POST" sends the body; any other method is sent as a GET without a body.
                case "POST":
                    // POST request of connector verify
                    result = _clientHelper.HttpPostData(url, null, null, headersCollection, package);
                    break;
                default:
                    // GET request of connector verify
                    result = _clientHelper.GetResponse(url, null, null, headersCollection);
                    break;
            }

            return result;

        }
                
        /// <summary>
        /// Built by hand as {"properties":[{"property":…,"value":…},…]}; names and values are
        /// JSON-escaped, and a null value becomes "".
        /// </summary>
        private static string PropToJSON(List<props> ps)
        {
            string json = "";

            json += "{ \"properties\" : [";
            foreach (var p in ps)
            {
                json += "{\"property\":\"" + JsonEncodedText.Encode(p.property ?? string.Empty) + "\",\"value\":\"" + JsonEncodedText.Encode(p.value?.ToString() ?? string.Empty) + "\"},";
            }
            // Removes the comma after the last item; with no items it produces an empty array.
            json = json.TrimEnd(',');

            json += "] } ";
            return json;
        }

        /// <summary>
        /// Gets the connector credentials for passed in instance id
        /// </summary>
        /// <param name="instanceId">connector instance id</param>
        /// <returns>connector credentials</returns>
        private ConnectorCredentials GetConnectorCredentials(Guid instanceId)
        {
            // Credentials is re-read from the manager on every access, so this method reads it
            // twice.
            if (!Credentials.ContainsKey(instanceId))
                throw new ConfigurationInvalidException($"Error connecting to the HubSpot instance {instanceId}");

            var credentials = Credentials[instanceId];

            if (AreCredentialsValid(credentials)) return credentials;
            else throw new ConfigurationInvalidException("HubSpot Credentials not found or some required parameters are missing.");
        }

        private bool AreCredentialsValid(ConnectorCredentials credentials)
        {
            // A key that is only whitespace passes this check.
            return !string.IsNullOrEmpty(credentials.GetStringValue(ApiKey));
        }
    }
}
