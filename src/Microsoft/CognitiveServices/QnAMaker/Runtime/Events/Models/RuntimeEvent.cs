namespace Microsoft.CognitiveServices.QnAMaker.Runtime.Events.Models
{
    /// <summary>
    /// A change that other runtime processes sharing the config folder must apply.
    /// </summary>
    public class RuntimeEvent
    {
        public RuntimeEventType EventType { get; set; }

        /// <summary>
        /// The knowledge base of a KB event.
        /// </summary>
        public string KbId { get; set; }

        /// <summary>
        /// The computer that wrote the event.
        /// </summary>
        public string ComputerName { get; set; }
    }

    public enum RuntimeEventType
    {
        Kb,
        EndpointSettings,
    }
}
