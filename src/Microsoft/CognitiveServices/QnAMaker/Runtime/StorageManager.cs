using System;
using System.Threading.Tasks;
using Microsoft.QnAMaker.Common.Models.DTOs;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// The multi-tenant records in table storage: knowledge bases and synonyms per subscription,
    /// endpoint keys per cognitive service.
    /// </summary>
    public class StorageManager
    {
        private readonly AzureTableStorage azureTableStorage;

        public StorageManager(AzureTableStorage azureTableStorage)
        {
            this.azureTableStorage = azureTableStorage;
        }

        public static AzureTableClientSideEncryptor ClientSideEncryptor { get; set; }

        public Task<EndpointKeysDTO> GetEndpointkeys(string csId) => throw NotYet();

        public Task<KnowledgeBaseTableEntity> GetKnowledgebaseDetails(string subscriptionId, string kbId) => throw NotYet();

        public Task<SynonymTableEntity> GetSynonyms(string subscriptionId, string kbId) => throw NotYet();

        private static Exception NotYet() => new NotImplementedException("Issue 6: multi-tenant storage.");
    }
}
