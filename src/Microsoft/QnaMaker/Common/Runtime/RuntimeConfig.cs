/*
 * Holds the runtime's settings as static properties shared by the whole process, read and written
 * without any locking. Every property starts at its type's default until something assigns it, so
 * code reading before the first assignment sees every flag false, AzureCandidatesToFetch and
 * CallbackTimeoutInMinutes 0, and the maps, strings and arrays null.
 */
using System.Collections.Generic;
using Microsoft.QnAMaker.Common.Models;

namespace Microsoft.QnaMaker.Common.Runtime
{
    /// <summary>
    /// Process-wide runtime flags, set by the config refresh and the test hooks.
    /// </summary>
    public static class RuntimeConfig
    {
        public static bool IsInitialized { get; set; }

        /// <summary>
        /// True once a config refresh has succeeded.
        /// </summary>
        public static bool Loaded { get; set; }

        public static bool EnableGlobalTermCounts { get; set; }

        public static bool EnableEventManager { get; set; }

        public static bool EnableMultipleTestIndex { get; set; }

        public static bool CleanupStaleData { get; set; }

        public static bool EnableMultiTurn { get; set; }

        public static int AzureCandidatesToFetch { get; set; }

        public static bool EnableWordBreaker { get; set; }

        public static bool EnableNgram { get; set; }

        public static bool EnableAnswerSpanService { get; set; }

        public static bool EnableAnswerSpanMultiLingualService { get; set; }

        public static bool EnableGlobalSharding { get; set; }

        public static bool EnableTransformerNSPFeature { get; set; }

        /// <summary>
        /// Ranker file URI by key.
        /// </summary>
        public static Dictionary<string, string> RankerMap { get; set; }

        public static ActiveLearningConfig ActiveLearning { get; set; }

        public static string RankerVersion { get; set; }

        public static int CallbackTimeoutInMinutes { get; set; }

        public static string CallbackUrl { get; set; }

        public static string StopWordsPercentToTopParamString { get; set; }

        /// <summary>
        /// The array is shared by reference, so changing its elements changes them for every reader
        /// without a new assignment.
        /// </summary>
        public static char[] TokenizerCharacters { get; set; }
    }
}
