namespace Microsoft.QnAMaker.Common.Models.DTOs
{
    public class ManagedIdentityRequestDTO
    {
        public string CsId { get; set; }

        /// <summary>
        /// Resource id of the linked search service.
        /// </summary>
        public string ResourceIdUri { get; set; }
    }

    public class ManagedIdentityResponseDTO
    {
        public string Key { get; set; }
    }
}
