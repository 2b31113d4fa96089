/*
 * Exposes HTTP endpoints for a question-answering runtime: creating, publishing, updating,
 * deleting and downloading knowledge bases, answering queries against a knowledge base or against
 * documents sent in the request, recording feedback, managing synonyms and rankers, and debugging
 * and test hooks. Each action gets a request context from the base controller, hands the work to
 * the shared service objects taken from RuntimeServices, and turns the result into a status code,
 * often with a RuntimeErrorResponse. The constructor fills the static service references, so every
 * action depends on it having run. The answer endpoints time each call and send telemetry events,
 * and the AddV2Properties helper adds the resource id to those events in multi-tenant mode. The
 * multi-tenant setting also decides whether counters go to RuntimeMetrics or to telemetry request
 * metrics.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.CognitiveServices.QnAMaker.Runtime;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Exceptions;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.QnAMaker.Common.Constants.Enums;
using Microsoft.QnAMaker.Common.Interfaces;
using Microsoft.QnAMaker.Common.Models.DTOs;
using Microsoft.QnAMaker.Common.Models.Error;
using Microsoft.QnAMaker.Common.Models.ModelValidators;
using Microsoft.QnAMaker.Common.Models.Prebuilt;
using Microsoft.QnAMaker.Common.Models.Runtime.DTOs;
using Microsoft.QnAMaker.Common.Utilities;
using Microsoft.QnaMaker.Common.Runtime;
using Microsoft.QnAMakerRuntimeWebApi.Handler;
using Microsoft.QnAMakerRuntimeWebApi.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QnAMakerRuntimeWebApiCore.Controllers
{
    /// <summary>
    /// The EPAuthorize filter sits on the class, so it applies to every action declared here, the
    /// test and debug hooks included.
    /// </summary>
    [QnAMakerRuntimeWebApiCore.Filters.EPAuthorize]
    public class QnAMakerRuntimeController : QnAMakerBaseController
    {
        /// <summary>
        /// These references are static and so are shared by all controller instances. Each new
        /// instance overwrites them with what RuntimeServices.GetInstance returns, so a request
        /// sees whatever the latest construction stored.
        /// </summary>
        private static RuntimeServices runtimeServices;
        private static QnAMakerService qnamakerService;
        private static ActiveLearningClusteringServiceHandler activeLearningHandler;
        /// <summary>
        /// Unlike the service references, this handler is per instance and may be null, since the
        /// constructor parameter defaults to null. The test hooks that use it go through the
        /// null-conditional operator for that reason.
        /// </summary>
        private DataCleanupHandler dataCleanupHandler;
        private static RuntimeConfigHandler runtimeConfigHandler;
        public QnAMakerRuntimeController(IConfiguration configuration, ITelemetryClient telemetryClient, DataCleanupHandler dataCleanupHandler = null) : base(configuration, telemetryClient)
        {
            // The base constructor runs first, so this.telemetryClient is already set when it is
            // passed on here. The other references are then read from the object that GetInstance
            // returns.
            runtimeServices = RuntimeServices.GetInstance(configuration, this.telemetryClient);
            qnamakerService = runtimeServices.QnamakerService;
            activeLearningHandler = runtimeServices.ActiveLearningClusteringServiceHandler;
            this.dataCleanupHandler = dataCleanupHandler;
            runtimeConfigHandler = runtimeServices.RuntimeConfigHandler;
        }

        /// <summary>
        /// Create KB with given documents
        /// </summary>
        /// <response code="201">Created Endpoint</response>
        /// <response code="400">Parameter is null or Invalid</response>
        /// <response code="500">Some Internal Error Occurred</response>
        [HttpPost]
        [Route("knowledgebases/{kbId}/create")]
        public async Task<ActionResult> CreateKb(string kbId, [FromBody] CreateKbRuntimeInput input)
        {
            // The context is fetched before the input is examined. A null body therefore still
            // reaches qnamakerService.CreateKb together with a context.
            var qnaRequestContext = await GetQnaRequestContext();

            // The request's language setting replaces the context's only when a body is present
            // and its value is not None. Otherwise the context keeps the setting it was built
            // with.
            if (input != null && input.MultipleLanguagesState != MultipleLanguagesState.None)
            {
                qnaRequestContext.MultipleLanguagesState = input.MultipleLanguagesState;
            }

            var response = await qnamakerService.CreateKb(kbId, input, qnaRequestContext);

            // A false result from the service becomes a 500 with a generic message. The 201
            // carries no body.
            if (response)
            {
                return StatusCode(201);
            }
            return StatusCode(500, new RuntimeErrorResponse(RuntimeErrorCode.RuntimeCreateKbFailed, "Something went wrong"));
        }

        /// <summary>
        /// Publish the KB.
        /// </summary>
        /// <response code="204">Operation successful and no endpoints </response>
        /// <response code="400">Parameter is null or Invalid</response>
        /// <response code="500">Some Internal Error Occurred</response>
        [HttpPut]
        [Route("knowledgebases/{kbId}")]
        public async Task<ActionResult> PublishKb(string kbId)
        {
            // Only IndexQuotaExceededException is caught. Any other exception from the context
            // fetch or the publish escapes this action.
            try
            {
                var qnaRequestContext = await GetQnaRequestContext();
                var response = await qnamakerService.PublishKb(kbId, qnaRequestContext);

                if (response)
                {
                    return StatusCode(204);
                }
                return StatusCode(500, new RuntimeErrorResponse(RuntimeErrorCode.RuntimePublishFailed, "Something went wrong"));
            }
            catch(IndexQuotaExceededException)
            {
                // The index quota error is reported as a 400, not a 500, and the message tells the
                // caller to upgrade the tier.
                return StatusCode(400, new RuntimeErrorResponse(RuntimeErrorCode.AzureSearchIndexMaxLimitReached, "Azure search max index limit reached. Please upgrade your tier."));
            }
        }

        /// <summary>
        /// Returns answer for knowledge base query
        /// </summary>
        /// <remarks>Returns answer for knowledge base query</remarks>
        /// <param name="kbId">knowledgebase id</param>
        /// <param name="query">query</param>
        /// <response code="200">Operation successful</response>
        /// <response code="400">Parameter is null</response>
        /// <response code="401">Unauthorized</response>
        /// <response code="500">Index Name or Search Service Details Not Found</response>
        [HttpPost]
        [Route("knowledgebases/{kbId}/generateAnswer")]
        public async Task<ActionResult> GenerateAnswer(string kbId, [FromBody] QueryDTO query)
        {
            // The stopwatch starts before validation and the context fetch. The elapsed time
            // reported later therefore covers those steps as well as the service call.
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            var queryDTOValidator = new QueryDTOValidator();
            var validationResult = queryDTOValidator.Validate(query);
            // The context is fetched with the kbId even when validation fails, because the
            // bad-request telemetry at the end of the method also needs it.
            var ctx = await GetQnaRequestContext(kbId);

            // The whole answer path requires a non-null query, a non-null kbId and a passing
            // validator. If any of these fails, control drops to the 400 branch at the bottom.
            if (query != null && kbId != null && validationResult.IsValid)
            {
                // In single-tenant mode the call is counted through RuntimeMetrics. Multi-tenant
                // mode skips this counter and records request metrics after the call instead.
                if (!qnamakerService.RuntimeSettings.IsMultiTenant)
                {
                    RuntimeMetrics.IncrementGenerateAnswerCallCount(kbId, ctx.ContextInfo.UserAgentHeader, query.IsTest);
                }

                var response = await qnamakerService.GenerateAnswer(kbId, query, ctx);

                // The elapsed time is read once, right after the answer is produced. The same
                // value feeds the telemetry metrics and the latency debug info, so the time spent
                // building telemetry afterwards is not included.
                var elapsed = stopwatch.ElapsedMilliseconds;
                if(qnamakerService.RuntimeSettings.IsMultiTenant)
                {
                    this.telemetryClient.TrackRequestMetric(elapsed, "Total", "GenerateAnswerComponentsLatencyInMs");
                    // The thread pool's current thread count is logged under the same metric group
                    // as the latency, tagged "Threads".
                    this.telemetryClient.TrackRequestMetric(ThreadPool.ThreadCount, "Threads", "GenerateAnswerComponentsLatencyInMs");
                }

                // The total latency is written only when the response already carries latency
                // debug info. The service decides whether that object exists.
                if (response?.DebugInfo?.LatencyDebugInfo != null)
                {
                    response.DebugInfo.LatencyDebugInfo.RuntimeActionTotalLatencyInMs = elapsed;
                }

                // The base property set is the kbId, user id and question. The remaining
                // properties describe only the top answer, which is always the first entry in
                // Answers.
                var telemetryProps = new { KbId = kbId, query.UserId, query.Question }.GetPropertiesDictionary();
                if (response != null)
                {
                    // If Answers is null or empty, a "not found" event is logged, but the response
                    // is still returned with 200. Only a null response leads to a 404.
                    if (!response.Answers.IsNullOrEmpty())
                    {
                        telemetryProps.Add("Id", response.Answers.FirstOrDefault().Id.ToString());
                        telemetryProps.Add("Answer", response.Answers.FirstOrDefault().Answer.ToString());
                        telemetryProps.Add("Score", response.Answers.FirstOrDefault().Score.ToString());
                        telemetryProps.Add("Source", response.Answers.FirstOrDefault().Source);

                        // The answer span flag is added only when the request enabled it. A null
                        // AnswerSpanRequest counts as disabled.
                        if (query.AnswerSpanRequest?.Enable ?? false)
                        {
                            telemetryProps.Add("AnswerSpanRequest", true.ToString());
                        }
                        if (qnamakerService.RuntimeSettings.IsMultiTenant)
                        {
                            telemetryProps.Add("IsQnaOverDocumentRequest", query.IncludeUnstructuredSources.ToString());
                            telemetryProps.Add("IsAnswerFromDocumentText", (response.Answers.FirstOrDefault()).ToString());
                        }

                        var answerSpan = response.Answers.FirstOrDefault().AnswerSpan;
                        // Span text and score are logged only when the top answer has a span with
                        // non-empty text.
                        if(!string.IsNullOrEmpty(answerSpan?.Text))
                        {
                            telemetryProps.Add("AnswerSpanText", answerSpan.Text);
                            telemetryProps.Add("AnswerSpanScore", answerSpan.Score.ToString());
                        }

                        // Prompts are summed across all answers, and answers whose prompt list is
                        // null or empty are skipped. For example, prompt counts of 2, empty and
                        // null give a total of 2. The multi-turn counter goes up by one per call,
                        // not by that total.
                        var totalPromptCount = response.Answers?.Where(x => x.Context?.Prompts?.FirstOrDefault() != null).Sum(x => x.Context.Prompts.Count())??0;
                        if (totalPromptCount != 0 && !qnamakerService.RuntimeSettings.IsMultiTenant)
                        {
                            RuntimeMetrics.IncrementGenerateAnswerMultiTurnCount(kbId, query.IsTest);
                        }

                        // The answered event goes through AddV2Properties, which may add the Azure
                        // resource id before sending.
                        runtimeServices.TelemetryClient.TrackInfo(
                            message: "QnAMaker GenerateAnswer",
                            properties: AddV2Properties(telemetryProps, ctx));
                    }
                    else
                    {
                        runtimeServices.TelemetryClient.TrackInfo(message: "QnAMaker GenerateAnswer not found", properties: AddV2Properties(telemetryProps, ctx));
                    }
                    return StatusCode(200, response);
                }
                else
                {
                    // A null response from the service is treated as nothing being found. It is
                    // logged with the same message as an empty answer list, but it returns 404.
                    runtimeServices.TelemetryClient.TrackInfo(message: "QnAMaker GenerateAnswer not found", properties: AddV2Properties(telemetryProps, ctx));
                    return StatusCode(404, new RuntimeErrorResponse(RuntimeErrorCode.AzureSearchNullResponse, "Nothing returned by Azure Search"));
                }
            }

            // Here query may be null, so the user id and question fall back to empty strings to
            // keep the telemetry dictionary populated.
            runtimeServices.TelemetryClient.TrackInfo(
                message: "QnAMaker GenerateAnswer bad request",
                properties: AddV2Properties(new { KbId = kbId, UserId = query != null ? query.UserId : string.Empty, Question = query != null ? query.Question : string.Empty }.GetPropertiesDictionary(), ctx));
            return StatusCode(400, new RuntimeErrorResponse(RuntimeErrorCode.NullParameter, "Parameter is null"));
        }

        /// <summary>
        /// Returns answer for the Prebuilt API query, not bounded by any KB
        /// </summary>
        /// <remarks>Returns answer for knowledge base query</remarks>
        /// <param name="prebuiltQuery">query</param>
        /// <response code="200">Operation successful</response>
        /// <response code="400">Parameter is null</response>
        /// <response code="401">Unauthorized</response>
        /// <response code="500">Index Name or Search Service Details Not Found</response>
        [HttpPost]
        [Route("generateAnswer")]
        public async Task<ActionResult> PrebuiltGenerateAnswer([FromBody] PrebuiltQuery prebuiltQuery)
        {
            // As in GenerateAnswer, the stopwatch covers everything from this point until the
            // answer returns.
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            // The prebuilt context is obtained synchronously and without a kbId. Its CSId
            // identifies the caller in every telemetry event this method sends.
            var ctx = GetQnaRequestContextForPrebuilt();

            // The prebuilt endpoint works only in multi-tenant mode. In single-tenant mode even a
            // well-formed query falls through to the 400 "Parameter is null" response. Question
            // and Documents must both be non-null, but empty values are not rejected here.
            if (qnamakerService.RuntimeSettings.IsMultiTenant && prebuiltQuery != null &&
                prebuiltQuery.Question != null && prebuiltQuery.Documents != null)
            {
                // The request context is not passed to the service here. Only the query itself,
                // with its question and documents, goes in.
                var response = await qnamakerService.PrebuiltGenerateAnswer(prebuiltQuery);

                var elapsed = stopwatch.ElapsedMilliseconds;
                // Unlike GenerateAnswer, these metrics are sent every time, because this branch is
                // reached only in multi-tenant mode.
                this.telemetryClient.TrackRequestMetric(elapsed, "Total", "PrebuiltGenerateAnswerComponentsLatencyInMs");
                this.telemetryClient.TrackRequestMetric(ThreadPool.ThreadCount, "Threads", "PrebuiltGenerateAnswerComponentsLatencyInMs");

                if (response != null)
                {
                    if (!response.Answers.IsNullOrEmpty())
                    {
                        // Only the first answer's id, text and score are logged, on the assumption
                        // that the service returns answers in ranked order.
                        var topAnswer = response.Answers.FirstOrDefault();
                        var telemetryProps = new
                        {
                            CsId = ctx.CSId,
                            prebuiltQuery.Question,
                            topAnswer.Id,
                            topAnswer.Answer,
                            topAnswer.Score
                        }.GetPropertiesDictionary();
                        runtimeServices.TelemetryClient.TrackInfo(
                            message: "Prebuilt GenerateAnswer",
                            properties: AddV2Properties(telemetryProps, ctx));
                    }
                    else
                    {
                        var telemetryProps = new
                        {
                            CsId = ctx.CSId,
                            prebuiltQuery.Question
                        }.GetPropertiesDictionary();
                        runtimeServices.TelemetryClient.TrackInfo(
                            message: "Prebuilt GenerateAnswer not found",
                            properties: AddV2Properties(telemetryProps, ctx));
                    }
                    // As with knowledge base queries, an empty answer list still returns 200, and
                    // only a null response gives a 404.
                    return StatusCode(200, response);
                }
                else
                {
                    var telemetryProps = new
                    {
                        CsId = ctx.CSId,
                        prebuiltQuery.Question
                    }.GetPropertiesDictionary();
                    runtimeServices.TelemetryClient.TrackInfo(
                        message: "Prebuilt GenerateAnswer not found",
                        properties: AddV2Properties(telemetryProps, ctx));
                    return StatusCode(404, new RuntimeErrorResponse(RuntimeErrorCode.AzureSearchNullResponse, "Nothing returned by Prebuilt Generate Answer"));
                }
            }

            // Reached when the mode is not multi-tenant or a required field is missing.
            // prebuiltQuery may be null here, so its question falls back to an empty string.
            var telemetryPropsError = new
            {
                CsId = ctx.CSId,
                Question = prebuiltQuery != null ? prebuiltQuery.Question : string.Empty
            }.GetPropertiesDictionary();
            runtimeServices.TelemetryClient.TrackInfo(
                message: "Prebuilt GenerateAnswer bad request",
                properties: AddV2Properties(telemetryPropsError, ctx));
            return StatusCode(400, new RuntimeErrorResponse(RuntimeErrorCode.NullParameter, "Parameter is null"));
        }

        /// <summary>
        /// Updates train data with given records
        /// </summary>
        /// <response code="204">Operation successful</response>
        /// <response code="400">Parameter is null or Invalid</response>
        /// <response code="500">Some Internal Error Occurred</response>
        [HttpPost]
        [Route("knowledgebases/{kbId}/train")]
        public async Task<ActionResult> ActiveLearningTrain(string kbId, [FromBody] FeedbackRecordsDTO feedbackRecords)
        {
            // A null body, a null kbId or a null record list gives a 400. An empty record list
            // passes, and the empty update is sent on to the service.
            if (feedbackRecords != null && kbId != null && feedbackRecords.FeedbackRecords != null)
            {
                var qnaRequestContext = await GetQnaRequestContext();

                if (!qnamakerService.RuntimeSettings.IsMultiTenant)
                {
                    // The train counter is incremented by the number of feedback records, not by
                    // one per call.
                    RuntimeMetrics.IncrementTrainCallCount(kbId, qnaRequestContext.ContextInfo.UserAgentHeader, feedbackRecords.FeedbackRecords.Count());
                }

                // One telemetry event is written per feedback record before the update is
                // attempted. Records are therefore logged even when the update later fails.
                foreach (FeedbackRecordDTO fd in feedbackRecords.FeedbackRecords)
                {
                    var telemetryProps = new { KbId = kbId, fd.UserId, fd.QnaId, fd.UserQuestion }.GetPropertiesDictionary();

                    runtimeServices.TelemetryClient.TrackInfo(
                       message: "QnAMaker Train",
                       properties: AddV2Properties(telemetryProps, qnaRequestContext));
                }

                // The service result is a plain boolean, and false becomes a 500 with
                // FeedbackUpdateFailed.
                var response = await qnamakerService.UpdateFeedbackRecords(kbId, feedbackRecords, qnaRequestContext);

                if (response)
                {
                    return StatusCode(204);
                }
                else
                {
                    return StatusCode(500, new RuntimeErrorResponse(RuntimeErrorCode.FeedbackUpdateFailed, "Failed to updated train data"));
                }
            }
            return StatusCode(400, new RuntimeErrorResponse(RuntimeErrorCode.NullParameter, "Parameter is null"));
        }

        /// <summary>
        /// Downloads the QnA pairs for the given KB ID
        /// </summary>
        /// <param name="state">Type of KB to download, one of the published or editable.</param>
        /// <param name="source">When include_unstructured is false, only a single URL is allowed. When include_unstructured is true, a single url or document name is allowed.</param>
        /// <param name="changedSince">ChangedSince query parameter filters the QnA pairs based on whether they were last updated after this timestamp.</param>
        /// <param name="includeUnstructured">Boolean flag to get both structured and unstructured KB. Flag must only be used in multi-tenant GA regions.</param>
        /// <response code="200">Operation successful</response>
        /// <response code="400">Parameter is null or Invalid</response>
        /// <response code="404">No documents found</response>
        [Route("knowledgebases/{kbId}/{state}")]
        [HttpGet]
        public async Task<ActionResult> DownloadKb(string kbId, string state, string source = null, string changedSince = null, bool includeUnstructured = false)
        {
            // Only kbId is checked. state, source and changedSince are passed to the service
            // unchanged, and any interpretation or validation of them happens there.
            if (kbId != null)
            {
                var qnaRequestContext = await GetQnaRequestContext();

                // A null result means nothing matched the filters and is reported as a 404. Any
                // non-null result, empty or not, is returned with 200.
                var response = await qnamakerService.DownloadKb(kbId, state, qnaRequestContext, source, changedSince, includeUnstructured);

                if (response != null)
                {
                    return StatusCode(200, response);
                }
                return StatusCode(404, new RuntimeErrorResponse(RuntimeErrorCode.NoDocumentsFound, "No documents found"));
            }
            return StatusCode(400, new RuntimeErrorResponse(RuntimeErrorCode.NullParameter, "Parameter is null"));
        }

        /// <summary>
        /// Downloads the synonym pairs
        /// </summary>
        /// <response code="200">Operation successful</response>
        /// <response code="404">No synonyms found</response>
        [Route("synonyms/{kbId?}")]
        [HttpGet]
        public async Task<ActionResult> DownloadSynonyms(string kbId = null)
        {
            // kbId is optional in the route. When it is left out, null is passed through and the
            // service decides which synonyms to return.
            var qnaRequestContext = await GetQnaRequestContext();
            var response = await qnamakerService.DownloadSynonyms(qnaRequestContext, kbId);

            // As with DownloadKb, only a null result maps to 404. The error code is
            // NoSynonymsFound, but the message is the generic "No documents found".
            if (response != null)
            {
                return StatusCode(200, response);
            }
            return StatusCode(404, new RuntimeErrorResponse(RuntimeErrorCode.NoSynonymsFound, "No documents found"));
        }

        /// <summary>
        /// Replace the synonym pairs
        /// </summary>
        /// <response code="204">Synonyms replaced successfully</response>
        /// <response code="500">Something went wrong while replacing synonyms</response>
        [Route("synonyms/ReplaceSynonyms/{kbId?}")]
        [HttpPatch]
        public async Task<ActionResult> ReplaceSynonyms([FromBody] ReplaceSynonymsInput synonyms, string kbId = null)
        {
            // Both the body and its Synonyms collection must be non-null, while an empty
            // collection is accepted. The context is fetched only after this check.
            if (synonyms != null && synonyms.Synonyms != null)
            {
                var qnaRequestContext = await GetQnaRequestContext();
                var replaceSynonymsOutput = await qnamakerService.ReplaceSynonyms(synonyms.Synonyms, qnaRequestContext, kbId);

                // The output is used without a null check, so the service is expected to always
                // return an object. AreSynonymsReplaced decides between 204 and 500.
                if (replaceSynonymsOutput.AreSynonymsReplaced)
                {
                    return StatusCode(204);
                }

                return StatusCode(500, new RuntimeErrorResponse(RuntimeErrorCode.ReplaceSynonymsFailed, "Something went wrong"));
            }

            return StatusCode(400, new RuntimeErrorResponse(RuntimeErrorCode.NullParameter, "Parameter is null/empty"));
        }

        /// <summary>
        /// Deletes given KB
        /// </summary>
        /// <param name="kbId">knowledge base ID</param>
        /// <response code="204">Operation successful and no content</response>
        /// <response code="400">Parameter is null</response>
        /// <response code="500">Some Internal Error Occurred</response>
        [Route("knowledgebases/{kbId}/{state?}")]
        [HttpDelete]
        public async Task<ActionResult> DeleteKb(string kbId, string state = null)
        {
            // state is optional in the route and may be null. It goes to the service unchanged
            // together with the kbId.
            if (kbId != null)
            {
                var qnaRequestContext = await GetQnaRequestContext();
                var response = await qnamakerService.DeleteKb(kbId, state, qnaRequestContext);

                if (response)
                {
                    return StatusCode(204);
                }
                return StatusCode(500, new RuntimeErrorResponse(RuntimeErrorCode.RuntimeDeleteFailed, "Something went wrong"));
            }
            return StatusCode(400, new RuntimeErrorResponse(RuntimeErrorCode.NullParameter, "Parameter is null"));
        }

        /// <summary>
        /// Updates the KB with the given QnA docs.
        /// </summary>
        /// <response code="204">Operation successful and no content</response>
        /// <response code="400">Parameter is null</response>
        /// <response code="500">Some Internal Error Occurred</response>
        [HttpPatch]
        [Route("knowledgebases/{kbId}/UpdateKb")]
        public async Task<ActionResult> UpdateKb(string kbId, [FromBody] UpdateKbRuntimeInput updateDocument)
        {
            // Only kbId is checked here. A null updateDocument still reaches
            // qnamakerService.UpdateKb.
            if (kbId != null)
            {
                var qnaRequestContext = await GetQnaRequestContext();
                var response = await qnamakerService.UpdateKb(kbId, updateDocument, qnaRequestContext);

                if (response)
                {
                    return StatusCode(204);
                }

                return StatusCode(500, new RuntimeErrorResponse(RuntimeErrorCode.RuntimeUpdateKbFailed, "Something went wrong"));
            }
            return StatusCode(400, new RuntimeErrorResponse(RuntimeErrorCode.NullParameter, "Parameter is null"));
        }

        /// <summary>
        /// Updates ranker information in config file.
        /// </summary>
        /// <param name="rankerMapDto">Ranker Info</param>
        /// <response code="200">Successfully updated ranker info</response>
        /// <response code="503">Service unavailable</response>
        [HttpPut]
        [Route("rankers")]
        public async Task<ActionResult> UpdateRankerAsync([FromBody] RankerMapDTO rankerMapDto)
        {
            // The null checks run before the try block, so anything they throw is not converted
            // into the 503 response below.
            rankerMapDto.ThrowIfNull(nameof(rankerMapDto));
            rankerMapDto.Key.ThrowIfNull(nameof(rankerMapDto.Key));
            rankerMapDto.RankerFileUri.ThrowIfNull(nameof(rankerMapDto.RankerFileUri));

            try
            {
                // Any failure in the context fetch or the ranker update is swallowed by the bare
                // catch and reported as 503. The exception details are not returned or logged
                // here.
                var qnaRequestContext = await GetQnaRequestContext();
                // The ranker is stored under the caller's CSId together with the supplied key and
                // file URI.
                await qnamakerService.UpdateRankerAsync(qnaRequestContext.CSId, rankerMapDto.Key, rankerMapDto.RankerFileUri);
            }
            catch
            {
                return StatusCode(503, "Ranker Update Failed");
            }
            return StatusCode(200, "Successfully updated ranker");
        }

        /// <summary>
        /// Returns the term count in the current process. For debugging only. Only works in multi-tenant regions
        /// </summary>
        /// <response code="200">Successfully returning debug term count</response>
        /// <response code="503">Service unavailable</response>
        [HttpGet]
        [Route("debugtermcounts")]
        public ActionResult DebugTermCounts()
        {
            // No mode check is made here. The action returns whatever the service produces, always
            // with status 200.
            DebugTermCountResponse response = qnamakerService.GetDebugTermCountResponse();
            return StatusCode(200, response);
        }

        /// <summary>
        /// Force updates term count from IndexHelper.
        /// </summary>
        /// <response code="200">Successfully force updated term count</response>
        /// <response code="503">Service unavailable</response>
        [HttpPost]
        [Route("forcetermcountrefresh")]
        public async Task<ActionResult> ForceTermCountRefresh([FromBody] ForceTermCountRefreshDTO refreshKbIdDTO)
        {
            // The DTO goes to the service without a null check, and the response is a fixed "DONE"
            // string once the refresh completes.
            await qnamakerService.ForceTermCountRefreshAsync(refreshKbIdDTO);
            return StatusCode(200, "DONE");
        }

        /// <summary>
        /// Forces an event loop dump. WARNING: dedicated use for integration testing only since it can expense memory and time.
        /// </summary>
        /// <response code="200">Successfully captured event loop</response>
        /// <response code="500">Failed to update event loop</response>
        [HttpPost]
        [Route("forceeventloop")]
        public async Task<ActionResult> ForceEventLoop()
        {
            // The action waits for the forced event loop to finish and then returns the fixed
            // "DONE" string.
            await runtimeServices.EventManager.ForceEventLoopAsync();
            return StatusCode(200, "DONE");
        }

        /// <summary>
        /// The request body can be any size because the size limit is disabled. This allows large
        /// update documents to be posted through the ImportLargeKB hook.
        /// </summary>
        [HttpPost]
        [Route("integrationtesthooks")]
        [DisableRequestSizeLimit]
        public async Task<ActionResult> IntegrationTestHook([FromBody] IntegrationTestHooksDTO integrationTestHooksDTO)
        {
            // The response body defaults to "DONE". Only the heartbeat, runtime metrics and index
            // download hooks replace it.
            string responseData = "DONE";
            // The context is fetched before any flag is read, since the CMEK, download and import
            // hooks need its CSId, IndexHelper or the context itself.
            var qnaRequestContext = await GetQnaRequestContext();

            // The flags are tested in a fixed order, and only the first one set is acted on. For
            // example, a body with both ForceCleanupStaleData and SetNgramState true only runs the
            // cleanup.
            if(integrationTestHooksDTO.ForceCleanupStaleData)
            {
                // The cleanup runs on a thread-pool thread through Task.Run. If no cleanup handler
                // was injected, the lambda yields null and nothing is cleaned.
                await Task.Run(() =>
                {
                    return dataCleanupHandler?.CleanupStaleData();
                });
            }
            else if (integrationTestHooksDTO.SetMultiTestIndexState)
            {
                // This assigns a setting on the RuntimeConfig type rather than on the request
                // context, so it is not limited to this request.
                RuntimeConfig.EnableMultipleTestIndex = integrationTestHooksDTO.MultiTestIndexState;
            }
            else if (integrationTestHooksDTO.SetNgramState)
            {
                RuntimeConfig.EnableNgram = integrationTestHooksDTO.NgramState;
            }
            else if (integrationTestHooksDTO.WriteFakeHeartbeat)
            {
                var heartbeat = await Task.Run(() =>
                {
                    // If the handler is null, heartbeat is null and the response body is null
                    // instead of "DONE".
                    return dataCleanupHandler?.WriteFakeHeartbeat(integrationTestHooksDTO.HeartbeatTimestamp);
                });
                responseData = heartbeat;
            } else if (integrationTestHooksDTO.GetRuntimeMetrics)
            {
                var runtimeMetrics = await Task.Run(() =>
                {
                    return runtimeConfigHandler.GetRuntimeMetrics();
                });

                // The metrics object is serialized with Newtonsoft.Json and returned as a JSON
                // string inside the 200 response.
                responseData = JsonConvert.SerializeObject(runtimeMetrics);
            }
         
            else if (!string.IsNullOrWhiteSpace(integrationTestHooksDTO.CustomerManagedEncryptionKeyUrl))
            {
                await qnamakerService.AddCmekForTests(integrationTestHooksDTO.TestKbNamespace, integrationTestHooksDTO.CustomerManagedEncryptionKeyUrl, qnaRequestContext.CSId);
            }
            else if (integrationTestHooksDTO.DownloadAzureSearchQnA)
            {
                // Only these two fields are selected from the index. Each downloaded item
                // therefore carries just the embedding flag and the embedding itself.
                List<string> selectFields = new List<string>() { "isQAEmbeddingPresent", "qaEmbedding" };
                List<AzureSearchQnA> result = await qnaRequestContext.IndexHelper.DownloadKb(integrationTestHooksDTO.KbId,
                  !integrationTestHooksDTO.IsTest, qnaRequestContext, default(bool), selectFields);
                responseData = JsonConvert.SerializeObject(result);
            }
            else if (integrationTestHooksDTO.ImportLargeKB)
            {
                // This reuses the normal UpdateKb path without a kbId check. Its boolean result is
                // discarded, so the hook answers "DONE" even when the update fails.
                await qnamakerService.UpdateKb(integrationTestHooksDTO.KbId, integrationTestHooksDTO.UpdateKbDocuments, qnaRequestContext);
            }
            else
            {
                // When no flag above is set, the whole DTO goes to the service's general test hook
                // handler.
                await qnamakerService.CallIntegrationTestHooks(integrationTestHooksDTO);
            }

            return StatusCode(200, responseData);
        }

        [HttpPost]
        [Route("writefakeevent/{fakeId}")]
        public ActionResult WriteFakeEvent(string fakeId, [FromBody] Microsoft.CognitiveServices.QnAMaker.Runtime.Events.Models.RuntimeEvent fakeEvent)
        {
            // The fake event and its id are passed straight to the event manager with no
            // validation, and the action always answers 200 "DONE".
            runtimeServices.EventManager.WriteFakeEvent(fakeId, fakeEvent);
            return StatusCode(200, "DONE");
        }

        /// <summary>
        /// Changes the dictionary it is given and returns the same instance. The resource id is
        /// added only in multi-tenant mode when the context has a non-blank value. The indexer is
        /// used, so an existing "Azure-Resource-Id" entry is overwritten rather than causing an
        /// exception.
        /// </summary>
        private IDictionary<string, string> AddV2Properties(Dictionary<string, string> properties, QnaRequestContext ctx)
        {
            if (qnamakerService.RuntimeSettings.IsMultiTenant && !string.IsNullOrWhiteSpace(ctx.ContextInfo.AzureResourceId))
            {
                properties["Azure-Resource-Id"] = ctx.ContextInfo.AzureResourceId;
            }
            return properties;
        }
    }
}
