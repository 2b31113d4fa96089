/*
 * Connects once, in the constructor, to the search service named in RuntimeSettings, using the
 * admin key from SecretProvider. Every caller then gets the same AzureSearchIndexer.
 */
using Microsoft.Azure.Search.StandIn;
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
            // The configured maximum index count goes to the client; AzureSearchIndexer turns the
            // client's quota exception into IndexQuotaExceededException.
            var searchService = SearchServiceClient.Connect(runtimeSettings.AzureSearchName, secretProvider.AzureSearchAdminKey, runtimeSettings.AzureSearchMaxIndexes);
            this.azureSearchIndexer = new AzureSearchIndexer(searchService);
        }

        public AzureSearchIndexer GetAzureSearchIndexer()
        {
            return this.azureSearchIndexer;
        }
    }
}
