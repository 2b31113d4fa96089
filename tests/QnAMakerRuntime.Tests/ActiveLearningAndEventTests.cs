/*
 * Integration tests for train feedback, active learning suggestions and the runtime event loop.
 * Two tests drive the runtime over HTTP through a client from the shared RuntimeFactory instance,
 * and one builds EventManager objects directly over a folder of its own. The tests do not wait for
 * background schedules: they force clustering through the integrationtesthooks route and force the
 * event loop through forceeventloop or ForceEventLoopAsync. Every test that turns active learning
 * on turns it off again before it ends, because the endpoint settings belong to the one runtime
 * that all tests share.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Events;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Events.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QnAMakerRuntime.Tests
{
    /// <summary>
    /// Train feedback and active learning suggestions, and the event loop.
    /// </summary>
    public class ActiveLearningAndEventTests
    {
        /// <summary>
        /// The client comes from the shared RuntimeFactory instance, so these tests see the same
        /// knowledge bases and endpoint settings as every other test class.
        /// </summary>
        private readonly System.Net.Http.HttpClient client = RuntimeFactory.Instance.Client();

        [Fact]
        public async Task TrainFeedbackBecomesSuggestionsWhileActiveLearningIsOn()
        {
            // The two QnAs get ids 1 and 2, and Download returns them in that order, which the
            // index-based asserts at the end of the test rely on.
            var qnas = new[] { new { id = 1, answer = "Nine to five.", questions = new[] { "Opening hours?" } }, new { id = 2, answer = "Call us.", questions = new[] { "Phone?" } } };
            await this.client.PostAsync("knowledgebases/train-kb/create", RuntimeFactory.Json(new { qnaList = qnas }));
            var feedback = new
            {
                feedbackRecords = new[]
                {
                    new { userId = "u1", userQuestion = "when are you open", qnaId = 1 },
                    new { userId = "u2", userQuestion = "When are you open", qnaId = 1 },
                    new { userId = "u3", userQuestion = "what time do you close", qnaId = 1 },
                    new { userId = "u1", userQuestion = "your phone number", qnaId = 2 },
                },
            };

            // Train answers 204 No Content even while active learning is off; the assert after the
            // forced clustering shows that this first batch leaves no alternate questions.
            Assert.Equal(HttpStatusCode.NoContent, (await this.client.PostAsync("knowledgebases/train-kb/train", RuntimeFactory.Json(feedback))).StatusCode);
            // The hook runs a clustering pass at once instead of on the background schedule, so
            // the next line reads the result of a finished pass.
            await this.client.PostAsync("integrationtesthooks", RuntimeFactory.Json(new { forceActiveLearningClustering = true }));
            Assert.Null((await this.Download("train-kb"))[0]["alternateQuestions"]);

            // Turning active learning on before the second train call is what makes this copy of
            // the same four records count.
            await this.client.PatchAsync("endpointsettings", RuntimeFactory.Json(new { activeLearning = new { enable = true } }));
            await this.client.PostAsync("knowledgebases/train-kb/train", RuntimeFactory.Json(feedback));
            await this.client.PostAsync("integrationtesthooks", RuntimeFactory.Json(new { forceActiveLearningClustering = true }));
            // Turning it off again restores the shared setting; the suggestions made by the pass
            // above stay in the knowledge base.
            await this.client.PatchAsync("endpointsettings", RuntimeFactory.Json(new { activeLearning = new { enable = false } }));

            var download = await this.Download("train-kb");
            // QnA 1 got "when are you open" and "When are you open" from two users plus "what time
            // do you close" from a third; the expected list has two entries, so the two spellings
            // that differ only in case become one suggestion, written as in the first record.
            Assert.Equal(new[] { "when are you open", "what time do you close" }, download[0]["alternateQuestions"].Values<string>());
            // One record from one user for QnA 2 is still enough to give it a suggestion.
            Assert.Equal(new[] { "your phone number" }, download[1]["alternateQuestions"].Values<string>());
        }

        [Fact]
        public async Task FakeSettingsEventReloadsTheSettingsFile()
        {
            // Writing EndpointSettings.json directly goes around the endpoint, so the runtime can
            // learn of the new value only through an event.
            var settingsFile = Path.Combine(RuntimeFactory.Settings["ConfigFilesPath"], "EndpointSettings.json");
            await this.client.PatchAsync("endpointsettings", RuntimeFactory.Json(new { activeLearning = new { enable = false } }));
            File.WriteAllText(settingsFile, "{\"activeLearning\":{\"enable\":true}}");

            // The fake event is queued with an OK reply, but the next assert shows that queuing it
            // does not yet change the served setting.
            Assert.Equal(HttpStatusCode.OK, (await this.client.PostAsync("writefakeevent/settings-1", RuntimeFactory.Json(new { eventType = "EndpointSettings" }))).StatusCode);
            Assert.False((bool)JObject.Parse(await this.client.GetStringAsync("endpointsettings"))["activeLearning"]["enable"]);
            // Forcing the loop handles the queued event, which reloads the file and flips enable
            // to true.
            await this.client.PostAsync("forceeventloop", null);

            Assert.True((bool)JObject.Parse(await this.client.GetStringAsync("endpointsettings"))["activeLearning"]["enable"]);
            await this.client.PatchAsync("endpointsettings", RuntimeFactory.Json(new { activeLearning = new { enable = false } }));
        }

        [Fact]
        public async Task LoopAppliesForeignAndFakeEventsOnce()
        {
            var folder = Path.Combine(RuntimeFactory.DataPath, "events-rule");
            // Both managers use the same events folder, so each one can read events that the other
            // wrote.
            var here = new EventManager("here", folder, new RecordingTelemetryClient());
            var applied = new List<string>();
            here.RegisterHandler(RuntimeEventType.Kb, e => applied.Add(e.KbId));

            here.WriteEvent(new RuntimeEvent { EventType = RuntimeEventType.Kb, KbId = "own" });
            new EventManager("there", folder, new RecordingTelemetryClient()).WriteEvent(new RuntimeEvent { EventType = RuntimeEventType.Kb, KbId = "foreign" });
            // The assert below expects "own" never to reach the handler, yet "fake", written
            // through the same manager, to reach it.
            here.WriteFakeEvent("1", new RuntimeEvent { EventType = RuntimeEventType.Kb, KbId = "fake" });
            await here.ForceEventLoopAsync();
            // The second pass must not apply anything again; each event id appears once in the
            // result.
            await here.ForceEventLoopAsync();

            // Ordering by id makes the check independent of the order in which the loop applied
            // the events.
            Assert.Equal(new[] { "fake", "foreign" }, applied.OrderBy(k => k));
        }

        /// <summary>
        /// Reads the test copy of a knowledge base and returns its qnaDocuments array.
        /// </summary>
        private async Task<JArray> Download(string kbId)
        {
            return (JArray)JObject.Parse(await this.client.GetStringAsync($"knowledgebases/{kbId}/test"))["qnaDocuments"];
        }
    }
}
