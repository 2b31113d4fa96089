using Microsoft.Azure.Cosmos.Table;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// The synonyms of a subscription's knowledge base, encrypted: partition key the
    /// Apim-Subscription-Id, row key the kbId (empty for the subscription's own synonyms).
    /// </summary>
    public class SynonymTableEntity : TableEntity
    {
        public SynonymTableEntity()
        {
        }

        public SynonymTableEntity(string subscriptionId, string kbId) : base(subscriptionId, kbId)
        {
        }

        public string EncryptedSynonyms { get; set; }
    }
}
