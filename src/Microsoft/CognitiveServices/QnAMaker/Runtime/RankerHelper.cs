using Microsoft.QnAMaker.Common.Interfaces;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Scores answer candidates against a question.
    /// </summary>
    public class RankerHelper
    {
        private readonly string configFilesPath;
        private readonly ITelemetryClient telemetryClient;

        public RankerHelper(string configFilesPath, string configFilesPathOld, string computerName, bool isMultiTenant, StorageManager storageManager, ITelemetryClient telemetryClient)
        {
            this.configFilesPath = configFilesPath;
            this.telemetryClient = telemetryClient;
        }
    }
}
