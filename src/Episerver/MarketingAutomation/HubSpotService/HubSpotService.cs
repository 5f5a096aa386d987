/*
 * Connects to a CRM's REST contacts API with a bearer access token. Each public method first calls
 * CheckAccessToken, then sends its request through CallHubSpot, which adds the headers and hands
 * the request to the injected web client helper. Responses come back as JSON strings.
 * GetContactDefinition and SaveContact read them as dynamic objects through JavaScriptSerializer.
 * GetContact turns them into XML and walks the nodes. Request bodies for saves and updates are
 * built by PropToJSON.
 */
using Episerver.Marketing.Common.Exceptions;
using Episerver.Marketing.Common.Helpers;
using Episerver.Marketing.Connector.HubSpot.Helper;
using Episerver.Marketing.Connector.HubSpot.Wrapper;
using EPiServer.MarketingAutomation.HubSpotService.Contracts.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Web.Script.Serialization;
using System.Xml;

namespace EPiServer.MarketingAutomation.HubSpotService
{
    /// <summary>
    /// HubSpot service abstraction
    /// </summary>
    public class HubSpotService : IHubSpotService
    {
        #region Fields

        /// <summary>
        /// The user agent associated with the desired Hubspot crm.
        /// </summary>
        internal const string UserAgent = "Episerver Hubspot Provider";

        /// <summary>
        /// The content type which allows Hubspot api calls to return data in the json format.
        /// </summary>
        internal const string ContentType = "application/json;charset=utf-8";

        /// <summary>
        /// The url returning the contact properties.
        /// </summary>
        internal const string ContactUrl = "https://api.hubapi.com/contacts/v1/properties";

        /// <summary>
        /// Sent as the bearer token on every call; it can be replaced after construction because it
        /// is re-read on each request.
        /// </summary>
        internal string AccessToken { get; set; }

        /// <summary>
        /// Performs the actual HTTP GET and POST; swapping it out lets the service run without
        /// network access.
        /// </summary>
        private IWebClientHelper _clientHelper;

        #endregion

        #region Constructors

        /// <summary>
        /// Uses the default WebClientHelper, so calls go to the live endpoints.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public HubSpotService(string accessToken)
        {
            AccessToken = accessToken;
            _clientHelper = new WebClientHelper();
        }

        /// <summary>
        /// Accepts any IWebClientHelper, so callers decide how requests are sent.
        /// </summary>
        public HubSpotService(string accessToken, IWebClientHelper clientHelper)
        {
            AccessToken = accessToken;
            _clientHelper = clientHelper;
        }
        #endregion

        /// <summary>
        /// Tests the connection to HubSpot with the access token
        /// </summary>
        /// <returns>Login results</returns>
        public bool Login()
        {
            // Throws ConfigurationInvalidException for a missing token instead of returning false,
            // so only a rejected token gives false.
            CheckAccessToken();

            bool result = false;

            //test connection
            try
            {
                // Fetching the property list doubles as the connection test; any non-blank body
                // counts as success.
                string results = CallHubSpot(ContactUrl, "GET");
                if (!string.IsNullOrWhiteSpace(results))
                {
                    result = true;
                }
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                // An HTTP 401 means the token was refused, so the method returns false. Any other
                // WebException, or one with no HTTP response, is rethrown wrapped with a
                // connection message.
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    result = false;
                }
                else
                {
                    throw new WebException("Could not connect to HubSpot", ex);
                }
            }

            return result;
        }

