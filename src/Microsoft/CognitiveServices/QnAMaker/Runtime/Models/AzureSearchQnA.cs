using System;
using System.Collections.Generic;
using Microsoft.QnAMaker.Common.Models.DTOs;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime.Models
{
    /// <summary>
    /// A QnA as stored in a search index, keyed by its knowledge base and QnA id.
    /// </summary>
    public class AzureSearchQnA
    {
        public string Id { get; set; }

        public string KbId { get; set; }

        public int QnaId { get; set; }

        public List<string> Questions { get; set; }

        public string Answer { get; set; }

        public string Source { get; set; }

        public List<PromptDTO> Prompts { get; set; }

        /// <summary>
        /// Questions users asked for this QnA, written by active learning.
        /// </summary>
        public List<string> AlternateQuestions { get; set; }

        public DateTime? LastUpdatedTimestamp { get; set; }

        /// <summary>
        /// The term-weight ranker keeps no embeddings, so this stays false.
        /// </summary>
        public bool IsQAEmbeddingPresent { get; set; }

        public static string DocumentId(string kbId, int qnaId) => $"{kbId}_{qnaId}";
    }
}
