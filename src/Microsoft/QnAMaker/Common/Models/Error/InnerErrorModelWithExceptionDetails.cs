using System;

namespace Microsoft.QnAMaker.Common.Models.Error
{
    /// <summary>
    /// The cause of an error: its message and the exception's type.
    /// </summary>
    public class InnerErrorModelWithExceptionDetails
    {
        public InnerErrorModelWithExceptionDetails(string message, Exception exception)
        {
            this.Message = message;
            this.ExceptionType = exception?.GetType().FullName;
        }

        public string Message { get; }

        public string ExceptionType { get; }
    }
}
