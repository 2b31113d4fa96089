using System.Collections.Generic;
using Microsoft.QnAMaker.Common.Constants.Enums;
using Microsoft.QnAMaker.Common.Models.DTOs;

namespace Microsoft.QnAMaker.Common.Models.Runtime.DTOs
{
    public class CreateKbRuntimeInput
    {
        public List<QnADTO> QnaList { get; set; }

        /// <summary>
        /// Language of the test index when this creates it; the default language when not given.
        /// </summary>
        public Language Language { get; set; }

        public MultipleLanguagesState MultipleLanguagesState { get; set; }
    }
}
