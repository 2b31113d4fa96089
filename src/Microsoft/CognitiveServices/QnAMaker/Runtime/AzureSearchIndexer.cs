using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Models;
using Microsoft.QnAMaker.Common.Constants.Enums;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Client of the search service's indexes: the shared test index and one prod index per
    /// published knowledge base.
    /// </summary>
    public class AzureSearchIndexer
    {
        public Language GetTestIndexLanguage(string testKbNamespace, MultipleLanguagesState multipleLanguagesState)
        {
            return this.GetTestIndexLanguage(testKbNamespace, null, multipleLanguagesState);
        }

        public Language GetTestIndexLanguage(string testKbNamespace, string kbId, MultipleLanguagesState multipleLanguagesState)
        {
            return Language.Unspecified;
        }

        public Task<List<AzureSearchQnA>> DownloadKb(string kbId, bool isProd, QnaRequestContext qnaRequestContext, bool includeUnstructured, List<string> selectFields)
        {
            throw new NotImplementedException("Issue 3: knowledge bases (J18 download hook).");
        }
    }
}
