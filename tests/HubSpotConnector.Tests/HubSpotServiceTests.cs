/*
 * Exercises the HubSpot service taken from the shared test host: logging in by token or by saved
 * instance, reading the contact definition, and saving, updating and looking up contacts. Most
 * tests first save a connector instance through the host's settings form, then pass its id to the
 * service, so each test works on an instance of its own. One test builds the service by hand
 * against an address where nothing answers, to check how a failure to connect reaches the caller.
 */
using System.Net;
using Episerver.Marketing.Common.Exceptions;
using Episerver.Marketing.Common.Helpers;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.HubSpot.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HubSpotConnector.Tests
{
    /// <summary>
    /// Every class in the "host" collection shares one HostFixture, so instances saved here stay
    /// registered for the other tests in that collection.
    /// </summary>
    [Collection("host")]
    public class HubSpotServiceTests
    {
        private readonly HostFixture _host;
        private readonly IHubSpotService _service;

        public HubSpotServiceTests(HostFixture host)
        {
            _host = host;
            _service = host.Host.Services.GetRequiredService<IHubSpotService>();
        }

        /// <summary>
        /// Saves a new instance with the valid token and returns its id. The name carries a fresh
        /// Guid because the form refuses a second instance whose name matches another one, ignoring
        /// case.
        /// </summary>
        private async Task<Guid> SavedInstance()
        {
            var (response, instanceId) = await _host.PostForm("Service " + Guid.NewGuid(), HostFixture.Token);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return Guid.Parse(instanceId);
        }

        [Fact]
        public async Task LoginAcceptsGoodTokenAndRefusesOthers()
        {
            // Login accepts either a raw token or the id of a saved instance. The instance form is
            // tried with an instance saved with the valid token.
            Assert.True(_service.Login(HostFixture.Token));
            Assert.False(_service.Login("wrong-token"));
            Assert.True(_service.Login(await SavedInstance()));
        }

        [Fact]
        public void LoginWrapsAFailureToConnect()
        {
            // Port 1 on the loopback address is expected to have no listener, so the request fails
            // while connecting rather than with an HTTP error status.
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["HubSpot:ApiUrl"] = "http://127.0.0.1:1" }).Build();
            var service = new HubSpotService(new WebClientHelper(configuration), _host.Host.Services.GetRequiredService<IMarketingConnectorManager>());

            // The service is expected to throw its own WebException with a fixed message and keep
            // the original connection error as the inner exception.
            var exception = Assert.Throws<WebException>(() => service.Login(HostFixture.Token));
            Assert.Equal("Could not connect to HubSpot", exception.Message);
            Assert.IsType<WebException>(exception.InnerException);
        }

        [Fact]
        public async Task ContactDefinitionLeavesOutHsNamesAndEndsWithVid()
        {
            var definition = _service.GetContactDefinition(await SavedInstance());

            Assert.Contains(new KeyValuePair<string, string>("email", "email"), definition);
            Assert.DoesNotContain(definition, field => field.Key.StartsWith("hs_"));
            // The HubSpot "vid" property is mapped to the name "Id" and comes last, after the
            // properties read from HubSpot.
            Assert.Equal(new KeyValuePair<string, string>("vid", "Id"), definition.Last());
        }

        [Fact]
        public async Task SavedContactIsFoundByVidEmailAndUtk()
        {
            var instanceId = await SavedInstance();
            // The key "Email" is capitalised and "lastname" is null. The lookups below show that
            // the contact is still found by a lowercase "email" and that the null property is not
            // returned.
            var vid = _service.SaveContact(instanceId, new Dictionary<string, string>
            {
                ["Email"] = "ada@example.com", ["firstname"] = "Ada", ["hubspotutk"] = "utk-ada", ["lastname"] = null
            });

            // "utk" and "token" are both tried with the same hubspotutk value, so either criteria
            // key must find the contact.
            foreach (var criteria in new[] { ("vid", vid), ("email", "ada@example.com"), ("utk", "utk-ada"), ("token", "utk-ada") })
            {
                var contact = _service.GetContact(instanceId, new Dictionary<string, object> { [criteria.Item1] = criteria.Item2 });
                // Whichever criteria is used, the first returned field is the vid.
                Assert.Equal(new KeyValuePair<string, string>("vid", vid), contact[0]);
                Assert.Contains(new KeyValuePair<string, string>("firstname", "Ada"), contact);
                Assert.DoesNotContain(contact, field => field.Key == "lastname");
            }

            // An email with a character that URLs reserve still names that one contact.
            var otherVid = _service.SaveContact(instanceId, new Dictionary<string, string> { ["email"] = "ann#2@example.com" });
            var other = _service.GetContact(instanceId, new Dictionary<string, object> { ["email"] = "ann#2@example.com" });
            Assert.Equal(new KeyValuePair<string, string>("vid", otherVid), other[0]);
            Assert.Contains(new KeyValuePair<string, string>("email", "ann#2@example.com"), other);
        }

        [Fact]
        public async Task SavingAnExistingEmailUpdatesThatContact()
        {
            var instanceId = await SavedInstance();
            var vid = _service.SaveContact(instanceId, new Dictionary<string, string> { ["email"] = "bo@example.com", ["city"] = "Oslo" });

            // Saving with an email that is already in use returns the same vid instead of creating
            // a contact. The quotes in the city check that values round-trip without escaping.
            Assert.Equal(vid, _service.SaveContact(instanceId, new Dictionary<string, string> { ["email"] = "bo@example.com", ["city"] = "Bergen \"Vest\"" }));
            Assert.Contains(new KeyValuePair<string, string>("city", "Bergen \"Vest\""), _service.GetContact(instanceId, new Dictionary<string, object> { ["vid"] = vid }));
        }

        [Fact]
        public async Task UpdateContactChangesItsProperties()
        {
            var instanceId = await SavedInstance();
            var vid = _service.SaveContact(instanceId, new Dictionary<string, string> { ["email"] = "cy@example.com", ["jobtitle"] = "Clerk" });

            Assert.Equal(vid, _service.UpdateContact(instanceId, vid, new Dictionary<string, string> { ["jobtitle"] = "Manager" }));
            Assert.Contains(new KeyValuePair<string, string>("jobtitle", "Manager"), _service.GetContact(instanceId, new Dictionary<string, object> { ["vid"] = vid }));
        }

        [Fact]
        public void UnknownInstanceIsAConfigurationError()
        {
            // A random Guid was never saved as an instance, so the service cannot find settings
            // for it.
            Assert.Throws<ConfigurationInvalidException>(() => _service.GetContactDefinition(Guid.NewGuid()));
        }
    }
}
