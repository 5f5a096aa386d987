/*
 * Serves and processes the administrator's settings form for a HubSpot connector instance.
 * GetConnectorForm fills a HubSpotModel, either blank with a new instance id or from saved
 * credentials, and renders it. CreateOrUpdate rebuilds credentials from the posted model and saves
 * them only after three gates pass in order: a non-blank name and token plus the base name check,
 * a live Login with the token, and a successful save. Every failure, including exceptions, comes
 * back as a 400 with a localized message.
 */
using EPiServer.Framework.Localization;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.HubSpot.Services;
using Episerver.Marketing.Connector.Internal;
using Microsoft.AspNetCore.Mvc;

namespace Episerver.Marketing.Connector.HubSpot.Internal
{
    [ValidateAntiForgeryReleaseToken]
    public class HubSpotConnectorController : BaseConnectorFormController
    {
        private readonly IHubSpotService _hubSpotService;
        public HubSpotConnectorController(Framework.IMarketingConnectorManager marketingConnectorManager, IHubSpotService hubSpotService, LocalizationService localizationService)
            : base(marketingConnectorManager, localizationService)
        {
            _hubSpotService = hubSpotService;
        }

        [HttpGet]
        public override IActionResult GetConnectorForm([FromQuery] Guid connectorId, [FromQuery] Guid instanceId = default(Guid))
        {
            // A fresh Guid means a form opened without an instanceId posts back as a new instance;
            // the id is replaced only when saved credentials are found.
            var model = new HubSpotModel
                            {
                                ConnectorId = Constants.HubSpotConnectorId,
                                ConnectorInstanceId = Guid.NewGuid()
                            };
            if (instanceId != default(Guid))
            {
                // The lookup uses the connectorId from the query, but the model's ConnectorId is
                // always the HubSpot constant.
                var credentials = GetConnectorCredentials(connectorId, instanceId);
                if (credentials != null)
                {
                    model.AccessToken = credentials.GetStringValue(Services.HubSpotService.AccessToken);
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
                string errorMessage = "";
                var credentials = new ConnectorCredentials
                {
                    ConnectorId = model.ConnectorId,
                    ConnectorInstanceId = model.ConnectorInstanceId,
                    ConnectorName = model.ConnectorName,
                    CredentialFields = new Dictionary<string, object>
                {
                    {Services.HubSpotService.AccessToken, model.AccessToken}
                }                    
                };

                // The token test runs only after the field checks, and saving only after the token
                // is accepted, so a token HubSpot answers with a 401 is never stored.
                if (HasValidFields(credentials, ref errorMessage))
                {
                    // Login returns false only on a 401; other connection failures throw and are
                    // caught below.
                    if (TestCredentials(credentials.GetStringValue(Services.HubSpotService.AccessToken)))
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
                else
                {
                    return BadRequest(errorMessage);
                }
            }
            catch (Exception ex)
            {
                // Exceptions end here as a 400 with the save-error text, including a null name or
                // token hitting Trim or ToString in HasValidFields.
                return BadRequest(_localizationService.GetString("/episerver/hubspot/admin/saveerror", ex.Message));
            }
        }

        private bool TestCredentials(string accessToken)
        {
            return _hubSpotService.Login(accessToken);
        }

        private bool HasValidFields(ConnectorCredentials credentials, ref string errorString)
        {
            // Preset so that a blank name or token returns the generic save-error message;
            // IsConnectorNameValid receives the same ref and can replace it.
            errorString = _localizationService.GetString("/episerver/hubspot/admin/saveerror");
            // The checks short-circuit in order, so IsConnectorNameValid runs only for a non-blank
            // name and token; Trim makes whitespace-only values fail.
            if (
                string.IsNullOrEmpty(credentials.ConnectorName.Trim()) ||
                string.IsNullOrEmpty(credentials.CredentialFields[Services.HubSpotService.AccessToken].ToString().Trim()) ||
                !IsConnectorNameValid(credentials, ref errorString)
                )
            {
                return false;
            }

            return true;
        }

    }

    public class HubSpotModel : BaseConnectorModel
    {
        /// <summary>
        /// Bound from the form together with the base model's fields and stored under
        /// HubSpotService.AccessToken.
        /// </summary>
        public string AccessToken { get; set; }
    }
}
