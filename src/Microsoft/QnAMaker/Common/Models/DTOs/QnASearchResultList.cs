/*
 * Shapes the generateAnswer response as a list of results plus optional latency timings. Each
 * result has its questions, answer, score, id, source, follow-up context and an optional answer
 * span.
 */
using System.Collections.Generic;

namespace Microsoft.QnAMaker.Common.Models.DTOs
{
    /// <summary>
    /// Answer of generateAnswer: the best answers, best first.
    /// </summary>
    public class QnASearchResultList
    {
        public List<QnASearchResult> Answers { get; set; }

        public DebugInfoDTO DebugInfo { get; set; }
    }

    public class QnASearchResult
    {
        public List<string> Questions { get; set; }

        public string Answer { get; set; }

        /// <summary>
        /// 0-100.
        /// </summary>
        public double Score { get; set; }

        public int Id { get; set; }

        public string Source { get; set; }

        /// <summary>
        /// Holds the QnA's follow-up prompts, using the same context type as QnADTO.
        /// </summary>
        public QnAContextDTO Context { get; set; }

        public AnswerSpanDTO AnswerSpan { get; set; }
    }

    public class AnswerSpanDTO
    {
        public string Text { get; set; }

        public double Score { get; set; }

        public int StartIndex { get; set; }

        public int EndIndex { get; set; }
    }

    public class DebugInfoDTO
    {
        public LatencyDebugInfoDTO LatencyDebugInfo { get; set; }
    }

    public class LatencyDebugInfoDTO
    {
        public long ContextSettingLatencyInMs { get; set; }

        public long SearchLatencyInMs { get; set; }

        public long RankerLatencyInMs { get; set; }

        /// <summary>
        /// Kept as its own field, because nothing here derives it from the other three timings. All
        /// four timings are in milliseconds.
        /// </summary>
        public long RuntimeActionTotalLatencyInMs { get; set; }
    }
}
