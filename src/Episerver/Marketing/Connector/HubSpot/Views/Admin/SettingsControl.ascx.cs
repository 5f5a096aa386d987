/*
 * Shows and saves the connector's name and access token. On pre-render, SetData loads the stored
 * credentials for the connector instance into the shared currentCredentials field and fills the
 * name and token boxes from them. On save, SaveClick checks the fields and then decides whether
 * the credentials are new or only have a changed token. It verifies the token with the connector
 * before the credential manager persists it. The outcome is shown in the status or error element.
 */
using EPiServer;
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using EPiServer.Framework.Localization;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Framework.UI;
using EPiServer.MarketingAutomation.HubSpotService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using EPiServer.MarketingAutomation.HubSpotService.Contracts.Interfaces;
using EPiServer.ServiceLocation;

namespace Episerver.Marketing.Connector.HubSpot.Views.Admin
{
    public class SettingsControl : MarketingConnectorSettingsControl
    {
        /// <summary>
        /// Key under which the token is stored in CredentialFields; it is used when building new
        /// credentials, when reading stored ones and when updating the token in place.
        /// </summary>
        private string accessToken = "AccessToken";
        /// <summary>
        /// Stored credentials for this connector instance, or null when none are loaded; a null
        /// value is what lets IsNewCredentials treat a save as a first save.
        /// </summary>
        private ConnectorCredentials currentCredentials;
        /// <summary>
        /// Handles the PreRender event of the Page control.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Any exception while loading credentials, including a connector that is not a
            // HubSpotConnector and so reaches SetData as null, puts its message into the error
            // element, and the page renders with whatever the fields already hold.
            try
            {
                SetData(Connector as HubSpotConnector);
            }
            catch (Exception ex)
            {
                pErrorMessage.Visible = true;
                pErrorMessage.InnerText = ex.Message;
            }
        }

