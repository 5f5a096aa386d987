/*
 * Stand-in for the marketing-connector framework's settings-form parts (the host): the base model
 * and controller of a connector's form, and the filter that checks the antiforgery token on a post.
 */
using EPiServer.Framework.Localization;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Episerver.Marketing.Connector.Internal
{
    public class BaseConnectorModel
    {
        public Guid ConnectorId { get; set; }
        public Guid ConnectorInstanceId { get; set; }
        public string ConnectorName { get; set; }
    }

    public abstract class BaseConnectorFormController : Controller
    {
        protected readonly IMarketingConnectorManager _marketingConnectorManager;
        protected readonly LocalizationService _localizationService;

        protected BaseConnectorFormController(IMarketingConnectorManager marketingConnectorManager, LocalizationService localizationService)
        {
            _marketingConnectorManager = marketingConnectorManager;
            _localizationService = localizationService;
        }

        public abstract IActionResult GetConnectorForm(Guid connectorId, Guid instanceId = default(Guid));

        /// <summary>
        /// The saved credentials of the instance, or null when there are none.
        /// </summary>
        protected ConnectorCredentials GetConnectorCredentials(Guid connectorId, Guid instanceId)
        {
            return _marketingConnectorManager.GetActiveConnectorCredentials(connectorId).GetValueOrDefault(instanceId);
        }

        /// <summary>
        /// Refuses a name that another saved instance of the same connector already uses.
        /// </summary>
        protected bool IsConnectorNameValid(ConnectorCredentials credentials, ref string message)
        {
            var used = _marketingConnectorManager.GetActiveConnectorCredentials(credentials.ConnectorId).Values
                .Any(c => c.ConnectorInstanceId != credentials.ConnectorInstanceId &&
                          string.Equals(c.ConnectorName?.Trim(), credentials.ConnectorName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (used)
            {
                message = _localizationService.GetString("/episerver/marketing/connectors/common/nameinuse");
            }
            return !used;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ValidateAntiForgeryReleaseTokenAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            // The check passes by itself for GET, HEAD, OPTIONS and TRACE.
            var antiforgery = context.HttpContext.RequestServices.GetRequiredService<IAntiforgery>();
            if (!await antiforgery.IsRequestValidAsync(context.HttpContext))
            {
                context.Result = new AntiforgeryValidationFailedResult();
            }
        }
    }
}
