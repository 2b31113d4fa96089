/*
 * Periodically fetches runtime configuration from a service, copies it into the static
 * RuntimeConfig and reports usage metrics with each call. The constructor hands
 * RefreshRuntimeConfigHandler to a SchedulerService and blocks on its task result. The period is
 * RuntimeConfig.CallbackTimeoutInMinutes, or 30 minutes when that is zero. Each refresh sends the
 * hostname, version, optional region and, on single-tenant runtimes, a copy of RuntimeMetrics. It
 * uses the callback URL, or the configured refresh URL until a callback URL is known. A successful
 * response updates the flags and resets the metrics; a null response leaves both unchanged for the
 * next attempt.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.QnAMaker.Common.Constants;
using Microsoft.QnAMaker.Common.Models;
using Microsoft.QnAMaker.Common.Services;
using Microsoft.QnAMaker.Common.Utilities;
using Microsoft.QnAMakerRuntimeWebApi.Helper;
using Microsoft.QnAMaker.Common.Models.DTOs;
using Microsoft.QnAMaker.Common.Interfaces;
using Microsoft.QnaMaker.Common.Runtime;
using Newtonsoft.Json;

namespace Microsoft.QnAMakerRuntimeWebApi.Handler
{
    public class RuntimeConfigHandler
    {
        private const int DefaultTimerPeriodInMinutes = 30;
        private const int FailureTimerPeriodInMinutes = 1;
        /// <summary>
        /// Only a runtime whose callback name equals this value sends its region with the request.
        /// </summary>
        private const string RuntimeHostname = "cshosting.runtime";
        private ITelemetryClient telemetryClient;
        private CognitiveServices.QnAMaker.Runtime.RuntimeSettings runtimeSettings;
        private SchedulerService.BoolAction handler;
        private QnAMakerServiceClient serviceClient;
        private SchedulerService schedulerService;
        // The Azure region the Runtime VM are from.
        private string runtimeRegion;

        public RuntimeConfigHandler(CognitiveServices.QnAMaker.Runtime.RuntimeSettings runtimeSettings, ITelemetryClient telemetryClient, string region)
        {
            this.telemetryClient = telemetryClient;
            this.runtimeSettings = runtimeSettings;
            this.serviceClient = new QnAMakerServiceClient(telemetryClient);
            // The region given at construction is sent only for the matching hostname.
            this.runtimeRegion = region;
            this.handler = () =>
            {
                // The scheduler's delegate is synchronous, so the async refresh is waited on with
                // Result; a fault in the task is rethrown on this thread, wrapped in
                // AggregateException.
                return this.RefreshRuntimeConfigHandler().Result;
            };

            // The period is read once, here at construction; for example, zero (not yet loaded)
            // gives 30 minutes, and a timeout loaded by a later refresh is not passed to this
            // scheduler.
            schedulerService = new SchedulerService(this.handler, telemetryClient,
             RuntimeConfig.CallbackTimeoutInMinutes == 0 ? DefaultTimerPeriodInMinutes : RuntimeConfig.CallbackTimeoutInMinutes,
                 FailureTimerPeriodInMinutes);
        }

        /// <summary>
        /// Copies the static counters into new dictionaries, the last one two levels deep, so the
        /// DTO shares no dictionary instance with RuntimeMetrics.
        /// </summary>
        public RuntimeMetricsDTO GetRuntimeMetrics()
        {
            return new RuntimeMetricsDTO
            (
                RuntimeMetrics.TestKbGenerateAnswerCount.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                RuntimeMetrics.ProdKbGenerateAnswerCount.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                RuntimeMetrics.TrainApiFeedbackCount.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                RuntimeMetrics.GenerateAnswerMetricCountDict.
                ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToDictionary(k => k.Key, o => o.Value))
            );
        }

        /// <summary>
        /// This method resolves the URL to refresh runtime config:
        /// the callback URL when one has been loaded, otherwise the configured refresh URL.
        /// </summary>
        private string GetServiceUrl()
        {
            // The Callback URL was not loaded yet
            if (String.IsNullOrEmpty(RuntimeConfig.CallbackUrl))
            {
                return runtimeSettings.RefreshConfigUrl;
            }

            return RuntimeConfig.CallbackUrl;
        }

        private async Task<bool> RefreshRuntimeConfigHandler()
        {
            bool result = false;

            // Resolve the service URL
            string serviceUrl = this.GetServiceUrl();
            string hostname = runtimeSettings.RuntimeNameForCallback;
            // Only the runtime at Public or China has to pass the Azure region up when making call.
            string region = hostname.Equals(RuntimeHostname) ? this.runtimeRegion : null;
            RuntimeMetricsDTO metricsDto = null;
            // Multi-tenant runtimes send null metrics.
            if (!runtimeSettings.IsMultiTenant)
            {
                metricsDto = this.GetRuntimeMetrics();
            }

            RuntimeConfigRequestDTO runtimeConfigRequestDTO = new RuntimeConfigRequestDTO()
            {
                Hostname = hostname,
                RuntimeVersion = "5.53.0",
                RuntimeMetrics = metricsDto,
                Region = region
            };

            // A null result means nothing was loaded: the flags stay as they were, result stays
            // false and the metrics are kept.
            var runtimeConfigData = await this.serviceClient.GetRuntimeConfigAsync(serviceUrl, runtimeConfigRequestDTO);
            if (runtimeConfigData != null)
            {
                // Loaded gates other work, such as the stale-data cleanup, which does nothing
                // until this is set.
                RuntimeConfig.Loaded = true;
                RuntimeConfig.EnableGlobalTermCounts = runtimeConfigData.EnableGlobalTermCounts;
                RuntimeConfig.EnableEventManager = runtimeConfigData.EnableEventManager;
                // A true local setting keeps multiple test indexes on whatever the service
                // returns; the service can only turn it on.
                RuntimeConfig.EnableMultipleTestIndex = runtimeSettings.EnableMultipleTestIndex || runtimeConfigData.EnableMultipleTestIndex;
                RuntimeConfig.CleanupStaleData = runtimeConfigData.CleanupStaleData;
                RuntimeConfig.EnableMultiTurn = runtimeConfigData.EnableMultiTurn;
                RuntimeConfig.AzureCandidatesToFetch = runtimeConfigData.AzureCandidatesToFetch; // This flag determines whether to fetch top N candidates out of all the candidates from Azure Search
                RuntimeConfig.EnableWordBreaker = runtimeConfigData.EnableWordBreaker;
                RuntimeConfig.EnableNgram = runtimeConfigData.EnableNgram;
                RuntimeConfig.EnableAnswerSpanService = runtimeConfigData.EnableAnswerSpanService;
                RuntimeConfig.EnableAnswerSpanMultiLingualService = runtimeConfigData.EnableAnswerSpanMultiLingualService;
                RuntimeConfig.EnableGlobalSharding = runtimeConfigData.EnableGlobalSharding;
                RuntimeConfig.EnableTransformerNSPFeature = runtimeConfigData.EnableTransformerNSPFeature;

                if (runtimeConfigData.RankerMap != null)
                {
                    // Replaced only when the service sends a map. Keys compare case-insensitively
                    // and map to each ranker's file URI. Duplicate keys, including keys that
                    // differ only in case, make this throw.
                    RuntimeConfig.RankerMap = new System.Collections.Generic.Dictionary<string, string>(runtimeConfigData.RankerMap.ToDictionary(k => k.Key, v => v.RankerFileUri), StringComparer.OrdinalIgnoreCase);
                }

                var activeLearningConfig = new ActiveLearningConfig() { Enable = false };
                if (runtimeConfigData.ActiveLearningConfig != null)
                {
                    activeLearningConfig = new ActiveLearningConfig()
                    {
                        Enable = runtimeConfigData.ActiveLearningConfig.Enable,
                        ClusteringIntervalInMinutes = runtimeConfigData.ActiveLearningConfig.ClusteringIntervalInMinutes,
                        ClusteringHighSimilarityScore = runtimeConfigData.ActiveLearningConfig.ClusteringHighSimilarityScore,
                        ClusteringUserSuggestedCountMultiplier = runtimeConfigData.ActiveLearningConfig.ClusteringUserSuggestedCountMultiplier,
                        ClusteringVeryHighSimilarityScore = runtimeConfigData.ActiveLearningConfig.ClusteringVeryHighSimilarityScore,
                        MaxLowScoreVariationMultiplier = runtimeConfigData.ActiveLearningConfig.MaxLowScoreVariationMultiplier,
                        MaxNumberOfCluster = runtimeConfigData.ActiveLearningConfig.MaxNumberOfCluster,
                        MaxNumberOfQueriesInCluster = runtimeConfigData.ActiveLearningConfig.MaxNumberOfQueriesInCluster,
                        MaxScoreForSingleAnswerSuggestion = runtimeConfigData.ActiveLearningConfig.MaxScoreForSingleAnswerSuggestion,
                        MinimumScoreForLowScoreVariation = runtimeConfigData.ActiveLearningConfig.MinimumScoreForLowScoreVariation,
                        MaximumScoreForLowScoreVariation = runtimeConfigData.ActiveLearningConfig.MaximumScoreForLowScoreVariation,
                        PreviousLowScoreVariationMultiplier = runtimeConfigData.ActiveLearningConfig.PreviousLowScoreVariationMultiplier
                    };
                }

                // Load the active learning config regardless of whether its null or not. If its null, we have to clear the cached values.
                RuntimeConfig.ActiveLearning = activeLearningConfig;

                // RankerVersion, the callback timeout and URL, stop words and tokenizer characters
                // are overwritten only by non-empty or non-zero values, so an omitted field keeps
                // its previous value.
                if (!string.IsNullOrEmpty(runtimeConfigData.RankerVersion))
                {
                    RuntimeConfig.RankerVersion = runtimeConfigData.RankerVersion;
                }

                if (runtimeConfigData.CallbackTimeoutInMinutes != 0)
                {
                    RuntimeConfig.CallbackTimeoutInMinutes = runtimeConfigData.CallbackTimeoutInMinutes;
                }

                if (!string.IsNullOrEmpty(runtimeConfigData.CallbackUrl))
                {
                    // A retry happens only when the URL changes from a known earlier one. If A
                    // becomes B, the config is refetched from B through GetServiceUrl and that
                    // result is returned directly, so this response's stop-word and tokenizer
                    // fields are never applied. The first URL ever received has an empty old value
                    // and does not trigger a retry.
                    string oldCallbackUrl = RuntimeConfig.CallbackUrl;
                    RuntimeConfig.CallbackUrl = runtimeConfigData.CallbackUrl;

                    // We have fetched a new value for callback URL, lets retry the fetch with new URL.
                    if (!string.IsNullOrEmpty(oldCallbackUrl) && oldCallbackUrl != RuntimeConfig.CallbackUrl)
                    {
                        // The metrics already reported are reset first; flags set above stay in
                        // place even if this second fetch fails.
                        RuntimeMetrics.ResetRuntimeMetrics();
                        return await this.RefreshRuntimeConfigHandler();
                    }
                }

                if (!string.IsNullOrWhiteSpace(runtimeConfigData.StopWordsPercentToTopParamString))
                {
                    RuntimeConfig.StopWordsPercentToTopParamString = runtimeConfigData.StopWordsPercentToTopParamString;
                }

                if (!string.IsNullOrEmpty(runtimeConfigData.TokenizerCharacters))
                {
                    // Stored as the array of the string's individual characters.
                    RuntimeConfig.TokenizerCharacters = runtimeConfigData.TokenizerCharacters.ToCharArray();
                }

                // Logs the resulting values after this response has been applied.
                telemetryClient.TrackInfo(
                    $"RuntimeCallback returned config for Hostname:{runtimeConfigRequestDTO.Hostname} values " +
                    $"RankerVersion:{RuntimeConfig.RankerVersion}, CallbackTimeoutInMinutes:{RuntimeConfig.CallbackTimeoutInMinutes}, " +
                    $"CallbackUrl:{RuntimeConfig.CallbackUrl}, ActiveLearning:{JsonConvert.SerializeObject(RuntimeConfig.ActiveLearning)}, " +
                    $"EM: {RuntimeConfig.EnableEventManager}, TC: {RuntimeConfig.EnableGlobalTermCounts}, MI: {RuntimeConfig.EnableMultipleTestIndex}, " +
                    $"CS: {RuntimeConfig.CleanupStaleData}, MT: {RuntimeConfig.EnableMultiTurn}, AF: {RuntimeConfig.AzureCandidatesToFetch}", null);

                result = true;
            }

            // Metrics are reset only once the service has taken them; a failed report keeps them
            // for the next one.
            if (result)
            {
                RuntimeMetrics.ResetRuntimeMetrics();
            }

            return result;
        }
    }
}
