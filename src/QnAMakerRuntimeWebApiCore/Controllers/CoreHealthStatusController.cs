/*
 * Reports the runtime's health and exposes a few operational endpoints: key lookup through managed
 * identity, reading a named secret, and forwarding log properties to telemetry. The health check
 * calls TryInitRuntime, which warms up the shared runtime storage. Any exception from that warm-up
 * is returned as text inside a normal 200 response rather than failing the request. The optional
 * secrets store comes from dependency injection; Startup registers one only in multi-tenant mode.
 * Without it, the key lookup action returns an empty response.
 */
namespace QnAMakerRuntimeWebApiCore.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Configuration;
    using Microsoft.QnAMaker.Common.Helpers;
    using Microsoft.QnAMaker.Common.Interfaces;
    using Microsoft.QnAMaker.Common.ManagedIdentity;
    using Microsoft.QnAMaker.Common.Models.DTOs;
    using Microsoft.QnAMaker.Common.Utilities;
    using Microsoft.QnAMakerRuntimeWebApi.Handler;
    using Microsoft.QnAMakerRuntimeWebApi.Services;
    using QnAMakerRuntimeWebApiCore.Filters;

    /// <summary>
    /// Provides ability to check for Runtime Health Status
    /// </summary>
    public class CoreHealthStatusController : ControllerBase
    {
        /// <summary>
        /// Injected dependencies kept for the lifetime of the controller instance; configuration
        /// supplies both build metadata and managed identity endpoint settings.
        /// </summary>
        private IConfiguration configuration;
        private ITelemetryClient telemetryClient;
        private ISecretsStore secretsStore;

        /// <summary>
        /// Initializes a new instance of the <see cref="CoreHealthStatusController" /> class.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="telemetryClient">The trace telemetry logger.</param>
        /// <param name="secretsStore">The Secret Store.</param>
        public CoreHealthStatusController(IConfiguration configuration, ITelemetryClient telemetryClient, ISecretsStore secretsStore = null)
        {
            this.configuration = configuration;
            this.telemetryClient = telemetryClient;
            // When no ISecretsStore is registered, the field keeps its default null, and
            // GetAzKeyUsingManagedIdentity relies on that to skip the lookup.
            if (secretsStore != null)
            {
                this.secretsStore = secretsStore;
            }
        }

        /// <summary>
        /// API Control to provide Runtime Health Status
        /// </summary>
        /// <returns>a JSON response with runtime health status</returns>
        [HttpGet]
        [Route("healthstatus")]
        [Route("corehealthstatus")]
        public ActionResult HealthStatusCheck()
        {
            var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            // Warm-up runs on every health call, so a probe also works as a retry of storage
            // initialisation; an empty string means it succeeded.
            var initException = this.TryInitRuntime();
            var buildNumber = this.configuration["BuildNumber"];
            // Blank or whitespace values become null so that the Newtonsoft
            // NullValueHandling.Ignore setting from Startup drops the field from the JSON instead
            // of emitting an empty string.
            if (string.IsNullOrWhiteSpace(buildNumber))
            {
                buildNumber = null;
            }

            var status = new CoreHealthStatus
            {
                ProcessId = currentProcess.Id,
                RuntimeVersion = "5.53.0",
                StartupTime = Startup.StartupTime,
                InitException = initException,
                BuildNumber = buildNumber,
            };

            // The status code is always 200; callers must inspect InitException to tell a failed
            // warm-up from a healthy one.
            return this.StatusCode(StatusCodes.Status200OK, status);
        }

        /// <summary>
        /// Gets the linked azure search key using managed identity flow.
        /// </summary>
        /// <param name="managedIdentityRequest">The request for managed identity.</param>
        /// <returns>The search key.</returns>
        [HttpPost]
        [Route("getLinkedAzureSearchKey")]
        [EPAuthorize]
        public async Task<ActionResult> GetAzKeyUsingManagedIdentity([FromBody] ManagedIdentityRequestDTO managedIdentityRequest)
        {
            // Starts as an empty DTO so the action still returns 200 with an empty body when no
            // secrets store is available.
            ManagedIdentityResponseDTO response = new ManagedIdentityResponseDTO();

            if (this.secretsStore != null)
            {
                // Each configuration value is passed as read, so a missing key reaches the handler
                // as null.
                var identityHandler = new ManagedIdentityHandler(
                    this.telemetryClient,
                    this.secretsStore,
                    this.configuration["MIArmAudienceEndpoint"],
                    this.configuration["MIAuthContextEndpoint"],
                    this.configuration["MIAzureEndpoint"],
                    this.configuration["MICongnitiveServiceEndpoint"],
                    this.configuration["MIApiKeySecretName"]);

                response = await identityHandler.GetKeyUsingManagedIdentity(managedIdentityRequest.CsId, managedIdentityRequest.ResourceIdUri);
            }

            return this.StatusCode(StatusCodes.Status200OK, response);
        }

        /// <summary>
        /// Builds its own Key Vault store from configuration on each call, independent of the
        /// injected secretsStore field, and returns the raw secret value for the route's
        /// secretName.
        /// </summary>
        [HttpGet]
        [Route("getManagedCert/{secretName}")]
        [EPAuthorize]
        public ActionResult GetManagedCertificate(string secretName)
        {
            var keyvault = new KeyVaultSecretsStore(this.configuration, useCertificateAuth: false);

            // The async read is run on the thread pool and blocked on with Result, so a failure
            // surfaces as an AggregateException wrapping the original error.
            var secret = Task.Run(async () =>
            {
                return await keyvault.GetSecretValueAsync(secretName).ConfigureAwait(false);
            }).Result;

            return this.StatusCode(StatusCodes.Status200OK, secret);
        }

        [HttpPost]
        [Route("logData")]
        public ActionResult LogData([FromBody] Dictionary<string, string> properties)
        {
            // The request body becomes the event's property bag under a fixed event name; keys and
            // values are passed through unchanged.
            this.telemetryClient.TrackEvent("AzureMonitorTrace", properties);
            return this.Ok("Logged");
        }

        /// <summary>
        /// Converts initialisation failures into a string so the health endpoint can report them
        /// without throwing.
        /// </summary>
        private string TryInitRuntime()
        {
            try
            {
                var runtimeServices = RuntimeServices.GetInstance(this.configuration, this.telemetryClient);
                runtimeServices.WarmupStorage();
            }
            catch (Exception ex)
            {
                // ToString includes the exception type, message and stack trace, and all of this
                // ends up in the health response.
                return ex.ToString();
            }

            return string.Empty;
        }
    }
}
