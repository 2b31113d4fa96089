using Microsoft.Azure.Cosmos.Table;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// The synonyms of a knowledge base, stored encrypted: partition key the
    /// Apim-Subscription-Id, row key the kbId.
    /// </summary>
    public class SynonymTableEntity : TableEntity
    {
    }
}
