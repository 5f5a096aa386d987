/*
 * Drives the connector settings form through the shared host. It covers a blank form, a form
 * reloaded after saving, saves that are refused with 400 and a message, and the rule that two
 * instances may not share a name.
 */
using System.Net;
using Xunit;

namespace HubSpotConnector.Tests
{
    [Collection("host")]
    public class SettingsFormTests
    {
        private readonly HostFixture _host;

        public SettingsFormTests(HostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task BlankFormHasNewInstanceIdAndNoName()
        {
            var form = await _host.GetForm();

            Assert.Equal(HostFixture.ConnectorId, HostFixture.Field(form, "ConnectorId"));
            // A blank form already carries a non-empty instance id rather than Guid.Empty.
            Assert.NotEqual(Guid.Empty, Guid.Parse(HostFixture.Field(form, "ConnectorInstanceId")));
            Assert.Equal("", HostFixture.Field(form, "ConnectorName"));
            Assert.Contains("Access token", form);
        }

        [Fact]
        public async Task SavedConnectorFillsItsForm()
        {
            var (response, instanceId) = await _host.PostForm("Saved connector", HostFixture.Token);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);

            var form = await _host.GetForm(instanceId);
            Assert.Equal(instanceId, HostFixture.Field(form, "ConnectorInstanceId"));
            Assert.Equal("Saved connector", HostFixture.Field(form, "ConnectorName"));
            // The saved access token is written back into its form field unchanged.
            Assert.Equal(HostFixture.Token, HostFixture.Field(form, "AccessToken"));
        }

        /// <summary>
        /// Blank and whitespace-only names, and an empty instance id, all give the same generic
        /// message. Only a token that HubSpot refuses gets its own text.
        /// </summary>
        [Theory]
        [InlineData("   ", HostFixture.Token, null, "The connector could not be saved.")]
        [InlineData("", HostFixture.Token, null, "The connector could not be saved.")]
        [InlineData("Refused", "wrong-token", null, "HubSpot did not accept the access token.")]
        [InlineData("Without instance", HostFixture.Token, "", "The connector could not be saved.")]
        public async Task FailingSaveIsBadRequestWithItsMessage(string name, string token, string instanceId, string message)
        {
            var (response, _) = await _host.PostForm(name, token, instanceId);

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal(message, await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task NameOfAnotherInstanceIsRefused()
        {
            var (first, instanceId) = await _host.PostForm("Shared name", HostFixture.Token);
            // Saving again under the same instance id with its own name succeeds, so the name
            // check leaves out the instance being saved.
            var (again, _) = await _host.PostForm("Shared name", HostFixture.Token, instanceId);
            // The lowercase variant, posted without an instance id, is refused, so names are
            // compared without regard to case.
            var (other, _) = await _host.PostForm("shared name", HostFixture.Token);

            Assert.Equal(HttpStatusCode.OK, first.StatusCode);
            Assert.Equal(HttpStatusCode.OK, again.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, other.StatusCode);
            Assert.Equal("A connector with this name already exists.", await other.Content.ReadAsStringAsync());
        }
    }
}
