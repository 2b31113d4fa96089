namespace Microsoft.QnAMaker.Common.Models.DTOs
{
    /// <summary>
    /// Settings of this endpoint; a part left null in an update keeps its stored value.
    /// </summary>
    public class EndpointSettingsDTO
    {
        public ActiveLearningSettingsDTO ActiveLearning { get; set; }
    }

    public class ActiveLearningSettingsDTO
    {
        public bool Enable { get; set; }
    }
}
