/*
 * Counts calls per knowledge base id in static concurrent dictionaries, so request threads can
 * increment them without locks. An answer call adds to the test or prod counter and also to the
 * kb's nested dictionary under a "UserAgent:" key; a multi-turn answer adds only to the nested
 * dictionary; train feedback adds its item count. ResetRuntimeMetrics has to run before any
 * increment, since the dictionaries are null until then, and it swaps in new dictionaries rather
 * than clearing, so a reader holding an old one keeps its counts.
 */
using System.Collections.Concurrent;

namespace Microsoft.QnaMaker.Common.Runtime
{
    /// <summary>
    /// Per knowledge base call counters, reported with each config refresh and then reset.
    /// </summary>
    public static class RuntimeMetrics
    {
        public static ConcurrentDictionary<string, int> TestKbGenerateAnswerCount { get; private set; }

        public static ConcurrentDictionary<string, int> ProdKbGenerateAnswerCount { get; private set; }

        public static ConcurrentDictionary<string, int> TrainApiFeedbackCount { get; private set; }

        /// <summary>
        /// Per knowledge base, answer calls by user agent and multi-turn answers by state.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, int>> GenerateAnswerMetricCountDict { get; private set; }

        public static void ResetRuntimeMetrics()
        {
            TestKbGenerateAnswerCount = new ConcurrentDictionary<string, int>();
            ProdKbGenerateAnswerCount = new ConcurrentDictionary<string, int>();
            TrainApiFeedbackCount = new ConcurrentDictionary<string, int>();
            GenerateAnswerMetricCountDict = new ConcurrentDictionary<string, ConcurrentDictionary<string, int>>();
        }

        /// <summary>
        /// Example: two calls for kb "k1" from agent "bot" with isTest true give
        /// TestKbGenerateAnswerCount["k1"] = 2 and
        /// GenerateAnswerMetricCountDict["k1"]["UserAgent:bot"] = 2, leaving the prod counter
        /// untouched.
        /// </summary>
        public static void IncrementGenerateAnswerCallCount(string kbId, string userAgent, bool isTest)
        {
            (isTest ? TestKbGenerateAnswerCount : ProdKbGenerateAnswerCount).AddOrUpdate(kbId, 1, (k, v) => v + 1);
            IncrementMetric(kbId, "UserAgent:" + userAgent);
        }

        public static void IncrementGenerateAnswerMultiTurnCount(string kbId, bool isTest)
        {
            IncrementMetric(kbId, isTest ? "MultiTurnTest" : "MultiTurnProd");
        }

        /// <summary>
        /// Adds the whole count in one step: a call with count 3 on a kb already at 2 leaves it at
        /// 5, and a first call stores 3.
        /// </summary>
        public static void IncrementTrainCallCount(string kbId, string userAgent, int count)
        {
            TrainApiFeedbackCount.AddOrUpdate(kbId, count, (k, v) => v + count);
        }

        /// <summary>
        /// Creates the kb's inner dictionary on first use; the first increment of a metric stores 1
        /// and each later one adds 1.
        /// </summary>
        private static void IncrementMetric(string kbId, string metric)
        {
            GenerateAnswerMetricCountDict.GetOrAdd(kbId, k => new ConcurrentDictionary<string, int>()).AddOrUpdate(metric, 1, (k, v) => v + 1);
        }
    }
}
