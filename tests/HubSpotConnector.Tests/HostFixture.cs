using System.Net;
using System.Text.RegularExpressions;
using Example;
using HubSpotApi;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace HubSpotConnector.Tests
{
    /// <summary>
    /// The HubSpot stand-in server and the example host pointed at it, both on 127.0.0.1.
    /// </summary>
    public sealed class HostFixture : IAsyncLifetime
    {
        /// <summary>
        /// Passed to the server as --token, so only calls that send this bearer token get past its
        /// check.
        /// </summary>
        public const string Token = "good-token";
        /// <summary>
        /// Kept as text for the query string; it equals Constants.HubSpotConnectorId.
        /// </summary>
        public const string ConnectorId = "3f1b6c1e-5a0d-4d8e-9c57-2b6f0a9e7d41";

        public WebApplication Api { get; private set; }
        public WebApplication Host { get; private set; }
        public HttpClient Client { get; private set; }

        public async Task InitializeAsync()
        {
            // Port 0 lets the system choose a free port, and Api.Urls gives the real one only
            // after StartAsync.
            Api = HubSpotApiServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--token", Token });
            await Api.StartAsync();
            // GetTempFileName creates an empty file, which SQLite opens as an empty database.
            Host = ExampleHost.Build(new[]
            {
                "--urls", "http://127.0.0.1:0",
                "--HubSpot:ApiUrl=" + Api.Urls.First(),
                "--ConnectionStrings:EPiServerDB=Data Source=" + Path.GetTempFileName()
            });
            await Host.StartAsync();
            // The cookie container keeps the antiforgery cookie from GetForm, so a later post
            // carries the cookie that pairs with its token.
            Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Host.Urls.First()) };
        }

        public async Task DisposeAsync()
        {
            await Host.StopAsync();
            await Api.StopAsync();
        }

        /// <summary>
        /// Without instanceId the query leaves it out, so the action receives an empty Guid.
        /// </summary>
        public Task<string> GetForm(string instanceId = null)
        {
            return Client.GetStringAsync($"HubSpotConnector/GetConnectorForm?connectorId={ConnectorId}" + (instanceId == null ? "" : "&instanceId=" + instanceId));
        }

        public static string Field(string form, string name)
        {
            // Only self-closing tags match. For example, name="ConnectorName" type="text" value="A
            // &amp; B" /> gives "A & B". A matching tag with no value attribute gives an empty
            // string, and a missing tag gives null.
            var match = Regex.Match(form, $"name=\"{name}\"[^>]*?(value=\"([^\"]*)\")?\\s*/>");
            return match.Success ? WebUtility.HtmlDecode(match.Groups[2].Value) : null;
        }

        /// <summary>
        /// Opens a new form and posts it as a browser would, with the given name and token.
        /// </summary>
        public async Task<(HttpResponseMessage Response, string InstanceId)> PostForm(string name, string token, string instanceId = null)
        {
            // A new form is always fetched for its token and ConnectorId, even when instanceId is
            // given; the given id then replaces the form's own.
            var form = await GetForm();
            instanceId ??= Field(form, "ConnectorInstanceId");
            var response = await Client.PostAsync("HubSpotConnector/CreateOrUpdate", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["__RequestVerificationToken"] = Field(form, "__RequestVerificationToken"),
                ["ConnectorId"] = Field(form, "ConnectorId"),
                ["ConnectorInstanceId"] = instanceId,
                ["ConnectorName"] = name,
                ["AccessToken"] = token
            }));
            // The id is returned so that a test can post again under it or open that instance's
            // form.
            return (response, instanceId);
        }
    }

    /// <summary>
    /// Tests marked Collection("host") share one HostFixture, started once before them and disposed
    /// after them.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
