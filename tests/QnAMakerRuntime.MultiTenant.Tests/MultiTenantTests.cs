/*
 * Integration tests that start the runtime in multi-tenant mode through a web host factory and
 * call it over HTTP, telling tenants apart by the Apim-Subscription-Id header. MultiTenantFactory
 * takes RuntimeFactory's shared settings and adds the multi-tenant keys, the secrets the key vault
 * store reads and endpoints at ConfigServiceUrl for sign-in and Azure calls. It also serves as its
 * own logger provider and logger, collecting every formatted message into one list. One static
 * factory serves every test, so the host, its stored data and the collected lines carry over from
 * test to test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Azure.Cosmos.Table;
using Microsoft.CognitiveServices.QnAMaker.Runtime;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QnAMakerRuntime.Tests
{
    /// <summary>
    /// The runtime in multi-tenant mode, with table storage in Azurite (started by the test
    /// command) and the sign-in and ARM stand-ins, its log lines kept.
    /// </summary>
    public class MultiTenantFactory : RuntimeFactory, ILoggerProvider, ILogger
    {
        /// <summary>
        /// The single shared instance; the host behind it starts once and keeps running across
        /// tests.
        /// </summary>
        public static readonly MultiTenantFactory MultiTenant = new MultiTenantFactory();

        public List<string> Logs { get; } = new List<string>();

        /// <summary>
        /// Every category gets this same object, so all lines end up in the one list whatever their
        /// source.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable BeginScope<TState>(TState state) => null;

        /// <summary>
        /// The provider itself filters nothing; which levels arrive still depends on the host's
        /// logging filters.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// The host logs from many threads and List is not thread-safe, so writes and the tests'
        /// reads both take a lock on Logs.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            lock (this.Logs)
            {
                // Only the formatted message is kept; level, event id and the exception object are
                // dropped, so tests can match on text alone.
                this.Logs.Add(formatter(state, exception));
            }
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // The KeyVaultSecrets: entries are what the key vault store reads: TableEncryptionKey
            // is hashed with SHA-256 into the AES key that wraps table content keys, and
            // MIApiKeySecretName names the MIClientSecret entry as the secret to fetch.
            var settings = new Dictionary<string, string>(Settings)
            {
                ["IsMultiTenant"] = "true",
                ["IsRefreshRuntimeConfigEnabled"] = "false",
                ["KeyVaultSecrets:TableEncryptionKey"] = "test-table-key",
                ["KeyVaultSecrets:MIClientSecret"] = "mi-secret",
                ["MIApiKeySecretName"] = "MIClientSecret",
                ["MIAuthContextEndpoint"] = ConfigServiceUrl + "/token",
                ["MIAzureEndpoint"] = ConfigServiceUrl,
                ["MIArmAudienceEndpoint"] = "https://management.azure.com/",
                ["MICongnitiveServiceEndpoint"] = "runtime-tests",
            };
            // In-memory values added here win over the same keys from sources added before them.
            builder.ConfigureAppConfiguration((context, config) => config.AddInMemoryCollection(settings));
            // Adds the factory next to the host's own providers, so lines are captured while still
            // being written as usual.
            builder.ConfigureLogging(logging => logging.AddProvider(this));
        }
    }

    public class MultiTenantTests
    {
        private readonly MultiTenantFactory factory = MultiTenantFactory.MultiTenant;

        [Fact]
        public async Task StartsWithMonitoringAndWarmStorage()
        {
            // Passes only if initException is the empty string: a null or missing field casts to
            // null and fails the comparison.
            var health = JObject.Parse(await this.Client("any").GetStringAsync("healthstatus"));

            Assert.Equal(string.Empty, (string)health["initException"]);
            // Read under the same lock the logger writes under, since the host may still be
            // logging.
            lock (this.factory.Logs)
            {
                Assert.Contains(this.factory.Logs, line => line.Contains("Container Starting Up"));
            }
        }

        [Fact]
        public async Task KnowledgeBasesAndEncryptedSynonymsArePerSubscription()
        {
            var owner = this.Client("sub-owner");
            var qnas = new[] { new { id = 1, answer = "Send it within 30 days.", questions = new[] { "How do I return an item?" } } };

            // The create call goes through the qnamaker/ path while the stranger and delete calls
            // use the shorter path, so both routes are exercised.
            Assert.Equal(HttpStatusCode.Created, (await owner.PostAsync("qnamaker/knowledgebases/mt-kb/create", RuntimeFactory.Json(new { qnaList = qnas }))).StatusCode);
            var synonyms = new { synonyms = new[] { new { alterations = new[] { "return", "send back" } } } };
            Assert.Equal(HttpStatusCode.NoContent, (await owner.PatchAsync("synonyms/ReplaceSynonyms/mt-kb", RuntimeFactory.Json(synonyms))).StatusCode);

            var answer = await owner.PostAsync("qnamaker/knowledgebases/mt-kb/generateAnswer", RuntimeFactory.Json(new { question = "how do I send back an item", isTest = true }));
            // The question says "send back" where the stored question says "return"; the test
            // expects a score of 100, so the synonym set just before must count as a match.
            Assert.Equal(100, (double)JObject.Parse(await answer.Content.ReadAsStringAsync())["answers"][0]["score"]);
            // Another subscription asking for the same kb id must get 404, so knowledge bases are
            // looked up per subscription.
            var stranger = await this.Client("sub-stranger").PostAsync("knowledgebases/mt-kb/generateAnswer", RuntimeFactory.Json(new { question = "return an item", isTest = true }));
            Assert.Equal(HttpStatusCode.NotFound, stranger.StatusCode);

            // Reads the row straight from development storage; partition key is the subscription
            // and row key the kb id.
            var table = CloudStorageAccount.Parse("UseDevelopmentStorage=true").CreateCloudTableClient().GetTableReference("Synonyms");
            var stored = (SynonymTableEntity)(await table.ExecuteAsync(TableOperation.Retrieve<SynonymTableEntity>("sub-owner", "mt-kb"))).Result;
            // The stored column must not contain the plain alteration while the API returns it in
            // clear, so the synonyms are encrypted on write and decrypted on read.
            Assert.DoesNotContain("send back", stored.EncryptedSynonyms);
            Assert.Equal("send back", (string)JObject.Parse(await owner.GetStringAsync("synonyms/mt-kb"))["synonyms"][0]["alterations"][1]);

            // The delete response is not checked; deletion is proven by the 404 on the next answer
            // call.
            await owner.DeleteAsync("knowledgebases/mt-kb");
            Assert.Equal(HttpStatusCode.NotFound, (await owner.PostAsync("knowledgebases/mt-kb/generateAnswer", RuntimeFactory.Json(new { question = "return", isTest = true }))).StatusCode);
        }

        [Fact]
        public async Task PrebuiltAnswersComeFromTheSentDocuments()
        {
            var documents = new[] { new { id = "bakery", text = "The bakery opens at 7am. Bread is baked daily." }, new { id = "parking", text = "Parking is free on Sundays." } };

            // No subscription header is sent; the documents travel in the request body.
            var response = await this.Client(null).PostAsync("generateAnswer", RuntimeFactory.Json(new { question = "is parking free", documents }));
            // Single() fails the test unless exactly one answer comes back.
            var answer = JObject.Parse(await response.Content.ReadAsStringAsync())["answers"].Single();

            Assert.Equal("parking", (string)answer["source"]);
            Assert.Equal("Parking is free on Sundays.", (string)answer["answerSpan"]["text"]);
            // The same call without documents must be rejected with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await this.Client(null).PostAsync("generateAnswer", RuntimeFactory.Json(new { question = "is parking free" }))).StatusCode);
        }

        [Fact]
        public async Task LinkedSearchKeyComesFromArm()
        {
            var request = new { csId = "cs-1", resourceIdUri = "/subscriptions/s/resourceGroups/rg/providers/Microsoft.Search/searchServices/testsearch" };

            var response = JObject.Parse(await (await this.Client(null).PostAsync("getLinkedAzureSearchKey", RuntimeFactory.Json(request))).Content.ReadAsStringAsync());

            Assert.Equal("linked-admin-key", (string)response["key"]);
        }

        /// <summary>
        /// Each call builds a new HttpClient on the shared host; a null subscription leaves the
        /// header off.
        /// </summary>
        private HttpClient Client(string subscription)
        {
            var client = this.factory.CreateClient();
            if (subscription != null)
            {
                client.DefaultRequestHeaders.Add("Apim-Subscription-Id", subscription);
            }

            return client;
        }
    }
}