        /// <summary>
        /// Get all contact properties
        /// </summary>
        /// <returns>Returns the list of available contact properties, except those starting with "hs_"</returns>
        public List<KeyValuePair<string, string>> GetContactDefinition()
        {
            CheckAccessToken();

            List<KeyValuePair<string, string>> Props = new List<KeyValuePair<string, string>>();

            string jsonResult = CallHubSpot(ContactUrl, "GET");

            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.RegisterConverters(new[] { new HubSpotJSONConvertor() });
            // HubSpotJSONConvertor shapes the result; the loop below expects an array whose
            // elements expose a name.
            dynamic jsonObj = ser.Deserialize(jsonResult, typeof(object));

            for (int i = 0; i < jsonObj.Length; i++)
            {
                // Names starting with "hs_" are skipped, and each remaining property becomes a
                // pair whose key and value are both its name.
                if (!jsonObj[i].name.StartsWith("hs_"))
                {
                    // Keeps the first occurrence of a name, so the list has no duplicate keys.
                    if (!Props.Exists(f => f.Key == jsonObj[i].name))
                    {
                        Props.Add(new KeyValuePair<string, string>(jsonObj[i].name, jsonObj[i].name));
                    }
                }
            }

            // The contact id is not always among the listed properties. It is added with the
            // display label "Id" unless a property named "vid" already exists, in which case it
            // keeps its own name as the label.
            if (!Props.Exists(f => f.Key == "vid"))
            {
                Props.Add(new KeyValuePair<string, string>("vid", "Id"));
            }

            return Props;
        }

