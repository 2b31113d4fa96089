using Microsoft.QnAMaker.Common.Models.Runtime.DTOs;

namespace Microsoft.QnAMaker.Common.Models.DTOs
{
    /// <summary>
    /// Body of integrationtesthooks: the first flag set picks the hook.
    /// </summary>
    public class IntegrationTestHooksDTO
    {
        public bool ForceCleanupStaleData { get; set; }

        public bool SetMultiTestIndexState { get; set; }

        public bool MultiTestIndexState { get; set; }

        public bool SetNgramState { get; set; }

        public bool NgramState { get; set; }

        public bool WriteFakeHeartbeat { get; set; }

        public string HeartbeatTimestamp { get; set; }

        public bool GetRuntimeMetrics { get; set; }

        public string CustomerManagedEncryptionKeyUrl { get; set; }

        public string TestKbNamespace { get; set; }

        public bool DownloadAzureSearchQnA { get; set; }

        public string KbId { get; set; }

        public bool IsTest { get; set; }

        public bool ImportLargeKB { get; set; }

        public UpdateKbRuntimeInput UpdateKbDocuments { get; set; }

        /// <summary>
        /// Handed to the service: runs an active learning clustering pass at once.
        /// </summary>
        public bool ForceActiveLearningClustering { get; set; }
    }
}
