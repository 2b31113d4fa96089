/*
 * Tests of the knowledge base routes: create, generateAnswer, UpdateKb, publish, download with
 * filters, delete, synonyms, the ranker map, term counts and error codes. Each test uses a
 * knowledge base id of its own, because all of them share one runtime and its search indexes.
 * Create posts the five ShopQnas, Ask returns the parsed generateAnswer reply, and Ids returns the
 * QnA ids from a download route, whose state part may carry a query string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Azure.Search.StandIn;
using Microsoft.QnaMaker.Common.Runtime;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QnAMakerRuntime.Tests
{
    /// <summary>
    /// The knowledge base jobs through HTTP, and the rules they rest on.
    /// </summary>
    public class KnowledgeBaseTests
    {
        private readonly HttpClient client = RuntimeFactory.Instance.Client();

        /// <summary>
        /// Builds an anonymous QnA with the fields the create and update bodies take.
        /// </summary>
        private static object Qna(int id, string answer, string source, params string[] questions) => new { id, answer, source, questions };

        /// <summary>
        /// QnA 1's answer has two sentences, which the answer span test relies on; QnA 2 has a
        /// follow-up prompt to QnA 3; QnAs 2 and 3 share the source returns.html, which the source
        /// filter test relies on.
        /// </summary>
        private static readonly object[] ShopQnas =
        {
            Qna(1, "Our office opens at 9am. It closes at 5pm on weekdays.", "hours.html", "When does the office open?"),
            new { id = 2, answer = "Return any item within 30 days.", source = "returns.html", questions = new[] { "How do I return an item?" }, context = new { prompts = new[] { new { displayOrder = 1, qnaId = 3, displayText = "Refunds" } } } },
            Qna(3, "Refunds reach your card within 5 days.", "returns.html", "How long does a refund take?"),
            Qna(4, "We ship to Canada and Mexico.", "shipping.html", "Which countries do you ship to?"),
            Qna(5, "Call 555-0100 to reach support.", "contact.html", "What is the support phone number?"),
        };

        [Fact]
        public async Task CreatePutsTheQnAsInTheTestIndex()
        {
            // The language field is accepted, and the reply is 201 Created.
            var response = await this.client.PostAsync("knowledgebases/create-kb/create", RuntimeFactory.Json(new { language = "French", qnaList = ShopQnas }));

            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, await this.Ids("create-kb", "test"));
        }

        [Fact]
        public async Task AnswersComeRankedWithPromptsSpanAndDefault()
        {
            await this.Create("answer-kb");

            var best = await this.Ask("answer-kb", new { question = "how do I return an item", isTest = true, top = 2, debug = true });
            Assert.Equal(2, (int)best["answers"][0]["id"]);
            // The best answer's score lies between 50 and 100 and is above the second one's.
            Assert.InRange((double)best["answers"][0]["score"], 50, 100);
            Assert.True((double)best["answers"][0]["score"] > (double)best["answers"][1]["score"]);
            Assert.Equal("returns.html", (string)best["answers"][0]["source"]);
            // The follow-up prompt stored with QnA 2 comes back in its answer context.
            Assert.Equal(3, (int)best["answers"][0]["context"]["prompts"][0]["qnaId"]);
            Assert.NotNull(best["debugInfo"]["latencyDebugInfo"]["runtimeActionTotalLatencyInMs"]);

            // The span picks the second sentence of QnA 1's answer, the one that matches "close on
            // weekdays".
            var span = await this.Ask("answer-kb", new { question = "when does the office close on weekdays", isTest = true, answerSpanRequest = new { enable = true } });
            Assert.Equal("It closes at 5pm on weekdays.", (string)span["answers"][0]["answerSpan"]["text"]);

            var none = await this.Ask("answer-kb", new { question = "banana smoothie recipe", isTest = true });
            // With no match, the single answer is the DefaultAnswer text that the app config also
            // shows.
            Assert.Equal("No good match found in KB.", (string)none["answers"].Single()["answer"]);

            // An empty question is refused with 400.
            var empty = await this.client.PostAsync("knowledgebases/answer-kb/generateAnswer", RuntimeFactory.Json(new { question = "", isTest = true }));
            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        }

        [Fact]
        public async Task UpdateAddsChangesAndDeletes()
        {
            await this.Create("update-kb");
            var update = new
            {
                add = new[] { Qna(0, "Gift cards never expire.", "gift.html", "Do gift cards expire?") },
                update = new[] { Qna(4, "We ship to Japan only.", "shipping.html", "Which countries do you ship to?") },
                delete = new[] { 5 },
            };

            var response = await this.client.PatchAsync("knowledgebases/update-kb/UpdateKb", RuntimeFactory.Json(update));

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            // Id 5 is gone, 6 is added, and 4 now holds the new answer.
            Assert.Equal(new[] { 1, 2, 3, 4, 6 }, await this.Ids("update-kb", "test"));
            Assert.Equal("We ship to Japan only.", (string)(await this.Ask("update-kb", new { question = "ship to which countries", isTest = true }))["answers"][0]["answer"]);
            Assert.Equal(6, (int)(await this.Ask("update-kb", new { question = "gift cards", isTest = true }))["answers"][0]["id"]);
        }

        [Fact]
        public async Task PublishServesTheCopyFromProd()
        {
            await this.Create("publish-kb");
            // Before the knowledge base is published, a query without isTest gets 404.
            Assert.Equal(HttpStatusCode.NotFound, (await this.client.PostAsync("knowledgebases/publish-kb/generateAnswer", RuntimeFactory.Json(new { question = "refund" }))).StatusCode);

            Assert.Equal(HttpStatusCode.NoContent, (await this.client.PutAsync("knowledgebases/publish-kb", null)).StatusCode);
            // Deleting QnA 3 after publishing changes only the test copy; the query without isTest
            // below still answers from the published copy with id 3.
            await this.client.PatchAsync("knowledgebases/publish-kb/UpdateKb", RuntimeFactory.Json(new { delete = new[] { 3 } }));

            Assert.Equal(3, (int)(await this.Ask("publish-kb", new { question = "how long does a refund take" }))["answers"][0]["id"]);
        }

        [Fact]
        public async Task PublishingPastTheIndexQuotaIsRefused()
        {
            HttpResponseMessage response = null;
            var published = new List<string>();
            // Creates and publishes knowledge bases until a publish gets 400 or ten tries are
            // used; each id is recorded so that all of them can be deleted after the assert.
            for (var i = 0; i < 10 && response?.StatusCode != HttpStatusCode.BadRequest; i++)
            {
                await this.Create("quota-kb" + i);
                response = await this.client.PutAsync("knowledgebases/quota-kb" + i, null);
                published.Add("quota-kb" + i);
            }

            // The refused publish names the index limit in its error code.
            Assert.Equal("AzureSearchIndexMaxLimitReached", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["error"]["code"]);
            foreach (var kbId in published)
            {
                await this.client.DeleteAsync($"knowledgebases/{kbId}");
            }
        }

        [Fact]
        public async Task DownloadFiltersBySourceAndChangeTime()
        {
            await this.Create("download-kb");
            // The time is taken in round-trip format before the update, and the 20 ms delay puts
            // the update strictly after it.
            var before = DateTime.UtcNow.ToString("o");
            await Task.Delay(20);
            await this.client.PatchAsync("knowledgebases/download-kb/UpdateKb", RuntimeFactory.Json(new { update = new[] { Qna(1, "Opens at 8am.", "hours.html", "When does the office open?") } }));

            // Only QnAs 2 and 3 have the source returns.html.
            Assert.Equal(new[] { 2, 3 }, await this.Ids("download-kb", "test?source=returns.html"));
            // Only QnA 1 changed after the time taken above.
            Assert.Equal(new[] { 1 }, await this.Ids("download-kb", "test?changedSince=" + Uri.EscapeDataString(before)));
            Assert.Equal(HttpStatusCode.NotFound, (await this.client.GetAsync("knowledgebases/unknown-kb/test")).StatusCode);
        }

        [Fact]
        public async Task DeleteRemovesTheState()
        {
            await this.Create("delete-kb");
            await this.client.PutAsync("knowledgebases/delete-kb", null);

            // Deleting the test copy answers 204; the test state is then 404 while the published
            // copy keeps all five QnAs.
            Assert.Equal(HttpStatusCode.NoContent, (await this.client.DeleteAsync("knowledgebases/delete-kb/test")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await this.client.GetAsync("knowledgebases/delete-kb/test")).StatusCode);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, await this.Ids("delete-kb", "prod"));

            // Deleting the whole knowledge base removes the published copy too.
            await this.client.DeleteAsync("knowledgebases/delete-kb");
            Assert.Equal(HttpStatusCode.NotFound, (await this.client.GetAsync("knowledgebases/delete-kb/prod")).StatusCode);
        }

        [Fact]
        public async Task SynonymsAreReplacedAndMatchQuestions()
        {
            await this.Create("synonym-kb");
            var synonyms = new { synonyms = new[] { new { alterations = new[] { "phone", "blower" } } } };

            Assert.Equal(HttpStatusCode.NoContent, (await this.client.PatchAsync("synonyms/ReplaceSynonyms", RuntimeFactory.Json(synonyms))).StatusCode);

            var stored = JObject.Parse(await this.client.GetStringAsync("synonyms"));
            Assert.Equal(new[] { "phone", "blower" }, stored["synonyms"][0]["alterations"].Values<string>());
            var answer = await this.Ask("synonym-kb", new { question = "what is the support blower number", isTest = true });
            Assert.Equal(5, (int)answer["answers"][0]["id"]);
            // With blower taken as phone, the question matches QnA 5's question word for word,
            // which gives a score of 100.
            Assert.Equal(100, (double)answer["answers"][0]["score"]);
        }

        [Fact]
        public async Task RankerMapIsUpdatedAndWritten()
        {
            var response = await this.client.PutAsync("rankers", RuntimeFactory.Json(new { key = "de", rankerFileUri = "http://127.0.0.1/ranker-de.zip" }));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The key was sent as de and is read back as DE.
            Assert.Equal("http://127.0.0.1/ranker-de.zip", RuntimeConfig.RankerMap["DE"]);
            Assert.Contains("ranker-de.zip", File.ReadAllText(Path.Combine(RuntimeFactory.Settings["ConfigFilesPath"], "RankerMap.json")));
            // A ranker entry without a key is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await this.client.PutAsync("rankers", RuntimeFactory.Json(new { rankerFileUri = "x" }))).StatusCode);
        }

        [Fact]
        public async Task TermCountsAreShownAndRecountedFromTheIndex()
        {
            await this.client.PostAsync("knowledgebases/count-kb/create", RuntimeFactory.Json(new { qnaList = new[] { Qna(1, "Red apples.", null, "apples"), Qna(2, "Green apples.", null, "pears") } }));
            // "apples" is QnA 1's question and a word of QnA 2's answer, so both QnAs count toward
            // the 2.
            Assert.Equal(2, (int)JObject.Parse(await this.client.GetStringAsync("debugtermcounts"))["termCounts"]["count-kb"]["apples"]);

            var index = SearchServiceClient.Connect("test-search", null, 0).GetIndex("testkb");
            // Documents in the testkb index are keyed by knowledge base id and QnA id, so this
            // removes QnA 2 from the index alone.
            index.Delete(new[] { "count-kb_2" });
            // The counts change only on this forced recount from the index, which gives 1
            // afterwards.
            await this.client.PostAsync("forcetermcountrefresh", RuntimeFactory.Json(new { kbId = "count-kb" }));

            Assert.Equal(1, (int)JObject.Parse(await this.client.GetStringAsync("debugtermcounts"))["termCounts"]["count-kb"]["apples"]);
        }

        [Fact]
        public async Task KnowledgeBaseStepsFailWithTheirErrors()
        {
            await this.Create("error-kb");

            // Updating id 99, which the knowledge base lacks, gives UpdateKBFailed.
            var update = await this.client.PatchAsync("knowledgebases/error-kb/UpdateKb", RuntimeFactory.Json(new { update = new[] { Qna(99, "x", null, "x") } }));
            // Publishing a knowledge base that was never created gives PublishKBFailed.
            var publish = await this.client.PutAsync("knowledgebases/never-created", null);
            // draft is not one of the states that can be downloaded, so the reply is 400, as it is
            // for a changedSince value that cannot be read as a time.
            var state = await this.client.GetAsync("knowledgebases/error-kb/draft");
            var since = await this.client.GetAsync("knowledgebases/error-kb/test?changedSince=yesterday");

            Assert.Equal("UpdateKBFailed", (string)JObject.Parse(await update.Content.ReadAsStringAsync())["error"]["code"]);
            Assert.Equal("PublishKBFailed", (string)JObject.Parse(await publish.Content.ReadAsStringAsync())["error"]["code"]);
            Assert.Equal(HttpStatusCode.BadRequest, state.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, since.StatusCode);
        }

        /// <summary>
        /// Creates the knowledge base with the five ShopQnas.
        /// </summary>
        private Task Create(string kbId) => this.client.PostAsync($"knowledgebases/{kbId}/create", RuntimeFactory.Json(new { qnaList = ShopQnas }));

        private async Task<JObject> Ask(string kbId, object query)
        {
            var response = await this.client.PostAsync($"knowledgebases/{kbId}/generateAnswer", RuntimeFactory.Json(query));
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Downloads the given state of the knowledge base and returns its QnA ids in the order the
        /// reply lists them.
        /// </summary>
        private async Task<int[]> Ids(string kbId, string state)
        {
            var download = JObject.Parse(await this.client.GetStringAsync($"knowledgebases/{kbId}/{state}"));
            return download["qnaDocuments"].Select(q => (int)q["id"]).ToArray();
        }
    }
}
