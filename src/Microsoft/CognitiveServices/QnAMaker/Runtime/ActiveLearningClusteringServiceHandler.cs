using Microsoft.QnAMaker.Common.Interfaces;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Runs the active learning clustering pass on a schedule.
    /// </summary>
    public class ActiveLearningClusteringServiceHandler
    {
        private readonly ITelemetryClient telemetryClient;
        private readonly ActiveLearningService activeLearningService;
        private readonly RuntimeSettings runtimeSettings;

        public ActiveLearningClusteringServiceHandler(ITelemetryClient telemetryClient, ActiveLearningService activeLearningService, RuntimeSettings runtimeSettings)
        {
            this.telemetryClient = telemetryClient;
            this.activeLearningService = activeLearningService;
            this.runtimeSettings = runtimeSettings;
        }
    }
}
