/*
 * Holds both sides of the exchange with the central config service. The request carries host,
 * version, region and the call counters. The response carries feature flags, numeric limits,
 * ranker files and the active learning settings. These types only hold data: none validates or
 * applies it.
 */
using System.Collections.Generic;

namespace Microsoft.QnAMaker.Common.Models.DTOs
{
    /// <summary>
    /// What the runtime posts to the central config service.
    /// </summary>
    public class RuntimeConfigRequestDTO
    {
        public string Hostname { get; set; }

        public string RuntimeVersion { get; set; }

        public RuntimeMetricsDTO RuntimeMetrics { get; set; }

        public string Region { get; set; }
    }

    /// <summary>
    /// The config service's answer, applied to RuntimeConfig.
    /// </summary>
    public class RuntimeConfigResponseDTO
    {
        public bool EnableGlobalTermCounts { get; set; }

        public bool EnableEventManager { get; set; }

        public bool EnableMultipleTestIndex { get; set; }

        public bool CleanupStaleData { get; set; }

        public bool EnableMultiTurn { get; set; }

        public int AzureCandidatesToFetch { get; set; }

        public bool EnableWordBreaker { get; set; }

        public bool EnableNgram { get; set; }

        public bool EnableAnswerSpanService { get; set; }

        public bool EnableAnswerSpanMultiLingualService { get; set; }

        public bool EnableGlobalSharding { get; set; }

        public bool EnableTransformerNSPFeature { get; set; }

        /// <summary>
        /// A list of key and file-URI pairs, so two entries may share a key, and nothing here
        /// chooses between them.
        /// </summary>
        public List<RankerMapDTO> RankerMap { get; set; }

        public ActiveLearningConfig ActiveLearningConfig { get; set; }

        public string RankerVersion { get; set; }

        public int CallbackTimeoutInMinutes { get; set; }

        public string CallbackUrl { get; set; }

        /// <summary>
        /// Kept as a raw string, and its format is not checked here.
        /// </summary>
        public string StopWordsPercentToTopParamString { get; set; }

        public string TokenizerCharacters { get; set; }
    }

    public class RankerMapDTO
    {
        public string Key { get; set; }

        public string RankerFileUri { get; set; }
    }

    /// <summary>
    /// A copy of the runtime's call counters.
    /// </summary>
    public class RuntimeMetricsDTO
    {
        /// <summary>
        /// Stores the four dictionaries as given, without copying them. Getter-only properties
        /// prevent reassignment but not changes to the dictionaries, so a snapshot needs copies
        /// made by the caller.
        /// </summary>
        public RuntimeMetricsDTO(
            Dictionary<string, int> testKbGenerateAnswerCount,
            Dictionary<string, int> prodKbGenerateAnswerCount,
            Dictionary<string, int> trainApiFeedbackCount,
            Dictionary<string, Dictionary<string, int>> generateAnswerMetricCount)
        {
            this.TestKbGenerateAnswerCount = testKbGenerateAnswerCount;
            this.ProdKbGenerateAnswerCount = prodKbGenerateAnswerCount;
            this.TrainApiFeedbackCount = trainApiFeedbackCount;
            this.GenerateAnswerMetricCount = generateAnswerMetricCount;
        }

        public Dictionary<string, int> TestKbGenerateAnswerCount { get; }

        public Dictionary<string, int> ProdKbGenerateAnswerCount { get; }

        public Dictionary<string, int> TrainApiFeedbackCount { get; }

        /// <summary>
        /// Two levels of counts: each outer key maps to its own table of counters.
        /// </summary>
        public Dictionary<string, Dictionary<string, int>> GenerateAnswerMetricCount { get; }
    }
}
