/*
 * Requests the health route through SchedulerService, passing a five-minute period and a
 * one-minute failure period. Each call logs the status code it gets, and a status that is not a
 * success is reported to the scheduler as a failed run.
 */
using System.Net.Http;
using Microsoft.QnAMaker.Common.Interfaces;
using Microsoft.QnAMaker.Common.Services;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Calls the runtime's own health route on its port, at once and then on its period.
    /// </summary>
    public class KeepAliveService
    {
        private const int PeriodInMinutes = 5;
        private const int FailurePeriodInMinutes = 1;
        /// <summary>
        /// One static client serves every instance, so connections are reused instead of a client
        /// being made per call.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        private readonly ITelemetryClient telemetryClient;
        private readonly string healthUrl;
        private readonly SchedulerService schedulerService;

        public KeepAliveService(ITelemetryClient telemetryClient, RuntimeSettings runtimeSettings)
        {
            this.telemetryClient = telemetryClient;
            this.healthUrl = $"http://localhost:{runtimeSettings.RuntimePort}/healthstatus";
            this.schedulerService = new SchedulerService(this.KeepAlive, telemetryClient, PeriodInMinutes, FailurePeriodInMinutes);
        }

        private bool KeepAlive()
        {
            // Blocks the scheduler's thread until the response arrives. A request that throws,
            // such as a refused connection, passes the exception to SchedulerService instead of
            // returning false.
            using var response = Client.GetAsync(this.healthUrl).GetAwaiter().GetResult();
            this.telemetryClient.TrackInfo($"KeepAlive {this.healthUrl}: {(int)response.StatusCode}");
            return response.IsSuccessStatusCode;
        }
    }
}
