using System;

namespace Microsoft.QnAMaker.Common.Exceptions
{
    /// <summary>
    /// A request argument that is present but not acceptable.
    /// </summary>
    public class BadArgumentException : Exception
    {
        public BadArgumentException(string message) : base(message)
        {
        }
    }
}
