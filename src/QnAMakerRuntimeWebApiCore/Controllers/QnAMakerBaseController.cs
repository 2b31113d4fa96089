/*
 * Builds a per-request QnaRequestContext from incoming HTTP headers for controllers that derive
 * from this base. The async path reads the subscription, test-hook, resource, product and
 * user-agent headers into a ContextInfo. It then starts fetching the index client and, for a
 * multi-tenant runtime given a kbId, the knowledge base details and synonyms. Only after starting
 * them does it await the results, and it records the elapsed milliseconds. The prebuilt path fills
 * only ContextInfo, synchronously, with no index or storage lookups.
 */
namespace QnAMakerRuntimeWebApiCore.Controllers
{
    using System.Diagnostics;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.CognitiveServices.QnAMaker.Runtime;
    using Microsoft.QnAMaker.Common.Interfaces;
    using Microsoft.QnAMaker.Common.Models.Request;
    using Microsoft.QnAMaker.Common.Utilities;
    using Microsoft.QnAMakerRuntimeWebApi.Services;
    using Microsoft.Extensions.Configuration;

    public class QnAMakerBaseController : ControllerBase
    {
        public QnAMakerBaseController(IConfiguration configuration, ITelemetryClient telemetryClient)
        {
            this.Configuration = configuration;
            this.telemetryClient = telemetryClient;
        }

        protected IConfiguration Configuration { get; }

        /// <summary>
        /// Calls GetInstance on every access, so GetQnaRequestContext reads it once into a local
        /// and uses that for all of its fetches.
        /// </summary>
        protected RuntimeServices RuntimeService => RuntimeServices.GetInstance(this.Configuration, this.telemetryClient);

        protected ITelemetryClient telemetryClient;


        protected async Task<QnaRequestContext> GetQnaRequestContext(string kbId = null)
        {
            var ctx = new QnaRequestContext();

            var stopWatch = Stopwatch.StartNew();

            var authorizationKey = Request.Headers["Apim-Subscription-Id"];

            // Need to read User-Agent header also because powerApps does not support extension
            var useragent = Request.Headers["user-agent"];
            // A non-empty x-ms-useragent overrides user-agent. For example, a request carrying
            // both reports the x-ms-useragent value, while one with only user-agent keeps that
            // value.
            var msUserAgent = Request.Headers["x-ms-useragent"];
            if (!string.IsNullOrEmpty(msUserAgent))
            {
                useragent = msUserAgent;
            }

            var qnaTestHookHeader = Request.Headers["QnAMakerTesthook"];
            var resourceId = Request.Headers["Azure-Resource-Id"];
            var apimProductId = Request.Headers["Apim-Product-Id"];

            var runtimeServices = this.RuntimeService;

            ctx.ContextInfo = new ContextInfo(
                authorizationKey,
                userId: null,
                qnaTestHookHeader,
                resourceId,
                apimProductId,
                correlationId: null,
                action: null,
                experiment: null,
                userIdCharged: null,
                kbId: null,
                endpointParams: null,
                useragent);

            // All fetches are started before any is awaited, so the index client lookup can
            // overlap the storage calls.
            var indexTask = runtimeServices.QnamakerService.GetIndexClient(ctx);
            Task<KnowledgeBaseTableEntity> kbTask = null;

            Task<SynonymTableEntity> synonymsEntityFetchTask = null;

            // Without a kbId, or when the runtime is not multi-tenant, both storage tasks stay
            // null and the knowledge base and synonym properties are left unset.
            if (kbId != null && runtimeServices.RuntimeSettings.IsMultiTenant)
            {
                kbTask = runtimeServices.StorageManager.GetKnowledgebaseDetails(authorizationKey, kbId);

                // Get synonyms
                synonymsEntityFetchTask = runtimeServices.StorageManager.GetSynonyms(authorizationKey, kbId);
            }

            ctx.QnaIndexClient = await indexTask.DropContext();

            if (kbTask != null)
            {
                ctx.KnowledgeBaseTableEntity = await kbTask.DropContext();
            }

            if (synonymsEntityFetchTask != null)
            {
                ctx.SynonymsTableEntity = await synonymsEntityFetchTask.DropContext();
            }

            // The measured latency covers header reading and every awaited fetch, but no work done
            // after this method returns.
            stopWatch.Stop();

            ctx.ContextSettingLatencyInMs = stopWatch.ElapsedMilliseconds;
            return ctx;
        }

        protected QnaRequestContext GetQnaRequestContextForPrebuilt()
        {
            var ctx = new QnaRequestContext();

            var authorizationKey = Request.Headers["Apim-Subscription-Id"];

            var qnaTestHookHeader = Request.Headers["QnAMakerTesthook"];
            var resourceId = Request.Headers["Azure-Resource-Id"];
            var apimProductId = Request.Headers["Apim-Product-Id"];

            ctx.ContextInfo = new ContextInfo(
                authorizationKey,
                userId: null,
                qnaTestHookHeader,
                resourceId,
                apimProductId,
                correlationId: null,
                action: null,
                experiment: null,
                userIdCharged: null,
                kbId: null,
                endpointParams: null,
                null);

            return ctx;
        }
    }
}
