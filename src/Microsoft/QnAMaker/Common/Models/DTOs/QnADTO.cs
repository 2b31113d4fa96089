using System;
using System.Collections.Generic;

namespace Microsoft.QnAMaker.Common.Models.DTOs
{
    /// <summary>
    /// One question-and-answer pair of a knowledge base.
    /// </summary>
    public class QnADTO
    {
        public int Id { get; set; }

        public string Answer { get; set; }

        public string Source { get; set; }

        public List<string> Questions { get; set; }

        public QnAContextDTO Context { get; set; }

        /// <summary>
        /// Questions users asked for this answer, gathered by active learning.
        /// </summary>
        public List<string> AlternateQuestions { get; set; }

        /// <summary>
        /// Set by the runtime when the pair is written.
        /// </summary>
        public DateTime? LastUpdatedTimestamp { get; set; }
    }

    public class QnAContextDTO
    {
        public List<PromptDTO> Prompts { get; set; }
    }

    public class PromptDTO
    {
        public int DisplayOrder { get; set; }

        public int QnaId { get; set; }

        public string DisplayText { get; set; }
    }
}
