using System.Collections.Generic;

namespace Microsoft.QnAMaker.Common.Models.Prebuilt
{
    /// <summary>
    /// A question over the documents sent with it.
    /// </summary>
    public class PrebuiltQuery
    {
        public string Question { get; set; }

        public List<PrebuiltDocument> Documents { get; set; }

        public int Top { get; set; } = 1;
    }

    public class PrebuiltDocument
    {
        public string Id { get; set; }

        public string Text { get; set; }
    }
}
