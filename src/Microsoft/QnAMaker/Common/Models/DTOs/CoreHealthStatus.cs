namespace Microsoft.QnAMaker.Common.Models.DTOs
{
    public class CoreHealthStatus
    {
        public int ProcessId { get; set; }

        public string RuntimeVersion { get; set; }

        public string StartupTime { get; set; }

        /// <summary>
        /// Empty when the runtime services started, else the exception text.
        /// </summary>
        public string InitException { get; set; }

        public string BuildNumber { get; set; }
    }
}
