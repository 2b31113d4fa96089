using System.Collections.Concurrent;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Azure.Cosmos.Table;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Reads and writes entities of the runtime's tables, each table created at its first use.
    /// </summary>
    public class AzureTableStorage
    {
        private readonly AzureTableStorageContext context;
        private readonly ConcurrentDictionary<string, CloudTable> tables = new ConcurrentDictionary<string, CloudTable>();

        public AzureTableStorage(AzureTableStorageContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// The entity, or null when the table holds none under those keys.
        /// </summary>
        public async Task<T> RetrieveAsync<T>(string tableName, string partitionKey, string rowKey)
            where T : class, ITableEntity, new()
        {
            var table = await this.GetTableAsync(tableName);
            var result = await table.ExecuteAsync(TableOperation.Retrieve<T>(partitionKey, rowKey));
            return result.Result as T;
        }

        public async Task InsertOrReplaceAsync(string tableName, ITableEntity entity)
        {
            var table = await this.GetTableAsync(tableName);
            await table.ExecuteAsync(TableOperation.InsertOrReplace(entity));
        }

        /// <summary>
        /// Deletes the entity; one that is not there is no error.
        /// </summary>
        public async Task DeleteAsync(string tableName, string partitionKey, string rowKey)
        {
            var table = await this.GetTableAsync(tableName);
            try
            {
                await table.ExecuteAsync(TableOperation.Delete(new TableEntity(partitionKey, rowKey) { ETag = "*" }));
            }
            catch (StorageException ex) when (ex.RequestInformation.HttpStatusCode == (int)HttpStatusCode.NotFound)
            {
            }
        }

        private async Task<CloudTable> GetTableAsync(string tableName)
        {
            if (!this.tables.TryGetValue(tableName, out var table))
            {
                table = this.context.TableClient.GetTableReference(tableName);
                await table.CreateIfNotExistsAsync();
                this.tables[tableName] = table;
            }

            return table;
        }
    }
}
