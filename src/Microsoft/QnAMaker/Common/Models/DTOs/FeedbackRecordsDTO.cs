using System.Collections.Generic;

namespace Microsoft.QnAMaker.Common.Models.DTOs
{
    /// <summary>
    /// Body of train: which QnA each user chose for the question asked.
    /// </summary>
    public class FeedbackRecordsDTO
    {
        public List<FeedbackRecordDTO> FeedbackRecords { get; set; }
    }

    public class FeedbackRecordDTO
    {
        public string UserId { get; set; }

        public string UserQuestion { get; set; }

        public int QnaId { get; set; }
    }
}
