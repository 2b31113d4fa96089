using Microsoft.QnAMaker.Common.Constants.Enums;

namespace Microsoft.QnAMaker.Common.Models.DTOs
{
    /// <summary>
    /// The endpoint keys, as kept in the key file (XML) and returned by the endpointkeys route.
    /// </summary>
    public class EndpointKeysDTO
    {
        public string PrimaryEndpointKey { get; set; }

        public string SecondaryEndpointKey { get; set; }

        public string InstalledVersion { get; set; }

        public string LastStableVersion { get; set; }

        public Language Language { get; set; }
    }
}
