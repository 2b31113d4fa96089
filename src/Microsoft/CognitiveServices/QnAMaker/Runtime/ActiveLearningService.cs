namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Keeps the train feedback until the clustering pass takes it.
    /// </summary>
    public class ActiveLearningService
    {
        private readonly RuntimeSettings runtimeSettings;
        private readonly IndexHelperProvider indexHelperProvider;

        public ActiveLearningService(RuntimeSettings runtimeSettings, IndexHelperProvider indexHelperProvider)
        {
            this.runtimeSettings = runtimeSettings;
            this.indexHelperProvider = indexHelperProvider;
        }
    }
}
