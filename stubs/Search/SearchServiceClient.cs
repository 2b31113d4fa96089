// Stand-in for the Azure Cognitive Search service: an in-process search service per service
// name, holding named indexes of JSON documents (keyed by their "id" field), index properties
// (such as a customer-managed key URL), synonym maps and a fixed maximum number of indexes.
// Search is a plain term match. Any admin key is accepted.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Search.StandIn
{
    public class SearchServiceClient
    {
        private static readonly ConcurrentDictionary<string, SearchServiceClient> Services = new ConcurrentDictionary<string, SearchServiceClient>();
        private readonly Dictionary<string, SearchIndex> indexes = new Dictionary<string, SearchIndex>();
        private readonly ConcurrentDictionary<string, List<string>> synonymMaps = new ConcurrentDictionary<string, List<string>>();

        private SearchServiceClient(int maxIndexes)
        {
            this.MaxIndexes = maxIndexes;
        }

        public int MaxIndexes { get; }

        /// <summary>
        /// The service of that name; the first connection fixes its maximum number of indexes.
        /// </summary>
        public static SearchServiceClient Connect(string serviceName, string adminKey, int maxIndexes)
        {
            return Services.GetOrAdd(serviceName, name => new SearchServiceClient(maxIndexes));
        }

        public SearchIndex GetIndex(string indexName)
        {
            lock (this.indexes)
            {
                return this.indexes.TryGetValue(indexName, out var index) ? index : null;
            }
        }

        /// <summary>
        /// Creates the index, or gives the one of that name; throws SearchQuotaException when the
        /// service already holds its maximum number of indexes.
        /// </summary>
        public SearchIndex CreateIndex(string indexName)
        {
            lock (this.indexes)
            {
                if (this.indexes.TryGetValue(indexName, out var existing))
                {
                    return existing;
                }

                if (this.indexes.Count >= this.MaxIndexes)
                {
                    throw new SearchQuotaException($"The service holds its maximum of {this.MaxIndexes} indexes.");
                }

                return this.indexes[indexName] = new SearchIndex(indexName);
            }
        }

        public bool DeleteIndex(string indexName)
        {
            lock (this.indexes)
            {
                return this.indexes.Remove(indexName);
            }
        }

        /// <summary>
        /// Rules of a synonym map, each a comma-separated group of equivalent words.
        /// </summary>
        public List<string> GetSynonymMap(string name)
        {
            return this.synonymMaps.TryGetValue(name, out var rules) ? rules.ToList() : null;
        }

        public void SetSynonymMap(string name, IEnumerable<string> rules)
        {
            this.synonymMaps[name] = rules.ToList();
        }
    }

    public class SearchIndex
    {
        private readonly Dictionary<string, JObject> documents = new Dictionary<string, JObject>();

        public SearchIndex(string name)
        {
            this.Name = name;
        }

        public string Name { get; }

        public ConcurrentDictionary<string, string> Properties { get; } = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Adds the documents, replacing those with the same id.
        /// </summary>
        public void Upload(IEnumerable<JObject> documents)
        {
            lock (this.documents)
            {
                foreach (var document in documents)
                {
                    this.documents[(string)document["id"]] = (JObject)document.DeepClone();
                }
            }
        }

        /// <summary>
        /// Sets the given fields on the stored documents of the same id.
        /// </summary>
        public void Merge(IEnumerable<JObject> documents)
        {
            lock (this.documents)
            {
                foreach (var document in documents)
                {
                    if (!this.documents.TryGetValue((string)document["id"], out var stored))
                    {
                        throw new KeyNotFoundException($"No document {document["id"]} in index {this.Name}.");
                    }

                    stored.Merge(document.DeepClone(), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                }
            }
        }

        public void Delete(IEnumerable<string> ids)
        {
            lock (this.documents)
            {
                foreach (var id in ids)
                {
                    this.documents.Remove(id);
                }
            }
        }

        /// <summary>
        /// The documents passing the filter that hold at least one term of the search text in the
        /// search fields ("*" matches all), most matched terms first, with only the selected
        /// fields when some are given.
        /// </summary>
        public List<JObject> Search(string searchText, Func<JObject, bool> filter, IList<string> searchFields, int top, IList<string> select = null)
        {
            var terms = searchText == "*" ? null : Tokenize(searchText).ToHashSet();
            List<JObject> matches;
            lock (this.documents)
            {
                matches = this.documents.Values
                    .Where(d => filter == null || filter(d))
                    .Select(d => (Document: d, Hits: terms == null ? 1 : searchFields.SelectMany(f => Tokenize(d[f]?.ToString())).Distinct().Count(terms.Contains)))
                    .Where(m => m.Hits > 0)
                    .OrderByDescending(m => m.Hits)
                    .Take(top)
                    .Select(m => (JObject)m.Document.DeepClone())
                    .ToList();
            }

            if (select == null || select.Count == 0)
            {
                return matches;
            }

            return matches.Select(d => new JObject(d.Properties().Where(p => select.Contains(p.Name)))).ToList();
        }

        private static IEnumerable<string> Tokenize(string text)
        {
            return Regex.Split((text ?? string.Empty).ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(t => t.Length > 0);
        }
    }

    public class SearchQuotaException : Exception
    {
        public SearchQuotaException(string message) : base(message)
        {
        }
    }
}