        /// <summary>
        /// Get the specified contact based on the lookup criteria
        /// </summary>
        /// <param name="lookupCriteria">The key, value pair of value to look up on</param>
        /// <returns>List of all contact criteria. There should only be one record returned or else an empty list if no results found</returns>
        public List<KeyValuePair<string, string>> GetContact(Dictionary<string, object> lookupCriteria)
        {
            CheckAccessToken();

            List<KeyValuePair<string, string>> ContactKeyValues = new List<KeyValuePair<string, string>>();
            string lookupkey = string.Empty;
            string searchType = string.Empty;

            // Only the first entry of the criteria is used; the rest are ignored. An empty
            // dictionary leaves both strings empty, and the default branch then builds "utk/".
            foreach (KeyValuePair<string, object> search in lookupCriteria)
            {
                lookupkey = search.Value.ToString();
                searchType = search.Key.ToString();
                break;
            }

            switch (searchType)
            {
                case "vid":
                    lookupkey = "vid/" + Uri.EscapeDataString(lookupkey);
                    break;
                case "utk":
                    lookupkey = "utk/" + Uri.EscapeDataString(lookupkey);
                    break;
                default:
                    if (lookupkey.IndexOf('@') > 0)
                    {
                        lookupkey = "email/" + Uri.EscapeDataString(lookupkey);
                    }
                    else
                    {
                        lookupkey = "utk/" + Uri.EscapeDataString(lookupkey);
                    }
                    break;
            }

            string url = string.Format("https://api.hubapi.com/contacts/v1/contact/{0}/profile", lookupkey);

            string JSONresult = CallHubSpot(url, "GET");

            // The response is wrapped under a single named root because DeserializeXmlNode needs
            // one root element to produce an XML document.
            XmlNode root = JsonConvert.DeserializeXmlNode("{EPiServerHubSpot:" + JSONresult + "}");
            // Selects each "properties" element under the root; only those with children add
            // anything to the result.
            XmlNodeList NodeList = root.SelectNodes("EPiServerHubSpot/properties");
            foreach (XmlNode thisNode in NodeList)
            {
                if (thisNode.HasChildNodes)
                {
                    long vid = 0;
                    // The contact id sits beside "properties" in the parent node. If it does not
                    // parse as a long, 0 is added as the vid.
                    long.TryParse(thisNode.ParentNode["vid"].InnerText, out vid);
                    ContactKeyValues.Add(new KeyValuePair<string, string>("vid", vid.ToString()));

                    foreach (XmlNode node in thisNode.ChildNodes)
                    {
                        if (node.HasChildNodes)
                        {
                            // Each property element is searched for its first child named "value",
                            // and that child's text becomes the property's value. A property
                            // without such a child is left out.
                            foreach (XmlNode valueNode in node.ChildNodes)
                            {
                                if (valueNode.Name == "value")
                                {
                                    ContactKeyValues.Add(new KeyValuePair<string, string>(node.Name, valueNode.InnerText));
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return ContactKeyValues;
        }

        /// <summary>
        /// Save this contact
        /// </summary>
        /// <param name="Fields">The fields of the contact to save</param>
        /// <returns>The vid of this contact for further processing</returns>
        public string SaveContact(Dictionary<string, string> Fields)
        {
            CheckAccessToken();

            if (Fields == null)
            {
                throw new ArgumentNullException("Fields");
            }

            string email = string.Empty;
            var props = new List<props>();

            foreach (var Field in Fields)
            {
                if (Field.Value != null)
                {
                    // The e-mail is matched case-insensitively. If several keys differ only in
                    // case, the last non-null one read sets the address used in the URL.
                    if (Field.Key.ToLower() == "email")
                    {
                        email = Field.Value;
                    }
                    // Every non-null field is sent, including the e-mail itself. Null values are
                    // dropped from the request.
                    props.Add(new props(Field.Key, Field.Value));
                }
            }

            string jsondata = PropToJSON(props);
            // Creates the contact when no record has this e-mail, otherwise updates it. The
            // address is put into the path escaped.
            string url = "https://api.hubapi.com/contacts/v1/contact/createOrUpdate/email/" + Uri.EscapeDataString(email) + "/";

            string jsonResult = CallHubSpot(url, "POST", jsondata);

            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.RegisterConverters(new[] { new HubSpotJSONConvertor() });
            dynamic jsonObj = ser.Deserialize(jsonResult, typeof(object));

            // Returns the id from the response, so newly created contacts get their assigned vid.
            return jsonObj.vid.ToString();
        }

        /// <summary>
        /// Update record specified by this vid
        /// </summary>
        /// <param name="vid">The Vid of record to update</param>
        /// <param name="fields">The updated fields for this contact</param>
        public string UpdateContact(string vid, Dictionary<string, string> fields)
        {
            CheckAccessToken();

            // Null values are left out, so those properties are not included in the request body.
            List<props> props = new List<props>();
            foreach (var field in fields)
            {
                if (field.Value != null)
                {
                    props.Add(new props(field.Key, field.Value));
                }
            }
            string jsondata = PropToJSON(props);
            string posturl = "https://api.hubapi.com/contacts/v1/contact/vid/" + vid + "/profile/";

            // The response body is discarded; the vid passed in is returned unchanged.
            CallHubSpot(posturl, "POST", jsondata);

            return vid;
        }

        #region INTERNAL FUNCTIONS

        /// <summary>
        /// Ensures the Access token is available before executing the call
        /// </summary>
        internal void CheckAccessToken()
        {
            if (string.IsNullOrEmpty(AccessToken))
            {
                throw new ConfigurationInvalidException("HubSpot AccessToken not supplied");
            }
        }

        /// <summary>
        /// Calls HubSpot's url with a security token. The security token is based on the access token provided
        /// in the provider's configuration section.
        /// </summary>
        /// <param name="apiurl">The HubSpot's API url</param>
        /// <param name="method">The method to execute. Hubspot supports both GET and POST methods</param>
        /// <param name="package">Json string to be sent to HubSpot to save any data on POST method</param>
        /// <returns>The string version of the results of the HubSpot api call.</returns>
        internal string CallHubSpot(string apiurl, string method, string package = null)
        {
            // Every request carries the same user agent, JSON content type and bearer token.
            var headers = new Dictionary<string, string>();
            headers.Add("User-Agent", UserAgent);
            headers.Add("Content-Type", ContentType);
            headers.Add("Authorization", "Bearer " + AccessToken);

            string results = string.Empty;

            // Any method string other than "POST" falls through to a GET, and the package is then
            // not sent.
            switch (method)
            {
                case "POST":
                    results = _clientHelper.HttpPostData(apiurl, null, null, headers, package);
                    break;
                case "GET":
                default:
                    results = _clientHelper.GetResponse(apiurl, null, null, headers);
                    break;
            }

            return results;
        }

        /// <summary>
        /// Converts properties to json
        /// </summary>
        /// <param name="ps">List to convert</param>
        /// <returns>Json string</returns>
        private static string PropToJSON(List<props> ps)
        {
            string result = "";
            result += "{ \"properties\" : [";
            foreach (props p in ps)
            {
                // JsonConvert.ToString quotes and escapes each name and value, and a null value is
                // sent as an empty string. Each entry ends with a comma that is trimmed below.
                result += "{\"property\":" + JsonConvert.ToString(p.property) + ",\"value\":" + JsonConvert.ToString(p.value?.ToString() ?? string.Empty) + "},";
            }
            result = result.TrimEnd(',') + "] } ";
            return result;
        }
        #endregion
    }
}
