namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Reads and writes the runtime's tables.
    /// </summary>
    public class AzureTableStorage
    {
        private readonly AzureTableStorageContext context;

        public AzureTableStorage(AzureTableStorageContext context)
        {
            this.context = context;
        }
    }
}