        /// <summary>
        /// Handles the Click event of the save button.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected void SaveClick(object sender, EventArgs e)
        {
            // Both messages are hidden first so that a result from an earlier click does not
            // linger; if validation fails, neither is shown and the required markers carry the
            // feedback.
            pErrorMessage.Visible = false;
            pStatusMessage.Visible = false;

            if (HasValidFields())
            {
                try
                {
                    // Stays false when stored credentials exist and the token text equals the
                    // stored token, so an unchanged form makes no service call and shows no
                    // message.
                    bool performSave = false;

                    if (IsNewCredentials())
                    {
                        Dictionary<string, object> fields = new Dictionary<string, object>() {
                            { accessToken, uxAccessToken.Text }
                        };

                        // New credentials combine the typed name with the connector's Id and
                        // InstanceId, and the token is their only credential field.
                        currentCredentials = new ConnectorCredentials
                        {
                            ConnectorName = uxConnectorName.Text,
                            ConnectorId = Connector.Id,
                            ConnectorInstanceId = Connector.InstanceId,
                            CredentialFields = fields
                        };

                        performSave = true;
                    }
                    else if (IsCurrentCredentialsModified())
                    {
                        // Only the token is written into the loaded credentials; a form where just
                        // the connector name differs does not reach this branch and so triggers no
                        // save.
                        currentCredentials.CredentialFields[accessToken] = uxAccessToken.Text;
                        performSave = true;
                    }

                    if (performSave)
                    {   
                        // The token is checked with the service before anything is persisted; a
                        // false result shows the authentication error and leaves the stored record
                        // unchanged.
                        var isAccessTokenValid = (Connector as HubSpotConnector).VerifyAccessToken(uxAccessToken.Text);
                        if (isAccessTokenValid)
                        {
                            MarketingConnectorManager connectorManager = new MarketingConnectorManager();
                            // The manager's boolean result picks the success or save-error
                            // message, and base.SaveClick runs only after a successful save.
                            if (connectorManager.SaveConnectorCredentials(currentCredentials))
                            {
                                pStatusMessage.InnerText = LocalizationService.Current.GetString("/episerver/hubspot/admin/savesuccessful");
                                pStatusMessage.Visible = true;
                                pErrorMessage.Visible = false;
                                base.SaveClick();
                            }
                            else
                            {
                                pErrorMessage.InnerText = LocalizationService.Current.GetString("/episerver/hubspot/admin/saveerror");
                                pStatusMessage.Visible = false;
                                pErrorMessage.Visible = true;
                            }
                        }
                        else
                        {
                            pErrorMessage.Visible = true;
                            pErrorMessage.InnerText = LocalizationService.Current.GetString("/episerver/hubspot/admin/errorauthenticating");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception from verification or saving puts its raw message text into the
                    // error element.
                    pErrorMessage.Visible = true;
                    pErrorMessage.InnerText = ex.Message;
                }
            }
        }

        /// <summary>
        /// Enable/Disable the form
        /// </summary>
        /// <param name="enabled"></param>
        public override void EnableForm(bool enabled)
        {
            // Only the name and token inputs are toggled; the labels and messages stay as they
            // are.
            uxConnectorName.Enabled = enabled;
            uxAccessToken.Enabled = enabled;
        }

        /// <summary>
        /// Name of the control description in the aspx.
        /// </summary>
        protected HtmlGenericControl controlDescription;
        protected Label lblConnectorName;
        protected Label uxConnectorNameRequired;
        protected Label lblaccesstoken;
        protected TextBox uxAccessToken;
        protected Label accesstokenrequired;

        /// <summary>
        /// The setData method is used to get and display information from
        /// the ConnectorCredentials which are stored for use.
        /// </summary>
        /// <param name="connector"></param>
        private void SetData(HubSpotConnector connector)
        {
            MarketingConnectorManager connectorManager = new MarketingConnectorManager();
            // An empty instance id skips the lookup, so currentCredentials keeps whatever value
            // it already had and the new-connector description may be shown.
            if (connector.InstanceId != Guid.Empty)
            {
                currentCredentials = connectorManager.GetConnectorCredentials(connector.Id.ToString(),
                        connector.InstanceId.ToString());
            }

            if (currentCredentials != null)
            {
                // On postback the typed value is kept unless it is blank or equal to the stored
                // value, in which case the stored value is written back; for example, a cleared
                // token box is refilled with the saved token.
                if (IsPostBack)
                {
                    //Don't allow updating to an empty value
                    if (String.IsNullOrWhiteSpace(uxConnectorName.Text) || uxConnectorName.Text == connector.Name)
                    {
                        uxConnectorName.Text = connector.Name;
                    }

                    if (String.IsNullOrWhiteSpace(uxAccessToken.Text) ||
                        uxAccessToken.Text == currentCredentials.CredentialFields[accessToken].ToString())
                    {
                        uxAccessToken.Text = currentCredentials.CredentialFields[accessToken].ToString();
                    }

                    //Get the control description correct
                    if (!String.IsNullOrWhiteSpace(uxConnectorName.Text))
                    {
                        controlDescription.InnerText = LocalizationService.Current.GetString(
                            "/episerver/hubspot/admin/controldescription") + " " + uxConnectorName.Text;
                    }
                    else
                    {
                        controlDescription.InnerText = LocalizationService.Current.GetString(
                            "/episerver/hubspot/admin/controldescription") + " " + connector.Name;
                    }
                }
                else
                {
                    // On first load, the stored name and token are copied into the boxes, and the
                    // description shows the stored name.
                    uxConnectorName.Text = currentCredentials.ConnectorName;
                    uxAccessToken.Text = currentCredentials.CredentialFields[accessToken].ToString();
                    controlDescription.InnerText = LocalizationService.Current.GetString(
                            "/episerver/hubspot/admin/controldescription") + " " + currentCredentials.ConnectorName;
                }
            }
            else
            {
                // With no stored credentials, the generic new-connector description is shown
                // instead of a name.
                controlDescription.InnerText = LocalizationService.Current.GetString(
                        "/episerver/hubspot/admin/newcontroldescription");
            }

            // The token label is set on every pass, whichever branch ran above.
            lblaccesstoken.Text = LocalizationService.Current.GetString("/episerver/hubspot/admin/lblaccesstoken");
        }

        /// <summary>
        /// Determines whether the form has valid fields.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance has valid fields; otherwise, <c>false</c>.
        /// </returns>
        private bool HasValidFields()
        {
            bool isValid = true;
            string reqText = LocalizationService.Current.GetString("/EPiServer/marketing/connectors/common/required");
            // A blank field gets "* " followed by the localized required text, while a filled
            // field is reset below to a bare asterisk, so old warnings clear on each check.
            string initText = "* " + reqText;
            uxConnectorNameRequired.Text = "*";
            accesstokenrequired.Text = "*";

            if (String.IsNullOrWhiteSpace(uxConnectorName.Text.Trim()))
            {
                uxConnectorNameRequired.Text = initText;
                isValid = false;
            }

            if (String.IsNullOrWhiteSpace(uxAccessToken.Text.Trim()))
            {
                accesstokenrequired.Text = initText;
                isValid = false;
            }

            string tooltipMessage = null;
            // The name check receives isValid by reference so its outcome folds into the result,
            // and on failure its message replaces the name marker, overriding any required text
            // set above.
            if (!IsConnectorNameValid(uxConnectorName.Text, ref isValid, ref tooltipMessage))
            {
                uxConnectorNameRequired.Text = tooltipMessage;
            }

            return isValid;
        }

        /// <summary>
        /// Checks if the credential fields loaded were changed by the user. This is used
        /// to determine if a save should be preformed.
        /// </summary>
        /// <returns>
        ///   True in the case that the credentials were modified otherwise false.
        /// </returns>
        private bool IsCurrentCredentialsModified()
        {
            // Compares only the token. In SaveClick this runs only when IsNewCredentials was false
            // with a non-blank token, which HasValidFields guarantees, so currentCredentials is
            // non-null here.
            return currentCredentials.CredentialFields[accessToken].ToString() != uxAccessToken.Text;
        }

        /// <summary>
        /// Checks to see if these are new credentials entered in the control or not.
        /// </summary>
        /// <returns></returns>
        private bool IsNewCredentials()
        {
            // A blank token never counts as new, but HasValidFields already rejects such a token
            // before SaveClick calls this.
            return currentCredentials == null && !String.IsNullOrWhiteSpace(uxAccessToken.Text);
        }
    }
}
