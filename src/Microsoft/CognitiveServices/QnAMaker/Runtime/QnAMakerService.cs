using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Events;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Secrets;
using Microsoft.QnAMaker.Common.Constants.Enums;
using Microsoft.QnAMaker.Common.Interfaces;
using Microsoft.QnAMaker.Common.Models.DTOs;
using Microsoft.QnAMaker.Common.Models.Prebuilt;
using Microsoft.QnAMaker.Common.Models.Runtime.DTOs;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// The knowledge base jobs: create, update, publish, delete, download, answers, feedback,
    /// synonyms, rankers and term counts.
    /// </summary>
    public class QnAMakerService
    {
        private readonly IndexHelperProvider indexHelperProvider;

        public QnAMakerService(
            IndexHelperProvider indexHelperProvider,
            RankerHelper rankerHelper,
            ITelemetryClient telemetryClient,
            string defaultAnswer,
            EventManager eventManager,
            EndpointSettingsManager endpointSettingsManager,
            ActiveLearningService activeLearningService,
            Action<bool, MultipleLanguagesState> refreshRuntimeLanguage,
            RuntimeSettings runtimeSettings,
            AzureTableStorage azureTableStorage,
            SynonymsProvider synonymsProvider,
            SecretProvider secretProvider)
        {
            this.indexHelperProvider = indexHelperProvider;
            this.RuntimeSettings = runtimeSettings;
        }

        public RuntimeSettings RuntimeSettings { get; }

        public Task<AzureSearchIndexer> GetIndexClient(QnaRequestContext qnaRequestContext)
        {
            return Task.FromResult(this.indexHelperProvider.GetAzureSearchIndexer());
        }

        public Task<bool> CreateKb(string kbId, CreateKbRuntimeInput input, QnaRequestContext qnaRequestContext) => throw NotYet();

        public Task<bool> UpdateKb(string kbId, UpdateKbRuntimeInput input, QnaRequestContext qnaRequestContext) => throw NotYet();

        public Task<bool> PublishKb(string kbId, QnaRequestContext qnaRequestContext) => throw NotYet();

        public Task<bool> DeleteKb(string kbId, string state, QnaRequestContext qnaRequestContext) => throw NotYet();

        public Task<QnADocumentsDTO> DownloadKb(string kbId, string state, QnaRequestContext qnaRequestContext, string source, string changedSince, bool includeUnstructured) => throw NotYet();

        public Task<QnASearchResultList> GenerateAnswer(string kbId, QueryDTO query, QnaRequestContext qnaRequestContext) => throw NotYet();

        public Task<QnASearchResultList> PrebuiltGenerateAnswer(PrebuiltQuery prebuiltQuery) => throw NotYet();

        public Task<bool> UpdateFeedbackRecords(string kbId, FeedbackRecordsDTO feedbackRecords, QnaRequestContext qnaRequestContext) => throw NotYet();

        public Task<SynonymsDTO> DownloadSynonyms(QnaRequestContext qnaRequestContext, string kbId) => throw NotYet();

        public Task<ReplaceSynonymsOutput> ReplaceSynonyms(List<AlterationsDTO> synonyms, QnaRequestContext qnaRequestContext, string kbId) => throw NotYet();

        public Task UpdateRankerAsync(string csId, string key, string rankerFileUri) => throw NotYet();

        public DebugTermCountResponse GetDebugTermCountResponse() => throw NotYet();

        public Task<bool> ForceTermCountRefreshAsync(ForceTermCountRefreshDTO refreshDTO) => throw NotYet();

        public Task AddCmekForTests(string testKbNamespace, string keyUrl, string csId) => throw NotYet();

        public Task CallIntegrationTestHooks(IntegrationTestHooksDTO integrationTestHooksDTO) => throw NotYet();

        private static Exception NotYet() => new NotImplementedException("Issue 3: knowledge bases and answers.");
    }
}
