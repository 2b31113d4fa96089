// Stand-in for the model-based ranker and answer-span model, which no package can provide here:
// a candidate's score is a plain term-weight (cosine) similarity between the question and its
// text on a 0-100 scale, each term weighing 1 / (1 + the number of the knowledge base's QnAs that
// hold it), and the answer span is the answer's sentence that scores best against the question.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.QnAMaker.Common.Interfaces;
using Microsoft.QnAMaker.Common.Models.DTOs;
using Microsoft.QnaMaker.Common.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Scores answer candidates against a question and keeps the ranker map.
    /// </summary>
    public class RankerHelper
    {
        private const string RankerMapFileName = "RankerMap.json";
        private readonly string configFilesPath;
        private readonly ITelemetryClient telemetryClient;

        public RankerHelper(string configFilesPath, string configFilesPathOld, string computerName, bool isMultiTenant, StorageManager storageManager, ITelemetryClient telemetryClient)
        {
            this.configFilesPath = configFilesPath;
            this.telemetryClient = telemetryClient;
        }

        /// <summary>
        /// Lower-case terms split on RuntimeConfig.TokenizerCharacters when set, else on every
        /// character that is not a letter or digit; with n-grams on, each pair of neighbouring
        /// words is a term too.
        /// </summary>
        public List<string> Tokenize(string text)
        {
            text = (text ?? string.Empty).ToLowerInvariant();
            var separators = RuntimeConfig.TokenizerCharacters;
            var words = (separators?.Length > 0 ? text.Split(separators) : Regex.Split(text, @"[^\p{L}\p{N}]+"))
                .Where(w => w.Length > 0)
                .ToList();
            if (RuntimeConfig.EnableNgram)
            {
                words.AddRange(words.Zip(words.Skip(1), (first, second) => first + " " + second).ToList());
            }

            return words;
        }

        /// <summary>
        /// For each term, how many of the documents (each a group of texts) hold it.
        /// </summary>
        public Dictionary<string, int> CountTerms(IEnumerable<IEnumerable<string>> documents)
        {
            return documents
                .SelectMany(texts => texts.SelectMany(this.Tokenize).Distinct())
                .GroupBy(term => term)
                .ToDictionary(g => g.Key, g => g.Count());
        }

        /// <summary>
        /// Similarity of the text to the question, 0 (no shared term) to 100 (the same terms).
        /// </summary>
        public double Score(string question, string text, IDictionary<string, int> termCounts)
        {
            var questionTerms = this.Tokenize(question).ToHashSet();
            var textTerms = this.Tokenize(text).ToHashSet();
            double Weight(string term)
            {
                termCounts.TryGetValue(term, out var count);
                return Math.Pow(1.0 / (1 + count), 2);
            }

            var shared = questionTerms.Intersect(textTerms).Sum(Weight);
            return shared == 0 ? 0 : Math.Round(100 * shared / Math.Sqrt(questionTerms.Sum(Weight) * textTerms.Sum(Weight)), 2);
        }

        /// <summary>
        /// The answer's sentence that best matches the question.
        /// </summary>
        public AnswerSpanDTO GetAnswerSpan(string question, string answer, IDictionary<string, int> termCounts)
        {
            return Regex.Matches(answer ?? string.Empty, @"[^.!?\n]+[.!?]*")
                .Where(m => m.Value.Trim().Length > 0)
                .Select(m =>
                {
                    var start = m.Index + (m.Value.Length - m.Value.TrimStart().Length);
                    var text = m.Value.Trim();
                    return new AnswerSpanDTO { Text = text, Score = this.Score(question, text, termCounts), StartIndex = start, EndIndex = start + text.Length - 1 };
                })
                .OrderByDescending(span => span.Score)
                .FirstOrDefault();
        }

        /// <summary>
        /// Maps the key to the ranker file URI in RuntimeConfig.RankerMap and writes the map to its
        /// file under the config folder.
        /// </summary>
        public void UpdateRankerMap(string key, string rankerFileUri)
        {
            lock (this)
            {
                var rankerMap = new Dictionary<string, string>(RuntimeConfig.RankerMap ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
                {
                    [key] = rankerFileUri,
                };
                Directory.CreateDirectory(this.configFilesPath);
                // Written with its own resolver: the shared camel-case one would cache a contract that
                // changes the keys of every dictionary the API returns.
                var json = JsonConvert.SerializeObject(rankerMap, new JsonSerializerSettings { ContractResolver = new DefaultContractResolver() });
                File.WriteAllText(Path.Combine(this.configFilesPath, RankerMapFileName), json);
                RuntimeConfig.RankerMap = rankerMap;
            }

            this.telemetryClient.TrackInfo($"Ranker map: {key} -> {rankerFileUri}");
        }
    }
}
