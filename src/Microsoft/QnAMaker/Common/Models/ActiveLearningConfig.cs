/*
 * A plain settable bag of active learning settings with no defaults and no checks. Intervals and
 * counts are ints, while scores and multipliers are doubles.
 */
namespace Microsoft.QnAMaker.Common.Models
{
    /// <summary>
    /// Active learning settings sent by the central config service.
    /// </summary>
    public class ActiveLearningConfig
    {
        /// <summary>
        /// Any value left unset stays at its type's zero, so Enable is false and every count and
        /// score is 0.
        /// </summary>
        public bool Enable { get; set; }

        public int ClusteringIntervalInMinutes { get; set; }

        public double ClusteringHighSimilarityScore { get; set; }

        public double ClusteringUserSuggestedCountMultiplier { get; set; }

        public double ClusteringVeryHighSimilarityScore { get; set; }

        public double MaxLowScoreVariationMultiplier { get; set; }

        public int MaxNumberOfCluster { get; set; }

        public int MaxNumberOfQueriesInCluster { get; set; }

        public double MaxScoreForSingleAnswerSuggestion { get; set; }

        public double MinimumScoreForLowScoreVariation { get; set; }

        public double MaximumScoreForLowScoreVariation { get; set; }

        public double PreviousLowScoreVariationMultiplier { get; set; }
    }
}
