namespace Microsoft.QnAMaker.Common.Models.DTOs
{
    /// <summary>
    /// Body of generateAnswer.
    /// </summary>
    public class QueryDTO
    {
        public string Question { get; set; }

        /// <summary>
        /// The most answers to return.
        /// </summary>
        public int Top { get; set; } = 1;

        public string UserId { get; set; }

        /// <summary>
        /// Answer from the test index instead of the published one.
        /// </summary>
        public bool IsTest { get; set; }

        /// <summary>
        /// Answers scoring below it (0-100) are left out.
        /// </summary>
        public double ScoreThreshold { get; set; }

        public AnswerSpanRequestDTO AnswerSpanRequest { get; set; }

        public bool IncludeUnstructuredSources { get; set; }

        /// <summary>
        /// Adds the latency debug info to the answer.
        /// </summary>
        public bool Debug { get; set; }
    }

    public class AnswerSpanRequestDTO
    {
        public bool Enable { get; set; }
    }
}
