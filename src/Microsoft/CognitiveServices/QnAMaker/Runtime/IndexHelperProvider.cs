using Microsoft.CognitiveServices.QnAMaker.Runtime.Secrets;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Gives the index client of the configured search service.
    /// </summary>
    public class IndexHelperProvider
    {
        private readonly AzureSearchIndexer azureSearchIndexer;

        public IndexHelperProvider(RuntimeSettings runtimeSettings, SecretProvider secretProvider, AzureTableStorage azureTableStorage)
        {
            this.azureSearchIndexer = new AzureSearchIndexer();
        }

        public AzureSearchIndexer GetAzureSearchIndexer()
        {
            return this.azureSearchIndexer;
        }
    }
}
