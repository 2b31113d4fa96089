namespace Microsoft.QnAMaker.Common.Models
{
    /// <summary>
    /// Content of a data folder's heartbeat file.
    /// </summary>
    public class RuntimeHeartBeat
    {
        public string TimeStamp { get; set; }

        public int Port { get; set; }

        public int ProcessId { get; set; }

        public string RuntimeVersion { get; set; }
    }
}
