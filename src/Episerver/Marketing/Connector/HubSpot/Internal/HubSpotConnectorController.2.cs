/*
 * Serves the admin form for a HubSpot connector instance and saves what is posted from it. GET
 * builds a HubSpotModel, filling it from stored credentials when an existing instance is edited.
 * POST turns the form into ConnectorCredentials, checks the fields, then verifies the API key
 * against HubSpot through the service's Login(string), and saves only when that check passes. The
 * connector manager and localization service come from the base class.
 */
using EPiServer.Framework.Localization;
using Episerver.Marketing.Connector.HubSpot.Services;
using Episerver.Marketing.Connector.Internal;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using Json = Newtonsoft.Json;
using System;

namespace Episerver.Marketing.Connector.HubSpot.Internal
{
    [ValidateAntiForgeryReleaseToken]
    public class HubSpotConnectorController : BaseConnectorFormController
    {
        private readonly IHubSpotService _hubSpotService;

        public HubSpotConnectorController(Framework.IMarketingConnectorManager marketingConnectorManager, IHubSpotService hubSpotService,
            LocalizationService localizationService) : base(marketingConnectorManager, localizationService)
        {
            _hubSpotService = hubSpotService;
        }

        [HttpGet]
        public override IActionResult GetConnectorForm([FromQuery] Guid connectorId, [FromQuery] Guid instanceId = new Guid())
        {
            // A fresh instance id lets a new connector be saved as its own instance; it is
            // overwritten when existing credentials load.
            var model = new HubSpotModel()
            {
                ConnectorId = Constants.HubSpotConnectorId,
                ConnectorInstanceId = Guid.NewGuid()
            };

            if (instanceId != Guid.Empty)
            {
                var credentials = GetConnectorCredentials(connectorId, instanceId);
                // With no stored credentials the blank form keeps the new Guid, so saving it
                // creates a new instance instead of failing.
                if (credentials != null)
                {
                    model.ApiKey     = credentials.GetStringValue(HubSpotService.ApiKey);                    
                    model.ConnectorInstanceId = credentials.ConnectorInstanceId;
                    model.ConnectorName = credentials.ConnectorName;
                }
            }
            return View(model);
        }    
        
        [HttpPost]
        public ActionResult CreateOrUpdate([FromForm] HubSpotModel model)
        {
            try
            {
                string errorMessage;
                // The key is stored under HubSpotService.ApiKey, the same name GetConnectorForm
                // and HubSpotService read back.
                var credentials = new Framework.Data.ConnectorCredentials()
                {
                    ConnectorId = model.ConnectorId,
                    ConnectorInstanceId = model.ConnectorInstanceId,
                    ConnectorName = model.ConnectorName,
                    CredentialFields = new System.Collections.Generic.Dictionary<string, object>()
                    {
                        { HubSpotService.ApiKey, model.ApiKey }
                    }
                };

                errorMessage = "";
                if (!HasValidFields(credentials, ref errorMessage))
                {
                    return BadRequest(errorMessage);
                }

                // Login returns false on a 401, which gives the authentication message; other web
                // errors are rethrown and end in the catch below.
                if (TestCredentials(credentials.GetStringValue(HubSpotService.ApiKey)))
                {
                    if (_marketingConnectorManager.SaveConnectorCredentials(credentials))
                    {
                        return Ok();
                    }
                    else
                    {
                        return BadRequest(_localizationService.GetString("/episerver/hubspot/admin/saveerror"));
                    }
                }
                else
                {
                    return BadRequest(_localizationService.GetString("/episerver/hubspot/admin/errorauthenticating"));
                }
            }
            catch (Exception ex)
            {
                // ex.Message is passed as an argument to the localized save-error text.
                return BadRequest(_localizationService.GetString("/episerver/hubspot/admin/saveerror", ex.Message));
            }
        }

        private bool TestCredentials(string apiKey)
        {
            return _hubSpotService.Login(apiKey);
        }

        private bool HasValidFields(Framework.Data.ConnectorCredentials credentials, ref string errorString)
        {
            // Set first so both empty-field checks report the generic save error;
            // IsConnectorNameValid can replace it.
            errorString = _localizationService.GetString("/episerver/hubspot/admin/saveerror");

            // Short-circuits left to right: a name of "  " trims to empty and stops here, and a
            // null key yields null through ?. and counts as empty.
            return (!string.IsNullOrEmpty(credentials.ConnectorName.Trim()) &&
                    !string.IsNullOrEmpty(credentials.CredentialFields[HubSpotService.ApiKey]?.ToString().Trim()) &&
                    IsConnectorNameValid(credentials, ref errorString));

        }
    }
}
