using System.Collections.Generic;

namespace Microsoft.QnAMaker.Common.Models.DTOs
{
    /// <summary>
    /// A downloaded knowledge base.
    /// </summary>
    public class QnADocumentsDTO
    {
        public List<QnADTO> QnaDocuments { get; set; }
    }
}
