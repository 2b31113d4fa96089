using System.Collections.Generic;
using Microsoft.QnAMaker.Common.Models.DTOs;

namespace Microsoft.QnAMaker.Common.Models.Runtime.DTOs
{
    public class UpdateKbRuntimeInput
    {
        public List<QnADTO> Add { get; set; }

        /// <summary>
        /// Each replaces the stored QnA of the same id.
        /// </summary>
        public List<QnADTO> Update { get; set; }

        public List<int> Delete { get; set; }
    }
}
