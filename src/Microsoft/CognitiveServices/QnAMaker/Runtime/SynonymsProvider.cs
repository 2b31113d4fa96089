/*
 * Serializes synonym groups to a JSON list of string lists, encrypts that text with the static
 * encryptor on StorageManager, and stores it as one table row per subscription and knowledge base.
 * Reading runs the same steps in reverse. The encryptor must be set before any read or write,
 * because each call uses it directly.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.QnAMaker.Common.Interfaces;
using Newtonsoft.Json;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Multi-tenant synonym groups, kept encrypted in table storage per subscription and
    /// knowledge base.
    /// </summary>
    public class SynonymsProvider
    {
        private readonly ITelemetryClient telemetryClient;
        private readonly StorageManager storageManager;

        public SynonymsProvider(ITelemetryClient telemetryClient, string defaultLanguageAlterationsUri, StorageManager storageManager)
        {
            this.telemetryClient = telemetryClient;
            this.storageManager = storageManager;
        }

        /// <summary>
        /// The groups held by the stored entity; null without one.
        /// </summary>
        public List<List<string>> GetSynonyms(SynonymTableEntity synonyms)
        {
            // Decryption comes before parsing. For example, groups [["a","b"],["c"]] written by
            // ReplaceSynonyms come back as the same two lists.
            return synonyms == null ? null : JsonConvert.DeserializeObject<List<List<string>>>(StorageManager.ClientSideEncryptor.Decrypt(synonyms.EncryptedSynonyms));
        }

        public async Task<List<List<string>>> DownloadSynonyms(string subscriptionId, string kbId)
        {
            return this.GetSynonyms(await this.storageManager.GetSynonyms(subscriptionId, kbId));
        }

        public async Task ReplaceSynonyms(string subscriptionId, string kbId, List<List<string>> synonyms)
        {
            // Null ids become empty, which matches how StorageManager.GetSynonyms maps nulls, so
            // reads and writes reach the same row. An empty kbId selects the subscription's own
            // synonyms.
            var entity = new SynonymTableEntity(subscriptionId ?? string.Empty, kbId ?? string.Empty)
            {
                EncryptedSynonyms = StorageManager.ClientSideEncryptor.Encrypt(JsonConvert.SerializeObject(synonyms)),
            };
            // Telemetry is sent only after the write completes, because a failed save throws
            // before reaching it.
            await this.storageManager.SaveSynonyms(entity);
            this.telemetryClient.TrackInfo($"Synonyms replaced for knowledge base '{kbId}'.");
        }
    }
}
