using Microsoft.QnAMaker.Common.Interfaces;
using Microsoft.QnAMaker.Common.Services;
using Microsoft.QnaMaker.Common.Runtime;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Runs the active learning clustering pass at once and then on its period: the loaded
    /// RuntimeConfig.ActiveLearning interval, else 30 minutes.
    /// </summary>
    public class ActiveLearningClusteringServiceHandler
    {
        private const int DefaultClusteringIntervalInMinutes = 30;
        private const int FailurePeriodInMinutes = 5;
        private readonly SchedulerService schedulerService;

        public ActiveLearningClusteringServiceHandler(ITelemetryClient telemetryClient, ActiveLearningService activeLearningService, RuntimeSettings runtimeSettings)
        {
            var interval = RuntimeConfig.ActiveLearning?.ClusteringIntervalInMinutes > 0 ? RuntimeConfig.ActiveLearning.ClusteringIntervalInMinutes : DefaultClusteringIntervalInMinutes;
            this.schedulerService = new SchedulerService(activeLearningService.ClusterFeedback, telemetryClient, interval, FailurePeriodInMinutes);
        }
    }
}
