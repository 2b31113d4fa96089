/*
 * Code and Message are fixed at construction. InnerError stays null unless it is set afterwards,
 * as RuntimeErrorResponse does through an object initializer.
 */
using Microsoft.QnAMaker.Common.Constants.Enums;

namespace Microsoft.QnAMaker.Common.Models.Error
{
    public class RuntimeError
    {
        public RuntimeError(RuntimeErrorCode code, string message)
        {
            this.Code = code;
            this.Message = message;
        }

        public RuntimeErrorCode Code { get; }

        public string Message { get; }

        public InnerErrorModelWithExceptionDetails InnerError { get; set; }
    }
}
