/*
 * Wraps each synonym group in an object holding an Alterations list, rather than using a bare list
 * of strings.
 */
using System.Collections.Generic;

namespace Microsoft.QnAMaker.Common.Models.DTOs
{
    /// <summary>
    /// Groups of words that mean the same.
    /// </summary>
    public class SynonymsDTO
    {
        public List<AlterationsDTO> Synonyms { get; set; }
    }

    /// <summary>
    /// Has the same shape as SynonymsDTO, because it adds no members.
    /// </summary>
    public class ReplaceSynonymsInput : SynonymsDTO
    {
    }

    public class AlterationsDTO
    {
        public List<string> Alterations { get; set; }
    }

    public class ReplaceSynonymsOutput
    {
        public bool AreSynonymsReplaced { get; set; }
    }
}
