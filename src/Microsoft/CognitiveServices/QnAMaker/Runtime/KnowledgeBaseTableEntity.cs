using Microsoft.Azure.Cosmos.Table;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// A subscription's knowledge base: partition key the Apim-Subscription-Id, row key the kbId.
    /// </summary>
    public class KnowledgeBaseTableEntity : TableEntity
    {
        public KnowledgeBaseTableEntity()
        {
        }

        public KnowledgeBaseTableEntity(string subscriptionId, string kbId) : base(subscriptionId, kbId)
        {
        }
    }
}
