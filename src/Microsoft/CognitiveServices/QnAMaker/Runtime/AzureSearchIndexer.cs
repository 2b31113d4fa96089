using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.Search.StandIn;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Exceptions;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Models;
using Microsoft.QnAMaker.Common.Constants.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Client of the search service's indexes: the test index shared by the knowledge bases (one
    /// per test namespace), one prod index per published knowledge base, and the synonym map.
    /// </summary>
    public class AzureSearchIndexer
    {
        private const string TestIndexPrefix = "testkb";
        private const string ProdIndexPrefix = "kb-";
        private const string LanguageProperty = "language";
        private const string EncryptionKeyUrlProperty = "encryptionKeyUrl";
        private const string SynonymMapName = "synonym-map";
        private static readonly string[] SearchFields = { "questions", "answer" };
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
        });

        private readonly SearchServiceClient searchService;

        public AzureSearchIndexer(SearchServiceClient searchService)
        {
            this.searchService = searchService;
        }

        public Language GetTestIndexLanguage(string testKbNamespace, MultipleLanguagesState multipleLanguagesState)
        {
            return this.GetTestIndexLanguage(testKbNamespace, null, multipleLanguagesState);
        }

        /// <summary>
        /// The language the test index was created with; Unspecified when there is none yet.
        /// </summary>
        public Language GetTestIndexLanguage(string testKbNamespace, string kbId, MultipleLanguagesState multipleLanguagesState)
        {
            var index = this.searchService.GetIndex(TestIndexName(testKbNamespace));
            return index != null && index.Properties.TryGetValue(LanguageProperty, out var value) && Enum.TryParse(value, out Language language)
                ? language
                : Language.Unspecified;
        }

        /// <summary>
        /// Writes the QnAs into the test index; the first write records the index's language.
        /// </summary>
        public void UploadTestQnAs(string testKbNamespace, Language language, IEnumerable<AzureSearchQnA> qnas)
        {
            var index = this.CreateIndex(TestIndexName(testKbNamespace));
            index.Properties.TryAdd(LanguageProperty, language.ToString());
            index.Upload(qnas.Select(q => JObject.FromObject(q, Serializer)));
        }

        public void DeleteTestQnAs(string testKbNamespace, IEnumerable<string> ids)
        {
            this.searchService.GetIndex(TestIndexName(testKbNamespace))?.Delete(ids);
        }

        /// <summary>
        /// Deletes all the knowledge base's QnAs from the test index.
        /// </summary>
        public void DeleteTestKb(string testKbNamespace, string kbId)
        {
            this.DeleteTestQnAs(testKbNamespace, this.GetQnAs(kbId, false, testKbNamespace, new[] { "id" })?.Select(q => q.Id) ?? Enumerable.Empty<string>());
        }

        /// <summary>
        /// Adds the questions to the stored alternate questions of each QnA.
        /// </summary>
        public void AddAlternateQuestions(string testKbNamespace, IDictionary<string, List<string>> questionsById)
        {
            var index = this.searchService.GetIndex(TestIndexName(testKbNamespace));
            if (index == null)
            {
                return;
            }

            var stored = index.Search("*", d => questionsById.ContainsKey((string)d["id"]), SearchFields, int.MaxValue).Select(d => d.ToObject<AzureSearchQnA>(Serializer));
            index.Merge(stored.Select(q => JObject.FromObject(
                new { q.Id, AlternateQuestions = (q.AlternateQuestions ?? new List<string>()).Union(questionsById[q.Id]).ToList() }, Serializer)));
        }

        /// <summary>
        /// The knowledge base's QnAs in the test or prod index, with only the selected fields when
        /// some are given; null when that index does not exist.
        /// </summary>
        public List<AzureSearchQnA> GetQnAs(string kbId, bool isProd, string testKbNamespace, IList<string> selectFields = null)
        {
            return this.Search(kbId, isProd, testKbNamespace, "*", int.MaxValue, selectFields);
        }

        public Task<List<AzureSearchQnA>> DownloadKb(string kbId, bool isProd, QnaRequestContext qnaRequestContext, bool includeUnstructured, List<string> selectFields)
        {
            return Task.FromResult(this.GetQnAs(kbId, isProd, qnaRequestContext.TestKbNamespace, selectFields));
        }

        /// <summary>
        /// The knowledge base's QnAs that hold terms of the text, best matches first; null when the
        /// index does not exist.
        /// </summary>
        public List<AzureSearchQnA> Search(string kbId, bool isProd, string testKbNamespace, string text, int top, IList<string> selectFields = null)
        {
            var index = this.searchService.GetIndex(isProd ? ProdIndexName(kbId) : TestIndexName(testKbNamespace));
            return index?.Search(text, d => (string)d["kbId"] == kbId, SearchFields, top, selectFields)
                .Select(d => d.ToObject<AzureSearchQnA>(Serializer))
                .ToList();
        }

        /// <summary>
        /// Replaces the content of the knowledge base's prod index, creating it when missing.
        /// </summary>
        public void PublishKb(string kbId, List<AzureSearchQnA> qnas)
        {
            var index = this.CreateIndex(ProdIndexName(kbId));
            index.Delete(index.Search("*", null, SearchFields, int.MaxValue).Select(d => (string)d["id"]));
            index.Upload(qnas.Select(q => JObject.FromObject(q, Serializer)));
        }

        public bool DeleteProdIndex(string kbId)
        {
            return this.searchService.DeleteIndex(ProdIndexName(kbId));
        }

        /// <summary>
        /// The synonym groups; null when none were ever stored.
        /// </summary>
        public List<List<string>> GetSynonyms()
        {
            return this.searchService.GetSynonymMap(SynonymMapName)?.Select(rule => rule.Split(',').ToList()).ToList();
        }

        public void SetSynonyms(IEnumerable<List<string>> synonyms)
        {
            this.searchService.SetSynonymMap(SynonymMapName, synonyms.Select(group => string.Join(",", group)));
        }

        /// <summary>
        /// Sets the customer-managed key URL of the namespace's test index, creating the index
        /// when missing.
        /// </summary>
        public void SetTestIndexEncryptionKey(string testKbNamespace, string keyUrl)
        {
            this.CreateIndex(TestIndexName(testKbNamespace)).Properties[EncryptionKeyUrlProperty] = keyUrl;
        }

        private static string TestIndexName(string testKbNamespace)
        {
            return string.IsNullOrEmpty(testKbNamespace) ? TestIndexPrefix : $"{TestIndexPrefix}-{testKbNamespace.ToLowerInvariant()}";
        }

        private static string ProdIndexName(string kbId)
        {
            return ProdIndexPrefix + kbId.ToLowerInvariant();
        }

        private SearchIndex CreateIndex(string name)
        {
            try
            {
                return this.searchService.CreateIndex(name);
            }
            catch (SearchQuotaException ex)
            {
                throw new IndexQuotaExceededException(ex.Message);
            }
        }
    }
}
