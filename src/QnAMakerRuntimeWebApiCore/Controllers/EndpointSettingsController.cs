/*
 * Reads and updates the runtime's endpoint settings and exposes the effective app configuration.
 * The two settings actions go through the EndpointSettingsManager held by the shared
 * RuntimeServices instance. The app-config action builds its dictionary fresh from IConfiguration
 * with SettingsManager, which Startup also uses to derive RuntimeSettings. The class-level
 * EPAuthorize marker makes every action subject to the endpoint-key check in
 * EPAuthorizationFilter. Storage failures are mapped to 500 with a StorageConnectionFailure error,
 * while successful calls return 200.
 */
namespace QnAMakerRuntimeWebApiCore.Controllers
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.CognitiveServices.QnAMaker.Runtime;
    using Microsoft.Extensions.Configuration;
    using Microsoft.QnAMaker.Common.Constants.Enums;
    using Microsoft.QnAMaker.Common.Interfaces;
    using Microsoft.QnAMaker.Common.Models.DTOs;
    using Microsoft.QnAMaker.Common.Models.Error;
    using Microsoft.QnAMaker.Common.Utilities;
    using Microsoft.QnAMakerRuntimeWebApi;
    using Microsoft.QnAMakerRuntimeWebApi.Services;
    using QnAMakerRuntimeWebApi;
    using QnAMakerRuntimeWebApiCore.Filters;
    using IConfiguration = Microsoft.Extensions.Configuration.IConfiguration;

    /// <summary>
    /// Provides the ability to CRUD for endpoint settings
    /// </summary>
    [EPAuthorize]
    public class EndpointSettingsController : QnAMakerBaseController
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EndpointSettingsController" /> class.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="telemetryClient">The trace telemetry logger.</param>
        public EndpointSettingsController(IConfiguration configuration, ITelemetryClient telemetryClient) : base(configuration, telemetryClient)
        {
        }

        /// <summary>
        /// Updates the endpoint settings.
        /// </summary>
        /// <param name="endpointSettings">The endpoint settings to update.</param>
        /// <returns>Endpoint seeting DTO.</returns>
        [HttpPatch]
        [Route("endpointsettings")]
        public async Task<ActionResult> UpdateEndpointSettings([FromBody] EndpointSettingsDTO endpointSettings)
        {
            // RuntimeServices is obtained first because it owns the settings manager, so both
            // actions work on the same manager instance that GetInstance hands out.
            RuntimeServices runtimeServices = RuntimeServices.GetInstance(this.Configuration, this.telemetryClient);
            var qnaRequestContext = await this.GetQnaRequestContext();
            EndpointSettingsManager epManager = runtimeServices.EndpointSettingsManager;

            // The null check comes after the request context is awaited, so for a missing body the
            // context lookup still runs before the request is rejected.
            endpointSettings.ThrowIfNull(nameof(endpointSettings));

            // The request context is passed along with the patch; the boolean result is the only
            // signal used to choose between 200 and 500.
            bool success = epManager.UpdateEndpointSettings(endpointSettings, qnaRequestContext);

            if (success)
            {
                return this.StatusCode(StatusCodes.Status200OK, "Successfully updated endpoint settings");
            }

            return this.StatusCode(
                StatusCodes.Status500InternalServerError,
                new RuntimeErrorResponse(RuntimeErrorCode.StorageConnectionFailure, "Could not update endpoint settings"));
        }

        /// <summary>
        /// Gets the endpointsettings.
        /// </summary>
        /// <returns>Endpoint seeting DTO.</returns>
        [HttpGet]
        [Route("endpointsettings")]
        public ActionResult GetEndpointSettings()
        {
            RuntimeServices runtimeServices = RuntimeServices.GetInstance(this.Configuration, this.telemetryClient);
            EndpointSettingsManager settingsManager = runtimeServices.EndpointSettingsManager;
            // No request context is needed for reading, so this action stays synchronous.
            EndpointSettingsDTO endpointSettings = settingsManager.GetEndpointSettings();

            // A null DTO is treated as a storage failure and returned as 500.
            if (endpointSettings != null)
            {
                return this.StatusCode(StatusCodes.Status200OK, endpointSettings);
            }

            return this.StatusCode(
                StatusCodes.Status500InternalServerError,
                new RuntimeErrorResponse(RuntimeErrorCode.StorageConnectionFailure, "Could not get endpoint settings"));
        }

        /// <summary>
        /// Get the app configuration(from launch.json + appsettings.json) at the time Runtime was started.
        /// </summary>
        /// <returns>Dictionary of settings.</returns>
        [HttpGet]
        [Route("endpointappconfig")]
        [Route("appconfig")]
        public ActionResult GetEndpointAppConfig()
        {
            // Returns the settings dictionary as derived from the current IConfiguration.
            // Dictionary keys keep their original casing because Startup turns off dictionary-key
            // processing in the MVC serializer.
            var settings = new SettingsManager().GetSettings(this.Configuration);

            return this.StatusCode(StatusCodes.Status200OK, settings);
        }
    }
}
