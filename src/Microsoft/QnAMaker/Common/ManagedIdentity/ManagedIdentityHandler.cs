/*
 * Runs two HTTP calls in order. First, an OAuth client-credentials sign-in posts a secret read
 * from the secrets store and returns an access token. Second, a POST to ARM with that token as
 * bearer lists the search resource's admin keys. The endpoints and the secret name come from the
 * constructor, and only the cognitive service id and resource id change per call. If either call
 * fails, it throws before the next step runs.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.QnAMaker.Common.Interfaces;
using Microsoft.QnAMaker.Common.Models.DTOs;
using Newtonsoft.Json.Linq;

namespace Microsoft.QnAMaker.Common.ManagedIdentity
{
    /// <summary>
    /// Gets the admin key of a linked search resource: a token from the sign-in endpoint for the
    /// ARM audience, then the key from ARM.
    /// </summary>
    public class ManagedIdentityHandler
    {
        /// <summary>
        /// A single HttpClient is shared by every instance, so connections are reused instead of a
        /// new client being created for each request.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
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

        /// <summary>
        /// Signs in as the cognitive service with its client secret from the secrets store, then
        /// lists the admin keys of the search resource through ARM and gives the primary one.
        /// </summary>
        public async Task<ManagedIdentityResponseDTO> GetKeyUsingManagedIdentity(string csId, string resourceIdUri)
        {
            // The secret is read on every call, so a changed secret is picked up without
            // recreating the handler.
            var clientSecret = await this.secretsStore.GetSecretValueAsync(this.apiKeySecretName);
            var signIn = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = this.cognitiveServiceEndpoint,
                ["client_secret"] = clientSecret,
                ["resource"] = this.armAudienceEndpoint,
            });
            // EnsureSuccessStatusCode throws on a non-success status, so a rejected sign-in never
            // reaches ARM.
            var tokenResponse = (await Client.PostAsync(this.authContextEndpoint, signIn)).EnsureSuccessStatusCode();
            var token = (string)JObject.Parse(await tokenResponse.Content.ReadAsStringAsync())["access_token"];

            // Trimming makes exactly one slash join the parts. For example, an endpoint E/ and a
            // resource id /R/ give E/R/listAdminKeys.
            var request = new HttpRequestMessage(HttpMethod.Post, $"{this.azureEndpoint.TrimEnd('/')}/{resourceIdUri.Trim('/')}/listAdminKeys?api-version=2020-08-01");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var keysResponse = (await Client.SendAsync(request)).EnsureSuccessStatusCode();
            // Logs only the two ids, not the token or the key, and only after the key call has
            // succeeded.
            this.telemetryClient.TrackInfo("Listed the linked search admin keys", new Dictionary<string, string> { { "CsId", csId }, { "ResourceId", resourceIdUri } });

            // Key is null when the response body has no primaryKey.
            return new ManagedIdentityResponseDTO { Key = (string)JObject.Parse(await keysResponse.Content.ReadAsStringAsync())["primaryKey"] };
        }
    }
}
