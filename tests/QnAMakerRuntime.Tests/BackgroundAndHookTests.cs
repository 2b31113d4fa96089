/*
 * Tests of the background handlers (config refresh, stale data cleanup, keep-alive) and of the
 * integrationtesthooks route. Most tests first call WaitForConfig, which waits until the config
 * refresh has applied the service answer (RankerVersion "V-test") and then gives the metric reset
 * time to pass, so that counts read later are not wiped. Hook posts any body to the hook route and
 * returns the reply text. Two tests build a RuntimeConfigHandler or DataCleanupHandler with
 * settings of their own and poll with WaitUntil for the result. The config test saves every static
 * RuntimeConfig property through reflection and restores them and the config file in finally,
 * because those statics are shared by all tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Search.StandIn;
using Microsoft.CognitiveServices.QnAMaker.Runtime;
using Microsoft.Extensions.Configuration;
using Microsoft.QnaMaker.Common.Runtime;
using Microsoft.QnAMakerRuntimeWebApi.Handler;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QnAMakerRuntime.Tests
{
    /// <summary>
    /// Config refresh, stale data cleanup, keep-alive and the test hooks, and the rules they rest on.
    /// </summary>
    public class BackgroundAndHookTests
    {
        private readonly HttpClient client = RuntimeFactory.Instance.Client();

        [Fact]
        public async Task ConfigRefreshAppliesTheServiceAnswer()
        {
            await this.WaitForConfig();

            // The recorder keeps each request sent to the config service; taking the one whose
            // hostname equals RuntimeNameForCallback skips those from other handlers, such as the
            // one ConfigAnswerKeepsLocalAndEarlierValues builds under the name cshosting.runtime.
            var request = ConfigRequestRecorder.Requests.First(r => (string)r["hostname"] == RuntimeFactory.Settings["RuntimeNameForCallback"]);
            Assert.Equal("5.53.0", (string)request["runtimeVersion"]);
            // Exactly these four metric names are expected, in this order.
            Assert.Equal(new[] { "testKbGenerateAnswerCount", "prodKbGenerateAnswerCount", "trainApiFeedbackCount", "generateAnswerMetricCount" }, ((JObject)request["runtimeMetrics"]).Properties().Select(p => p.Name));

            // The answer's azureCandidatesToFetch (5) bounds the candidates that answers are ranked from.
            var qnas = Enumerable.Range(1, 6).Select(i => new { id = i, answer = "Store " + i, questions = new[] { $"Where is store {i}?" } });
            await this.client.PostAsync("knowledgebases/candidates-kb/create", RuntimeFactory.Json(new { qnaList = qnas }));
            // All six QnAs match "store", and top 10 is above both six and five, so top cannot be
            // what cuts the count that the next assert checks.
            var answers = await this.client.PostAsync("knowledgebases/candidates-kb/generateAnswer", RuntimeFactory.Json(new { question = "store", isTest = true, top = 10 }));
            Assert.Equal(5, JObject.Parse(await answers.Content.ReadAsStringAsync())["answers"].Count());
        }

        [Fact]
        public async Task CleanupDeletesFoldersWithOldHeartbeats()
        {
            await this.WaitForConfig();
            // The fake heartbeat hook replies with the path of the heartbeat file it wrote; the
            // assert below checks the folder that holds it. This stamp is two days old.
            var old = await this.Hook(new { writeFakeHeartbeat = true, heartbeatTimestamp = DateTime.UtcNow.AddDays(-2).ToString("u") });
            var fresh = await this.Hook(new { writeFakeHeartbeat = true, heartbeatTimestamp = DateTime.UtcNow.ToString("u") });

            // The hook replies "DONE" once the cleanup pass ends; the old heartbeat's whole folder
            // is gone, while the fresh file is kept.
            Assert.Equal("DONE", await this.Hook(new { forceCleanupStaleData = true }));

            Assert.False(Directory.Exists(Path.GetDirectoryName(old)));
            Assert.True(File.Exists(fresh));
        }

        [Fact]
        public async Task KeepAliveCallsTheHealthRoute()
        {
            // The listener starts waiting before the health request, so a request that arrives
            // quickly is not missed.
            var call = RuntimeFactory.KeepAliveListener.GetContextAsync();
            await this.client.GetAsync("healthstatus");

            // On a timeout Task.WhenAny returns the 10 second delay, so Assert.Same fails instead
            // of the test hanging.
            Assert.Same(call, await Task.WhenAny(call, Task.Delay(10000)));
            var context = await call;
            Assert.Equal("/healthstatus", context.Request.Url.AbsolutePath);
            // Closing the response ends the keep-alive request that the listener accepted.
            context.Response.Close();
        }

        [Fact]
        public async Task HooksDoWhatTheirFlagsSay()
        {
            await this.WaitForConfig();
            var qnas = new[] { new { id = 1, answer = "Yes.", questions = new[] { "Open today?" } }, new { id = 2, answer = "No.", questions = new[] { "Closed?" } } };
            await this.client.PostAsync("knowledgebases/hooks-kb/create", RuntimeFactory.Json(new { qnaList = qnas }));

            await this.Hook(new { setNgramState = true, ngramState = true });
            await this.client.PostAsync("forcetermcountrefresh", RuntimeFactory.Json(new { kbId = "hooks-kb" }));
            // With n-grams on, the two-word term "open today" is counted; only QnA 1's question
            // holds it, so its count is 1.
            Assert.Equal(1, (int)JObject.Parse(await this.client.GetStringAsync("debugtermcounts"))["termCounts"]["hooks-kb"]["open today"]);
            // Each flag is set back at once so that other tests see the default n-gram and single
            // test index behaviour.
            await this.Hook(new { setNgramState = true, ngramState = false });
            await this.Hook(new { setMultiTestIndexState = true, multiTestIndexState = true });
            Assert.True(RuntimeConfig.EnableMultipleTestIndex);
            await this.Hook(new { setMultiTestIndexState = true, multiTestIndexState = false });

            await this.Hook(new { customerManagedEncryptionKeyUrl = "https://vault.local/keys/k1", testKbNamespace = "ns1" });
            // With namespace ns1 the test index is named testkb-ns1, and that index carries the
            // key URL passed to the hook.
            Assert.Equal("https://vault.local/keys/k1", SearchServiceClient.Connect("test-search", null, 0).GetIndex("testkb-ns1").Properties["encryptionKeyUrl"]);

            // The hook returns the stored documents of the test index as a JSON array: the two
            // QnAs, without an answer field and with isQAEmbeddingPresent false.
            var stored = JArray.Parse(await this.Hook(new { downloadAzureSearchQnA = true, kbId = "hooks-kb", isTest = true }));
            Assert.Equal(2, stored.Count);
            Assert.All(stored, q => Assert.Null(q["answer"]));
            Assert.All(stored, q => Assert.False((bool)q["isQAEmbeddingPresent"]));

            // 300 QnAs added to the 2 that exist give the 302 checked next.
            await this.Hook(new { importLargeKB = true, kbId = "hooks-kb", updateKbDocuments = new { add = Enumerable.Range(0, 300).Select(i => new { answer = "a" + i, questions = new[] { "q" + i } }) } });
            Assert.Equal(302, JObject.Parse(await this.client.GetStringAsync("knowledgebases/hooks-kb/test"))["qnaDocuments"].Count());

            await this.client.PostAsync("knowledgebases/hooks-kb/generateAnswer", RuntimeFactory.Json(new { question = "open today", isTest = true }));
            await this.client.PostAsync("knowledgebases/hooks-kb/train", RuntimeFactory.Json(new { feedbackRecords = new[] { new { userQuestion = "x", qnaId = 1 }, new { userQuestion = "y", qnaId = 2 } } }));
            var metrics = JObject.Parse(await this.Hook(new { getRuntimeMetrics = true }));
            // One test-side generateAnswer call gives 1; the train call with two feedback records
            // gives 2 for trainApiFeedbackCount. The delay in WaitForConfig keeps the post-refresh
            // reset from zeroing these.
            Assert.Equal(1, (int)metrics["testKbGenerateAnswerCount"]["hooks-kb"]);
            Assert.Equal(2, (int)metrics["trainApiFeedbackCount"]["hooks-kb"]);

            // A body with no flags set still gets the "DONE" reply.
            Assert.Equal("DONE", await this.Hook(new { }));
        }

        [Fact]
        public async Task ConfigAnswerKeepsLocalAndEarlierValues()
        {
            await this.WaitForConfig();
            var configFile = Path.Combine(RuntimeFactory.DataPath, "RuntimeConfig.json");
            var original = File.ReadAllText(configFile);
            var runtimeConfig = typeof(RuntimeConfig).GetProperties().ToDictionary(p => p, p => p.GetValue(null));
            // The file asks for multiple test indexes off, an empty ranker version and a ranker
            // map with the key EN.
            File.WriteAllText(configFile, "{\"cleanupStaleData\":true,\"enableMultipleTestIndex\":false,\"rankerVersion\":\"\",\"rankerMap\":[{\"key\":\"EN\",\"rankerFileUri\":\"u1\"}]}");
            try
            {
                // The local settings turn multiple test indexes on and use a callback name other
                // than the shared runtime's.
                var settings = new Dictionary<string, string>(RuntimeFactory.Settings) { ["EnableMultipleTestIndex"] = "true", ["RuntimeNameForCallback"] = "cshosting.runtime" };
                var telemetry = new RecordingTelemetryClient();
                // The constructor starts the refresh itself; the handler object is not kept.
                new RuntimeConfigHandler(new RuntimeSettings(settings), telemetry, "region");

                // The handler's last step logs the config it applied.
                await WaitUntil(() => telemetry.Events.Count > 0);

                // The key written as EN is read back as en, so lookups in the ranker map do not
                // depend on case.
                Assert.Equal("u1", RuntimeConfig.RankerMap["en"]);
                // The local setting true wins over the false in the file.
                Assert.True(RuntimeConfig.EnableMultipleTestIndex);
                // The empty ranker version in the file leaves the earlier "V-test" in place.
                Assert.Equal("V-test", RuntimeConfig.RankerVersion);
            }
            finally
            {
                File.WriteAllText(configFile, original);
                // Each saved property is set back, whether the asserts passed or failed.
                foreach (var (property, value) in runtimeConfig)
                {
                    property.SetValue(null, value);
                }
            }
        }

        [Fact]
        public async Task OnlyStaleDataFoldersAreDeleted()
        {
            await this.WaitForConfig();
            var root = Path.Combine(RuntimeFactory.DataPath, "cleanup");
            // Creates root/name, or root/name/subfolder when a subfolder is given, writes
            // heartbeat.txt when a heartbeat is given, and returns root/name.
            string Folder(string name, string subfolder, string heartbeat)
            {
                var path = Path.Combine(root, name);
                Directory.CreateDirectory(subfolder == null ? path : Path.Combine(path, subfolder));
                if (heartbeat != null)
                {
                    File.WriteAllText(Path.Combine(path, "heartbeat.txt"), heartbeat);
                }

                return path;
            }

            // A JSON heartbeat whose timeStamp is two days old.
            var oldStamp = "{\"timeStamp\":\"" + DateTime.UtcNow.AddDays(-2).ToString("u") + "\"}";
            // Expected to be deleted: rankerdata with an old JSON heartbeat.
            var stale = Folder("stale", "rankerdata", oldStamp);
            // Expected to be deleted: rankerdata with no heartbeat file.
            var noHeartbeat = Folder("noheartbeat", "rankerdata", null);
            // Expected to be kept: a heartbeat that is a bare timestamp from now, not JSON.
            var oldStyleFresh = Folder("oldstyle", "rankerdata", DateTime.UtcNow.ToString("u"));
            // Expected to be kept: the old stamp again, but over a bin subfolder instead of
            // rankerdata.
            var freshBin = Folder("freshbin", "bin", oldStamp);
            // Expected to be kept: a folder with neither a subfolder nor a heartbeat.
            var other = Folder("other", null, null);
            // ConfigFilesPath points at root, so the handler scans only the five folders made
            // here.
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["ConfigFilesPath"] = root, ["ComputerName"] = "cleaner", ["RuntimePort"] = "1" }).Build();

            // The handler's scheduler runs its first pass at once.
            new DataCleanupHandler(configuration, new RecordingTelemetryClient());
            // WaitUntil gives up after about 10 seconds without failing, so the asserts that
            // follow make the verdict.
            await WaitUntil(() => !Directory.Exists(stale) && !Directory.Exists(noHeartbeat));

            Assert.False(Directory.Exists(stale));
            Assert.False(Directory.Exists(noHeartbeat));
            Assert.True(Directory.Exists(oldStyleFresh) && Directory.Exists(freshBin) && Directory.Exists(other));
        }

        /// <summary>
        /// Polls the condition up to 100 times, 100 ms apart, for about 10 seconds in all, and
        /// returns without an error if it never holds.
        /// </summary>
        private static async Task WaitUntil(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(100);
            }
        }

        private async Task WaitForConfig()
        {
            // The health request comes first; the wait then lasts until the refresh has set
            // RankerVersion to "V-test".
            await this.client.GetAsync("healthstatus");
            await WaitUntil(() => RuntimeConfig.RankerVersion == "V-test");

            // The refresh resets the runtime metrics after applying the answer.
            await Task.Delay(500);
        }

        /// <summary>
        /// Posts the body to integrationtesthooks and returns the reply text whatever its status.
        /// </summary>
        private async Task<string> Hook(object body)
        {
            var response = await this.client.PostAsync("integrationtesthooks", RuntimeFactory.Json(body));
            return await response.Content.ReadAsStringAsync();
        }
    }
}
