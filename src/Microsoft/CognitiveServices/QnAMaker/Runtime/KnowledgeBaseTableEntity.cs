using Microsoft.Azure.Cosmos.Table;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// A knowledge base record: partition key the Apim-Subscription-Id, row key the kbId.
    /// </summary>
    public class KnowledgeBaseTableEntity : TableEntity
    {
    }
}
