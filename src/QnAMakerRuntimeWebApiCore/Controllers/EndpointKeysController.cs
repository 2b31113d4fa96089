/*
 * Reads and replaces the runtime's primary and secondary endpoint keys. The class-level
 * EPAuthorize marker makes EPAuthorizationFilter check every action here against the currently
 * stored keys, except in multi-tenant mode, where that filter lets all requests through. Both
 * actions create a fresh EpKeysManager from configuration and telemetry. Each maps that manager's
 * outcome, a boolean or a possibly null object, to either 200 or a 500 that carries a
 * StorageConnectionFailure error.
 */
namespace QnAMakerRuntimeWebApiCore.Controllers
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.CognitiveServices.QnAMaker.Runtime;
    using Microsoft.Extensions.Configuration;
    using Microsoft.QnAMaker.Common.Interfaces;
    using Microsoft.QnAMakerRuntimeWebApi.Services;
    using QnAMakerRuntimeWebApiCore.Filters;
    using Microsoft.QnAMaker.Common.Models.DTOs;
    using Microsoft.QnAMaker.Common.Models.Error;
    using Microsoft.QnAMaker.Common.Constants.Enums;

    /// <summary>
    /// Contoller class to handle CRUD on Secret Keys
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.Mvc.Controller" />
    [EPAuthorize]
    public class EndpointKeysController : QnAMakerBaseController
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EndpointKeysController"/> class.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="telemetryClient">The trace telemetry logger.</param>
        public EndpointKeysController(IConfiguration configuration, ITelemetryClient telemetryClient) : base(configuration, telemetryClient)
        {
        }

        /// <summary>
        /// Sets the secret entries
        /// </summary>
        /// <param name="endpointKeys">The secrets.</param>
        /// <returns>SecretsDTO</returns>
        [HttpPut]
        [Route("endpointkeys")]
        public ActionResult SetEndpointKeys([FromBody] EndpointKeysDTO endpointKeys)
        {
            // A new manager is built per request; any state shared between requests lives behind
            // EpKeysManager, not in this controller.
            var epKeyManager = new EpKeysManager(this.Configuration, this.telemetryClient);

            var result = epKeyManager.SetEndpointKeys(endpointKeys);
            // The manager reports only success or failure. Every false result is reported as a
            // storage connection failure, whatever the underlying cause.
            if (result)
            {
                return StatusCode(StatusCodes.Status200OK, "Successfully refreshed endpoint keys");
            }

            return StatusCode(
                StatusCodes.Status500InternalServerError,
                new RuntimeErrorResponse(RuntimeErrorCode.StorageConnectionFailure, "Could not set EndpointKeys"));
        }

        /// <summary>
        /// Get the secret entries which needs to be rotated
        /// </summary>
        /// <returns>SecretsDTO</returns>
        [HttpGet]
        [Route("endpointkeys")]
        public async Task<IActionResult> GetEndpointKeys()
        {
            RuntimeServices runtimeServices = RuntimeServices.GetInstance(this.Configuration, this.telemetryClient);
            var epKeysManager = new EpKeysManager(this.Configuration, this.telemetryClient);
            // The request context comes from QnAMakerBaseController and is passed to the key
            // lookup, unlike the authorization filter, which looks keys up with a null context.
            var qnaRequestContext = await this.GetQnaRequestContext();
            var endpointKeys = epKeysManager.GetEndpointKeys(qnaRequestContext);
            // A null result from the manager is the only failure signal, and it becomes a 500
            // rather than a 404.
            if (endpointKeys != null)
            {
                return StatusCode(StatusCodes.Status200OK, endpointKeys);
            }

            return StatusCode(
                StatusCodes.Status500InternalServerError,
                new RuntimeErrorResponse(RuntimeErrorCode.StorageConnectionFailure, "Could not get EndpointKeys"));
        }
    }
}
