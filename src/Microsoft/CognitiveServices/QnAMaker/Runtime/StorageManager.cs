using System.Threading.Tasks;
using Microsoft.Azure.Cosmos.Table;
using Microsoft.QnAMaker.Common.Models.DTOs;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// The multi-tenant records in table storage: knowledge bases and synonyms per subscription,
    /// endpoint keys per cognitive service.
    /// </summary>
    public class StorageManager
    {
        private const string KnowledgeBasesTable = "KnowledgeBases";
        private const string SynonymsTable = "Synonyms";
        private const string EndpointKeysTable = "EndpointKeys";
        private readonly AzureTableStorage azureTableStorage;

        public StorageManager(AzureTableStorage azureTableStorage)
        {
            this.azureTableStorage = azureTableStorage;
        }

        /// <summary>
        /// Encrypts the stored synonyms; set at startup from the key vault's key.
        /// </summary>
        public static AzureTableClientSideEncryptor ClientSideEncryptor { get; set; }

        /// <summary>
        /// The cognitive service's endpoint keys; null when none are stored.
        /// </summary>
        public async Task<EndpointKeysDTO> GetEndpointkeys(string csId)
        {
            var entity = await this.azureTableStorage.RetrieveAsync<DynamicTableEntity>(EndpointKeysTable, csId, csId);
            return entity == null ? null : new EndpointKeysDTO
            {
                PrimaryEndpointKey = entity.Properties.TryGetValue(nameof(EndpointKeysDTO.PrimaryEndpointKey), out var primary) ? primary.StringValue : null,
                SecondaryEndpointKey = entity.Properties.TryGetValue(nameof(EndpointKeysDTO.SecondaryEndpointKey), out var secondary) ? secondary.StringValue : null,
            };
        }

        /// <summary>
        /// The subscription's record of the knowledge base; null when the subscription holds none.
        /// </summary>
        public Task<KnowledgeBaseTableEntity> GetKnowledgebaseDetails(string subscriptionId, string kbId)
        {
            return this.azureTableStorage.RetrieveAsync<KnowledgeBaseTableEntity>(KnowledgeBasesTable, subscriptionId ?? string.Empty, kbId);
        }

        public Task AddKnowledgebase(string subscriptionId, string kbId)
        {
            return this.azureTableStorage.InsertOrReplaceAsync(KnowledgeBasesTable, new KnowledgeBaseTableEntity(subscriptionId ?? string.Empty, kbId));
        }

        public Task DeleteKnowledgebase(string subscriptionId, string kbId)
        {
            return this.azureTableStorage.DeleteAsync(KnowledgeBasesTable, subscriptionId ?? string.Empty, kbId);
        }

        public Task<SynonymTableEntity> GetSynonyms(string subscriptionId, string kbId)
        {
            return this.azureTableStorage.RetrieveAsync<SynonymTableEntity>(SynonymsTable, subscriptionId ?? string.Empty, kbId ?? string.Empty);
        }

        public Task SaveSynonyms(SynonymTableEntity synonyms)
        {
            return this.azureTableStorage.InsertOrReplaceAsync(SynonymsTable, synonyms);
        }
    }
}
