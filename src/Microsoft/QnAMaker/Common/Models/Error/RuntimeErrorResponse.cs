/*
 * Wraps one RuntimeError under Error. The error is either passed in ready-made or built from a
 * code, a message and an optional inner error.
 */
using Microsoft.QnAMaker.Common.Constants.Enums;

namespace Microsoft.QnAMaker.Common.Models.Error
{
    /// <summary>
    /// The JSON error body: { "error": { "code", "message", "innerError" } }.
    /// </summary>
    public class RuntimeErrorResponse
    {
        public RuntimeErrorResponse(RuntimeError error)
        {
            this.Error = error;
        }

        /// <summary>
        /// Chains to the first constructor. innerError defaults to null, which leaves InnerError
        /// unset.
        /// </summary>
        public RuntimeErrorResponse(RuntimeErrorCode code, string message, InnerErrorModelWithExceptionDetails innerError = null)
            : this(new RuntimeError(code, message) { InnerError = innerError })
        {
        }

        public RuntimeError Error { get; }
    }
}
