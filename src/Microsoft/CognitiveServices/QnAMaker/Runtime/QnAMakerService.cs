/*
 * Carries out knowledge base requests through the request context's IndexHelper. Edits go to the
 * test index, PublishKb copies a knowledge base's test QnAs into its prod index, and answers are
 * searched in either one. Each write to the test index recounts that knowledge base's terms into
 * termCounts and writes a Kb event, whose handler recounts on the other computers. GenerateAnswer
 * ranks candidates with RankerHelper against those counts. Given AzureTableStorage, a
 * StorageManager records which subscription holds each knowledge base. Feedback is queued on
 * ActiveLearningService for its clustering pass, and synonyms come from SynonymsProvider when one
 * is given, else from the search service's synonym map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Events;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Events.Models;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Exceptions;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Models;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Secrets;
using Microsoft.QnAMaker.Common.Constants;
using Microsoft.QnAMaker.Common.Constants.Enums;
using Microsoft.QnAMaker.Common.Exceptions;
using Microsoft.QnAMaker.Common.Interfaces;
using Microsoft.QnAMaker.Common.Models.DTOs;
using Microsoft.QnAMaker.Common.Models.Prebuilt;
using Microsoft.QnAMaker.Common.Models.Runtime.DTOs;
using Microsoft.QnAMaker.Common.Utilities;
using Microsoft.QnaMaker.Common.Runtime;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// The knowledge base jobs: create, update, publish, delete, download, answers, feedback,
    /// synonyms, rankers and term counts.
    /// </summary>
    public class QnAMakerService
    {
        /// <summary>
        /// Used as the candidate count when RuntimeConfig.AzureCandidatesToFetch is not positive.
        /// </summary>
        private const int DefaultCandidatesToFetch = 20;
        /// <summary>
        /// QnA ids made by ToSearchQnAs are all above zero, so -1 marks the default answer without
        /// colliding with a real QnA.
        /// </summary>
        private const int DefaultAnswerId = -1;
        private readonly IndexHelperProvider indexHelperProvider;
        private readonly RankerHelper rankerHelper;
        private readonly ITelemetryClient telemetryClient;
        private readonly string defaultAnswer;
        private readonly EventManager eventManager;
        private readonly ActiveLearningService activeLearningService;
        private readonly StorageManager storageManager;
        private readonly SynonymsProvider synonymsProvider;
        private readonly Action<bool, MultipleLanguagesState> refreshRuntimeLanguage;

        /// <summary>
        /// Per knowledge base, how many of its test QnAs hold each term.
        /// </summary>
        private readonly ConcurrentDictionary<string, Dictionary<string, int>> termCounts = new ConcurrentDictionary<string, Dictionary<string, int>>();

        public QnAMakerService(
            IndexHelperProvider indexHelperProvider,
            RankerHelper rankerHelper,
            ITelemetryClient telemetryClient,
            string defaultAnswer,
            EventManager eventManager,
            EndpointSettingsManager endpointSettingsManager,
            ActiveLearningService activeLearningService,
            Action<bool, MultipleLanguagesState> refreshRuntimeLanguage,
            RuntimeSettings runtimeSettings,
            AzureTableStorage azureTableStorage,
            SynonymsProvider synonymsProvider,
            SecretProvider secretProvider)
        {
            this.indexHelperProvider = indexHelperProvider;
            this.rankerHelper = rankerHelper;
            this.telemetryClient = telemetryClient;
            this.defaultAnswer = defaultAnswer;
            this.eventManager = eventManager;
            this.activeLearningService = activeLearningService;
            // With no table storage, storageManager stays null: CreateKb and DeleteKb skip the
            // subscription record, and GenerateAnswer does not require KnowledgeBaseTableEntity.
            this.storageManager = azureTableStorage == null ? null : new StorageManager(azureTableStorage);
            this.synonymsProvider = synonymsProvider;
            this.refreshRuntimeLanguage = refreshRuntimeLanguage;
            this.RuntimeSettings = runtimeSettings;
            // Kb events from other computers recount that knowledge base here. The null namespace
            // makes CountTerms read the test index named by the prefix alone.
            eventManager.RegisterHandler(RuntimeEventType.Kb, e => this.RefreshTermCounts(e.KbId, null));
        }

        public RuntimeSettings RuntimeSettings { get; }

        /// <summary>
        /// The index client; with multiple test indexes on, the caller's id names its test index.
        /// </summary>
        public Task<AzureSearchIndexer> GetIndexClient(QnaRequestContext qnaRequestContext)
        {
            if (RuntimeConfig.EnableMultipleTestIndex)
            {
                // Writes into the caller's context, so every later step of the same request uses
                // CSId as the test namespace. The indexer returned is the one shared instance
                // either way.
                qnaRequestContext.TestKbNamespace = qnaRequestContext.CSId;
            }

            return Task.FromResult(this.indexHelperProvider.GetAzureSearchIndexer());
        }

        /// <summary>
        /// Writes the knowledge base's QnAs into the test index, replacing any it had; in
        /// multi-tenant mode the caller's subscription then holds the knowledge base.
        /// </summary>
        public async Task<bool> CreateKb(string kbId, CreateKbRuntimeInput input, QnaRequestContext qnaRequestContext)
        {
            input.ThrowIfNull(nameof(input));
            var indexer = qnaRequestContext.IndexHelper;
            var ns = qnaRequestContext.TestKbNamespace;
            // Unspecified becomes the default language. UploadTestQnAs records a language only
            // when the index has none yet, so a later create in another language leaves the
            // recorded one unchanged.
            var language = input.Language == Language.Unspecified ? LanguageConstants.DefaultLanguage : input.Language;

            // Deleting first turns create into a replace; without it, QnAs of an earlier knowledge
            // base with this id that the input lacks would stay in the index.
            indexer.DeleteTestKb(ns, kbId);
            // With lastId 0, ids above zero are kept and the rest are numbered after the largest
            // given id. For example, input ids 0, 5, 0 become 6, 5, 7.
            indexer.UploadTestQnAs(ns, language, ToSearchQnAs(kbId, input.QnaList ?? new List<QnADTO>(), 0));

            if (this.storageManager != null)
            {
                await this.storageManager.AddKnowledgebase(qnaRequestContext.CSId, kbId);
            }

            this.OnKbChanged(kbId, ns);
            this.refreshRuntimeLanguage(false, qnaRequestContext.MultipleLanguagesState);
            return true;
        }

        /// <summary>
        /// Deletes the listed QnA ids, replaces the updated QnAs by id and adds the new ones under
        /// new ids, in the test index.
        /// </summary>
        public Task<bool> UpdateKb(string kbId, UpdateKbRuntimeInput input, QnaRequestContext qnaRequestContext)
        {
            input.ThrowIfNull(nameof(input));
            var indexer = qnaRequestContext.IndexHelper;
            var ns = qnaRequestContext.TestKbNamespace;
            // A missing test index counts as an empty knowledge base, so any update then fails the
            // check below.
            var existing = indexer.GetQnAs(kbId, false, ns) ?? new List<AzureSearchQnA>();

            // Every updated id is checked before any delete or upload, so a request naming an
            // unknown id changes nothing.
            var missing = (input.Update ?? new List<QnADTO>()).Where(q => !existing.Any(e => e.QnaId == q.Id)).Select(q => q.Id).ToList();
            if (missing.Any())
            {
                throw new UpdateKBException($"Knowledge base {kbId} has no QnA with id {string.Join(", ", missing)}.");
            }

            // Deletes run before the upload, so an id that is both deleted and updated ends up
            // present again.
            indexer.DeleteTestQnAs(ns, (input.Delete ?? new List<int>()).Select(id => AzureSearchQnA.DocumentId(kbId, id)));
            // existing was read before the delete, so deleted ids still count here and added QnAs
            // cannot reuse them. For example, with ids 1 to 4, deleting 4 and adding two gives the
            // new QnAs ids 5 and 6.
            var lastId = existing.Select(q => q.QnaId).DefaultIfEmpty(0).Max();
            // Updated QnAs keep their verified ids, while added ones get new ids whatever ids they
            // carry. Both sequences are lazy and are built when UploadTestQnAs enumerates them.
            var written = ToSearchQnAs(kbId, input.Update ?? new List<QnADTO>(), lastId)
                .Concat(ToSearchQnAs(kbId, input.Add ?? new List<QnADTO>(), lastId, newIds: true));
            // The language given here takes effect only when the test index does not exist yet.
            indexer.UploadTestQnAs(ns, LanguageConstants.DefaultLanguage, written);

            this.OnKbChanged(kbId, ns);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Copies the knowledge base's test QnAs into its prod index.
        /// </summary>
        public Task<bool> PublishKb(string kbId, QnaRequestContext qnaRequestContext)
        {
            var qnas = qnaRequestContext.IndexHelper.GetQnAs(kbId, false, qnaRequestContext.TestKbNamespace);
            // IsNullOrEmpty covers both a missing test index (null) and a knowledge base with no
            // QnAs.
            if (qnas.IsNullOrEmpty())
            {
                throw new PublishKBException($"Knowledge base {kbId} has no QnAs to publish.");
            }

            // The prod index is emptied before these are uploaded, so QnAs removed since the last
            // publish are gone from prod as well.
            qnaRequestContext.IndexHelper.PublishKb(kbId, qnas);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Deletes the test QnAs ("test"), the prod index ("prod") or both (no state), and with
        /// both the subscription's record of the knowledge base.
        /// </summary>
        public async Task<bool> DeleteKb(string kbId, string state, QnaRequestContext qnaRequestContext)
        {
            var indexer = qnaRequestContext.IndexHelper;
            var ns = qnaRequestContext.TestKbNamespace;
            // A null or empty state means both indexes. ParseState throws BadArgumentException for
            // anything other than test or prod, ignoring case.
            bool? isProd = string.IsNullOrEmpty(state) ? null : ParseState(state);

            if (isProd != true)
            {
                indexer.DeleteTestKb(ns, kbId);
                // The term counts come only from test QnAs, so they are dropped only when the test
                // QnAs are deleted.
                this.termCounts.TryRemove(kbId, out _);
            }

            if (isProd != false)
            {
                indexer.DeleteProdIndex(kbId);
            }

            if (isProd == null && this.storageManager != null)
            {
                // The subscription's record is removed only when both the test QnAs and the prod
                // index are deleted.
                await this.storageManager.DeleteKnowledgebase(qnaRequestContext.CSId, kbId);
            }

            return true;
        }

        /// <summary>
        /// The knowledge base's QnAs in the state, of the source and changed after changedSince
        /// when given; null when the state holds none of the knowledge base.
        /// </summary>
        public async Task<QnADocumentsDTO> DownloadKb(string kbId, string state, QnaRequestContext qnaRequestContext, string source, string changedSince, bool includeUnstructured)
        {
            var isProd = ParseState(state);
            DateTime since = DateTime.MinValue;
            // With a null changedSince, since stays MinValue. A value without a zone is read as
            // UTC, and one with an offset is converted to UTC.
            if (changedSince != null && !DateTime.TryParse(changedSince, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out since))
            {
                throw new BadArgumentException($"changedSince '{changedSince}' is not a date.");
            }

            // Null select fields download every stored field.
            var qnas = await qnaRequestContext.IndexHelper.DownloadKb(kbId, isProd, qnaRequestContext, includeUnstructured, null);
            if (qnas.IsNullOrEmpty())
            {
                return null;
            }

            return new QnADocumentsDTO
            {
                QnaDocuments = qnas
                    .Where(q => source == null || string.Equals(q.Source, source, StringComparison.OrdinalIgnoreCase))
                    .Where(q => q.LastUpdatedTimestamp > since)
                    .OrderBy(q => q.QnaId)
                    .Select(q => new QnADTO
                    {
                        Id = q.QnaId,
                        Answer = q.Answer,
                        Source = q.Source,
                        Questions = q.Questions,
                        Context = new QnAContextDTO { Prompts = q.Prompts ?? new List<PromptDTO>() },
                        AlternateQuestions = q.AlternateQuestions,
                        LastUpdatedTimestamp = q.LastUpdatedTimestamp,
                    })
                    .ToList(),
            };
        }

        /// <summary>
        /// The best answers from the test or prod index: search candidates for the question and
        /// its synonyms, ranked with the synonyms applied; the default answer when none matches.
        /// Null when the index does not exist or, in multi-tenant mode, the caller's subscription
        /// does not hold the knowledge base.
        /// </summary>
        public async Task<QnASearchResultList> GenerateAnswer(string kbId, QueryDTO query, QnaRequestContext qnaRequestContext)
        {
            // Runs before any search or synonym lookup, so an unregistered caller costs no index
            // call.
            if (this.storageManager != null && qnaRequestContext.KnowledgeBaseTableEntity == null)
            {
                return null;
            }

            var stopwatch = Stopwatch.StartNew();
            // Null from either source becomes an empty list, and the text then goes through
            // unchanged.
            var synonyms = (this.synonymsProvider != null ? this.synonymsProvider.GetSynonyms(qnaRequestContext.SynonymsTableEntity) : qnaRequestContext.IndexHelper.GetSynonyms())
                ?? new List<List<string>>();
            // Maps each alteration to its group's first word. For example, with the group car,
            // auto, automobile, "Auto loan" becomes "car loan".
            var question = ApplySynonyms(query.Question, synonyms);
            // Searches the raw question plus every word of each group whose first word appears in
            // the normalized question, so QnAs written with any alteration are found. For example,
            // "Auto loan" searches for "Auto loan car auto automobile".
            var searchText = string.Join(" ", synonyms.Where(g => ContainsWord(question, g[0])).SelectMany(g => g).Prepend(query.Question));
            var top = RuntimeConfig.AzureCandidatesToFetch > 0 ? RuntimeConfig.AzureCandidatesToFetch : DefaultCandidatesToFetch;

            // The prod index is searched unless the query is a test; null means that index does
            // not exist.
            var candidates = qnaRequestContext.IndexHelper.Search(kbId, !query.IsTest, qnaRequestContext.TestKbNamespace, searchText, top);
            if (candidates == null)
            {
                return null;
            }

            var searchLatency = stopwatch.ElapsedMilliseconds;
            // Counts are taken on a knowledge base's first query and then cached. They are read
            // from the test index even for prod queries.
            var counts = this.termCounts.GetOrAdd(kbId, id => this.CountTerms(id, qnaRequestContext.TestKbNamespace));
            // A candidate's score is the best of its questions and its answer, after synonyms are
            // normalized on both sides. Score > 0 drops candidates that share no term even with a
            // zero threshold.
            var answers = candidates
                .Select(c => (Qna: c, Score: c.Questions.Append(c.Answer).Max(text => this.rankerHelper.Score(question, ApplySynonyms(text, synonyms), counts))))
                .Where(c => c.Score > 0 && c.Score >= query.ScoreThreshold)
                .OrderByDescending(c => c.Score)
                .Take(query.Top)
                .Select(c => new QnASearchResult
                {
                    Id = c.Qna.QnaId,
                    Answer = c.Qna.Answer,
                    Score = c.Score,
                    Source = c.Qna.Source,
                    Questions = c.Qna.Questions,
                    Context = new QnAContextDTO { Prompts = c.Qna.Prompts ?? new List<PromptDTO>() },
                    AnswerSpan = query.AnswerSpanRequest?.Enable == true ? this.rankerHelper.GetAnswerSpan(question, c.Qna.Answer, counts) : null,
                })
                .ToList();

            // When nothing passes, a single result carries the default answer with id -1 and score
            // 0.
            if (answers.Count == 0)
            {
                answers.Add(new QnASearchResult { Id = DefaultAnswerId, Answer = this.defaultAnswer, Score = 0, Questions = new List<string>() });
            }

            var result = new QnASearchResultList { Answers = answers };
            if (query.Debug)
            {
                // Search latency covers the synonym work and the search. Ranker latency covers
                // counting terms, which on first use reads the whole knowledge base, and scoring.
                result.DebugInfo = new DebugInfoDTO
                {
                    LatencyDebugInfo = new LatencyDebugInfoDTO
                    {
                        ContextSettingLatencyInMs = qnaRequestContext.ContextSettingLatencyInMs,
                        SearchLatencyInMs = searchLatency,
                        RankerLatencyInMs = stopwatch.ElapsedMilliseconds - searchLatency,
                    },
                };
            }

            return result;
        }

        /// <summary>
        /// The documents of the query that best match its question, each with its best sentence as
        /// the answer span; term counts are taken over those documents.
        /// </summary>
        public Task<QnASearchResultList> PrebuiltGenerateAnswer(PrebuiltQuery prebuiltQuery)
        {
            // Terms are counted over the query's own documents, one text each, so no index is
            // read. Each result's id is the document's position in the query.
            var counts = this.rankerHelper.CountTerms(prebuiltQuery.Documents.Select(d => new[] { d.Text }));
            var answers = prebuiltQuery.Documents
                .Select((document, index) => new QnASearchResult
                {
                    Id = index,
                    Answer = document.Text,
                    Source = document.Id,
                    Score = this.rankerHelper.Score(prebuiltQuery.Question, document.Text, counts),
                    AnswerSpan = this.rankerHelper.GetAnswerSpan(prebuiltQuery.Question, document.Text, counts),
                })
                .Where(a => a.Score > 0)
                .OrderByDescending(a => a.Score)
                .Take(prebuiltQuery.Top)
                .ToList();
            return Task.FromResult(new QnASearchResultList { Answers = answers });
        }

        /// <summary>
        /// Keeps the feedback for the next active learning clustering pass.
        /// </summary>
        public Task<bool> UpdateFeedbackRecords(string kbId, FeedbackRecordsDTO feedbackRecords, QnaRequestContext qnaRequestContext)
        {
            // Feedback is only queued here. ClusterFeedback leaves the queue untouched while
            // active learning is off, so the records are written at the first pass after it is
            // turned on.
            this.activeLearningService.AddFeedback(kbId, qnaRequestContext.TestKbNamespace, feedbackRecords.FeedbackRecords);
            return Task.FromResult(true);
        }

        /// <summary>
        /// The synonym groups (multi-tenant: the caller's for the knowledge base); null when none
        /// were ever stored.
        /// </summary>
        public async Task<SynonymsDTO> DownloadSynonyms(QnaRequestContext qnaRequestContext, string kbId)
        {
            var synonyms = this.synonymsProvider != null
                ? await this.synonymsProvider.DownloadSynonyms(qnaRequestContext.CSId, kbId)
                : qnaRequestContext.IndexHelper.GetSynonyms();
            // Null stays null so callers can tell "never stored" apart from an empty set of
            // groups.
            return synonyms == null ? null : new SynonymsDTO { Synonyms = synonyms.Select(g => new AlterationsDTO { Alterations = g }).ToList() };
        }

        /// <summary>
        /// Replaces the synonym groups; each needs words without commas.
        /// </summary>
        public async Task<ReplaceSynonymsOutput> ReplaceSynonyms(List<AlterationsDTO> synonyms, QnaRequestContext qnaRequestContext, string kbId)
        {
            // A null group or a null alteration list yields a null entry, which the check below
            // rejects.
            var groups = synonyms.Select(s => s?.Alterations?.Select(a => a?.Trim()).ToList()).ToList();
            // The synonym map stores each group as one comma-joined rule and GetSynonyms splits it
            // on commas, so an alteration holding a comma would come back as two words.
            if (groups.Any(g => g.IsNullOrEmpty() || g.Any(a => string.IsNullOrEmpty(a) || a.Contains(','))))
            {
                throw new BadArgumentException("Each synonym group needs alterations that are not empty and hold no comma.");
            }

            if (this.synonymsProvider != null)
            {
                await this.synonymsProvider.ReplaceSynonyms(qnaRequestContext.CSId, kbId, groups);
            }
            else
            {
                qnaRequestContext.IndexHelper.SetSynonyms(groups);
            }

            return new ReplaceSynonymsOutput { AreSynonymsReplaced = true };
        }

        public Task UpdateRankerAsync(string csId, string key, string rankerFileUri)
        {
            this.rankerHelper.UpdateRankerMap(key, rankerFileUri);
            return Task.CompletedTask;
        }

        public DebugTermCountResponse GetDebugTermCountResponse()
        {
            // Only the outer dictionary is new; its values are the cached count dictionaries
            // themselves.
            return new DebugTermCountResponse { TermCounts = this.termCounts.ToDictionary(kb => kb.Key, kb => kb.Value) };
        }

        /// <summary>
        /// Counts the terms of the given knowledge base again, or of every counted one.
        /// </summary>
        public Task<bool> ForceTermCountRefreshAsync(ForceTermCountRefreshDTO refreshDTO)
        {
            // Without a knowledge base id, only knowledge bases already counted are refreshed. The
            // null namespace reads the test index named by the prefix alone.
            var kbIds = refreshDTO?.KbId != null ? new List<string> { refreshDTO.KbId } : this.termCounts.Keys.ToList();
            kbIds.ForEach(kbId => this.RefreshTermCounts(kbId, null));
            return Task.FromResult(true);
        }

        public Task AddCmekForTests(string testKbNamespace, string keyUrl, string csId)
        {
            // Goes to the shared indexer instead of the request context, and creates the test
            // index when it is missing.
            this.indexHelperProvider.GetAzureSearchIndexer().SetTestIndexEncryptionKey(testKbNamespace, keyUrl);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The service's own hooks: a forced active learning clustering pass; a body with no flag
        /// set is only logged.
        /// </summary>
        public Task CallIntegrationTestHooks(IntegrationTestHooksDTO integrationTestHooksDTO)
        {
            if (integrationTestHooksDTO.ForceActiveLearningClustering)
            {
                // This does nothing while active learning is off.
                this.activeLearningService.ClusterFeedback();
            }
            else
            {
                this.telemetryClient.TrackInfo("Integration test hook with no flag set", integrationTestHooksDTO.GetPropertiesDictionary());
            }

            return Task.CompletedTask;
        }

        private void RefreshTermCounts(string kbId, string testKbNamespace)
        {
            // The whole dictionary is replaced, so a query already holding the old counts goes on
            // with an unchanged set.
            this.termCounts[kbId] = this.CountTerms(kbId, testKbNamespace);
        }

        /// <summary>
        /// Counts the knowledge base's terms again and tells the other computers to do so.
        /// </summary>
        private void OnKbChanged(string kbId, string testKbNamespace)
        {
            // Counting comes before the event, so this computer is current before the others are
            // told. EventManager only records this computer's own event, so the recount is not
            // repeated here.
            this.RefreshTermCounts(kbId, testKbNamespace);
            this.eventManager.WriteEvent(new RuntimeEvent { EventType = RuntimeEventType.Kb, KbId = kbId });
        }

        private static bool ParseState(string state)
        {
            // Matching ignores case, so "Prod" also selects prod. A null state reaches the default
            // arm and throws.
            return state?.ToLowerInvariant() switch
            {
                "test" => false,
                "prod" => true,
                _ => throw new BadArgumentException($"State '{state}' is neither test nor prod."),
            };
        }

        /// <summary>
        /// QnAs without an id, or all when newIds is set, get ids after lastId and the given ids.
        /// </summary>
        private static IEnumerable<AzureSearchQnA> ToSearchQnAs(string kbId, IEnumerable<QnADTO> qnas, int lastId, bool newIds = false)
        {
            var list = qnas.ToList();
            // With newIds set, numbering starts right after lastId. Otherwise it starts after the
            // larger of lastId and the largest given id, so kept ids and new ones never collide.
            // For example, with lastId 4 and newIds set, QnAs carrying ids 2 and 0 get 5 and 6.
            lastId = newIds ? lastId : Math.Max(lastId, list.Select(q => q.Id).DefaultIfEmpty(0).Max());
            foreach (var qna in list)
            {
                // Ids of zero or below are renumbered along with those replaced by newIds.
                var id = qna.Id > 0 && !newIds ? qna.Id : ++lastId;
                yield return new AzureSearchQnA
                {
                    Id = AzureSearchQnA.DocumentId(kbId, id),
                    KbId = kbId,
                    QnaId = id,
                    Questions = qna.Questions ?? new List<string>(),
                    Answer = qna.Answer,
                    Source = qna.Source,
                    Prompts = qna.Context?.Prompts,
                    LastUpdatedTimestamp = DateTime.UtcNow,
                };
            }
        }

        /// <summary>
        /// Writes every alteration of a synonym group as the group's first one.
        /// </summary>
        private static string ApplySynonyms(string text, List<List<string>> synonyms)
        {
            foreach (var group in synonyms)
            {
                // Longer alterations go first, so "new york city" is replaced whole before "new
                // york" could match inside it. Regex.Escape makes the alteration's characters
                // literal, and \b stops "auto" from matching inside "automatic".
                foreach (var alteration in group.Skip(1).OrderByDescending(a => a.Length))
                {
                    // Null text becomes an empty string once a replacement runs; with no
                    // alterations at all, the text is returned as given, which may be null.
                    text = Regex.Replace(text ?? string.Empty, $@"\b{Regex.Escape(alteration)}\b", group[0], RegexOptions.IgnoreCase);
                }
            }

            return text;
        }

        private static bool ContainsWord(string text, string word)
        {
            return Regex.IsMatch(text ?? string.Empty, $@"\b{Regex.Escape(word)}\b", RegexOptions.IgnoreCase);
        }

        private Dictionary<string, int> CountTerms(string kbId, string testKbNamespace)
        {
            var qnas = this.indexHelperProvider.GetAzureSearchIndexer().GetQnAs(kbId, false, testKbNamespace) ?? new List<AzureSearchQnA>();
            // Each QnA's questions and answer count as the texts of one document. A missing test
            // index gives counts over no documents.
            return this.rankerHelper.CountTerms(qnas.Select(q => q.Questions.Append(q.Answer)));
        }
    }
}
