namespace Microsoft.CognitiveServices.QnAMaker.Runtime.Models
{
    /// <summary>
    /// A QnA as stored in a search index.
    /// </summary>
    public class AzureSearchQnA
    {
        public string Id { get; set; }
    }
}
