namespace QnAMakerRuntimeWebApiCore.Filters
{
    using System.Linq;
    using System.Net;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Filters;
    using Microsoft.CognitiveServices.QnAMaker.Runtime;
    using Microsoft.Extensions.Configuration;
    using Microsoft.QnAMaker.Common.Constants.Enums;
    using Microsoft.QnAMaker.Common.Interfaces;
    using Microsoft.QnAMaker.Common.Models.Error;
    using Microsoft.QnAMaker.Common.Utilities;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Serialization;

    /// <summary>
    /// Filter to authorize the incoming request.
    /// Unauthorized request just won't be served.
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.Mvc.Filters.IActionFilter" />
    public class EPAuthorizationFilter : IActionFilter
    {
        /// <summary>
        /// Startup registers this filter globally by type, so both dependencies are resolved from
        /// DI for each use.
        /// </summary>
        private IConfiguration configuration;
        private ITelemetryClient telemetryClient;

        /// <summary>
        /// Initializes a new instance of the <see cref="EPAuthorizationFilter"/> class.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        public EPAuthorizationFilter(IConfiguration configuration, ITelemetryClient telemetryClient)
        {
            this.configuration = configuration;
            this.telemetryClient = telemetryClient;
        }

        /// <summary>
        /// Called after the action executes, before the action result.
        /// </summary>
        /// <param name="context">The action executed context.</param>
        public void OnActionExecuted(ActionExecutedContext context)
        {
        }

        /// <summary>
        /// Called before the action executes, after model binding is complete.
        /// </summary>
        /// <param name="actionContext">The action executing context.</param>
        /// <exception cref="System.ArgumentNullException">actionContext</exception>
        public void OnActionExecuting(ActionExecutingContext actionContext)
        {
            actionContext.ThrowIfNull(nameof(actionContext));

            // Only an EPAuthorizeAttribute placed directly on the controller class (inherit:
            // false) or on the action's endpoint metadata counts. The match is on the exact type,
            // so a subclass of the attribute is ignored.
            var mustBeAuthorized = actionContext.Controller.GetType().GetCustomAttributes(false).Any(x => x.GetType() == typeof(EPAuthorizeAttribute))
                || actionContext.ActionDescriptor.EndpointMetadata.Any(x => x.GetType() == typeof(EPAuthorizeAttribute));
            if (mustBeAuthorized)
            {
                // A missing HttpContext or Request yields null headers, which IsRequestAuthorized
                // treats as unauthorized.
                bool authorized = IsRequestAuthorized(actionContext.HttpContext?.Request?.Headers);
                if (!authorized)
                {
                    // Setting 401 error.
                    var jsonSerializerSettings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        ContractResolver = new CamelCasePropertyNamesContractResolver(),
                        Formatting = Formatting.Indented,
                    };
                    jsonSerializerSettings.Converters.Add(new StringEnumConverter());

                    // Setting Result short-circuits the action. The body uses camelCase, omits
                    // nulls and writes enum names as strings, matching the global settings in
                    // Startup.
                    actionContext.Result = new JsonResult(
                        new RuntimeErrorResponse(new RuntimeError(RuntimeErrorCode.Unauthorized, "Authorization Failed")),
                        jsonSerializerSettings)
                    {
                        StatusCode = (int)HttpStatusCode.Unauthorized,
                    };
                }
            }
        }

        /// <summary>
        /// Determines whether is request authorized
        /// </summary>
        /// <param name="headers">The request headers.</param>
        /// <returns>true if request is authorized, false otherwise.</returns>
        private bool IsRequestAuthorized(IHeaderDictionary headers)
        {
            // A missing or unparsable value parses as false, so the key check applies unless the
            // setting reads "true" in any letter case. In multi-tenant mode every request passes.
            bool.TryParse(this.configuration[SettingsKeys.IsMultiTenant], out var isMultiTenant);
            if (isMultiTenant)
            {
                // if the container is in multi-tenent mode, return true
                return true;
            }

            if (headers == null || !headers.TryGetValue("Authorization", out var authValue) || authValue.Count == 0)
            {
                return false;
            }

            // Only the first Authorization value is used. It is lowercased, so the prefix check
            // ignores case; the stored keys are also compared ignoring case.
            var authHeader = authValue[0].ToLower();

            // Parse value
            if (authHeader.StartsWith("endpointkey"))
            {
                // 11 is the length of "endpointkey". For example, "EndpointKey abc" becomes " abc"
                // and then "abc" after Trim. A header without the prefix is taken as the key
                // itself.
                authHeader = authHeader.Substring(11); // "endpointkey".Length
            }

            // Check authenticity
            var endpointKey = authHeader.Trim();
            endpointKey.ThrowIfNull(nameof(endpointKey));

            // Get the keys
            var epKeyManager = new EpKeysManager(this.configuration, this.telemetryClient);
            // The keys are fetched on every authorized request, with no request context.
            var endpointKeys = epKeyManager.GetEndpointKeys(null);

            // Either the primary or the secondary key is accepted, compared without regard to
            // case.
            return endpointKey.Equals(endpointKeys.PrimaryEndpointKey, System.StringComparison.InvariantCultureIgnoreCase)
                || endpointKey.Equals(endpointKeys.SecondaryEndpointKey, System.StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
