using Microsoft.QnAMaker.Common.Constants.Enums;
using Microsoft.QnAMaker.Common.Models.Request;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// What one request works with: the caller's details, the search index client and, in
    /// multi-tenant mode, the caller's stored knowledge base record and synonyms.
    /// </summary>
    public class QnaRequestContext
    {
        public ContextInfo ContextInfo { get; set; }

        public MultipleLanguagesState MultipleLanguagesState { get; set; } = MultipleLanguagesState.Disabled;

        public AzureSearchIndexer QnaIndexClient { get; set; }

        /// <summary>
        /// The same client as QnaIndexClient.
        /// </summary>
        public AzureSearchIndexer IndexHelper => this.QnaIndexClient;

        /// <summary>
        /// The test index namespace, when multiple test indexes are on.
        /// </summary>
        public string TestKbNamespace { get; set; }

        public KnowledgeBaseTableEntity KnowledgeBaseTableEntity { get; set; }

        public SynonymTableEntity SynonymsTableEntity { get; set; }

        public long ContextSettingLatencyInMs { get; set; }

        /// <summary>
        /// The caller's cognitive service id: its Apim-Subscription-Id.
        /// </summary>
        public string CSId => this.ContextInfo?.SubscriptionId;
    }
}
