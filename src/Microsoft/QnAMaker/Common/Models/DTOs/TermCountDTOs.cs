using System.Collections.Generic;

namespace Microsoft.QnAMaker.Common.Models.DTOs
{
    public class ForceTermCountRefreshDTO
    {
        public string KbId { get; set; }
    }

    /// <summary>
    /// Per knowledge base, how many of its QnAs hold each term.
    /// </summary>
    public class DebugTermCountResponse
    {
        public Dictionary<string, Dictionary<string, int>> TermCounts { get; set; }
    }
}
