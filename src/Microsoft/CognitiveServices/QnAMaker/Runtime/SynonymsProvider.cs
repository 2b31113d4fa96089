using Microsoft.QnAMaker.Common.Interfaces;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Multi-tenant synonyms over table storage.
    /// </summary>
    public class SynonymsProvider
    {
        private readonly ITelemetryClient telemetryClient;
        private readonly StorageManager storageManager;

        public SynonymsProvider(ITelemetryClient telemetryClient, string defaultLanguageAlterationsUri, StorageManager storageManager)
        {
            this.telemetryClient = telemetryClient;
            this.storageManager = storageManager;
        }
    }
}
