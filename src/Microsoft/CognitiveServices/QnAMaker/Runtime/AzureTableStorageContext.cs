using Microsoft.Azure.Cosmos.Table;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// The table service client of the runtime's storage account.
    /// </summary>
    public class AzureTableStorageContext
    {
        public AzureTableStorageContext(CloudStorageAccount cloudStorageAccount)
        {
            this.TableClient = cloudStorageAccount.CreateCloudTableClient();
        }

        public CloudTableClient TableClient { get; }
    }
}
