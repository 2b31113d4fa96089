using System;
using System.Threading.Tasks;
using Microsoft.QnAMaker.Common.Interfaces;
using Microsoft.QnAMaker.Common.Models.DTOs;

namespace Microsoft.QnAMaker.Common.ManagedIdentity
{
    /// <summary>
    /// Gets the admin key of a linked search resource: a token from the sign-in endpoint for the
    /// ARM audience, then the key from ARM.
    /// </summary>
    public class ManagedIdentityHandler
    {
        private readonly ITelemetryClient telemetryClient;
        private readonly ISecretsStore secretsStore;
        private readonly string armAudienceEndpoint;
        private readonly string authContextEndpoint;
        private readonly string azureEndpoint;
        private readonly string cognitiveServiceEndpoint;
        private readonly string apiKeySecretName;

        public ManagedIdentityHandler(ITelemetryClient telemetryClient, ISecretsStore secretsStore, string armAudienceEndpoint, string authContextEndpoint, string azureEndpoint, string cognitiveServiceEndpoint, string apiKeySecretName)
        {
            this.telemetryClient = telemetryClient;
            this.secretsStore = secretsStore;
            this.armAudienceEndpoint = armAudienceEndpoint;
            this.authContextEndpoint = authContextEndpoint;
            this.azureEndpoint = azureEndpoint;
            this.cognitiveServiceEndpoint = cognitiveServiceEndpoint;
            this.apiKeySecretName = apiKeySecretName;
        }

        public Task<ManagedIdentityResponseDTO> GetKeyUsingManagedIdentity(string csId, string resourceIdUri)
        {
            throw new NotImplementedException("Issue 6: the linked search key (J28).");
        }
    }
}
