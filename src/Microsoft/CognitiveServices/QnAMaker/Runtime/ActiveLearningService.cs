using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Models;
using Microsoft.QnAMaker.Common.Models.DTOs;
using Microsoft.QnaMaker.Common.Runtime;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Keeps the train feedback until a clustering pass groups it per QnA and writes the users'
    /// questions onto that QnA in the test index as suggestions.
    /// </summary>
    public class ActiveLearningService
    {
        private readonly IndexHelperProvider indexHelperProvider;
        private readonly ConcurrentQueue<(string TestKbNamespace, string KbId, FeedbackRecordDTO Record)> feedback = new ConcurrentQueue<(string, string, FeedbackRecordDTO)>();

        public ActiveLearningService(RuntimeSettings runtimeSettings, IndexHelperProvider indexHelperProvider)
        {
            this.indexHelperProvider = indexHelperProvider;
        }

        /// <summary>
        /// Whether the endpoint settings have active learning on.
        /// </summary>
        public bool IsEnabled { get; set; }

        public void AddFeedback(string kbId, string testKbNamespace, IEnumerable<FeedbackRecordDTO> records)
        {
            foreach (var record in records)
            {
                this.feedback.Enqueue((testKbNamespace, kbId, record));
            }
        }

        /// <summary>
        /// With active learning on, takes the feedback kept so far and adds each QnA's distinct
        /// user questions (at most RuntimeConfig.ActiveLearning.MaxNumberOfQueriesInCluster when
        /// set) to its suggestions.
        /// </summary>
        public bool ClusterFeedback()
        {
            if (!this.IsEnabled)
            {
                return true;
            }

            var taken = new List<(string TestKbNamespace, string KbId, FeedbackRecordDTO Record)>();
            while (this.feedback.TryDequeue(out var item))
            {
                taken.Add(item);
            }

            var maxQuestions = RuntimeConfig.ActiveLearning?.MaxNumberOfQueriesInCluster > 0 ? RuntimeConfig.ActiveLearning.MaxNumberOfQueriesInCluster : int.MaxValue;
            foreach (var testIndex in taken.Where(f => !string.IsNullOrWhiteSpace(f.Record?.UserQuestion)).GroupBy(f => f.TestKbNamespace))
            {
                var questionsById = testIndex
                    .GroupBy(f => AzureSearchQnA.DocumentId(f.KbId, f.Record.QnaId))
                    .ToDictionary(
                        qna => qna.Key,
                        qna => qna.Select(f => f.Record.UserQuestion.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(maxQuestions).ToList());
                this.indexHelperProvider.GetAzureSearchIndexer().AddAlternateQuestions(testIndex.Key, questionsById);
            }

            return true;
        }
    }
}
