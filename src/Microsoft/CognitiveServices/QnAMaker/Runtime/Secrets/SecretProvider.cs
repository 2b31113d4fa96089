/*
 * Copies the search admin key from the settings dictionary into AzureSearchAdminKey when
 * LoadSecrets runs, so the property stays null until then. A missing or empty key is logged as a
 * warning rather than thrown.
 */
using System.Collections.Generic;
using Microsoft.QnAMaker.Common.Interfaces;
using Microsoft.QnaMaker.Common.SecretStorage;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime.Secrets
{
    /// <summary>
    /// Holds the runtime's secrets, loaded from the settings.
    /// </summary>
    public class SecretProvider
    {
        private readonly Dictionary<string, string> settings;
        private readonly ITelemetryClient telemetryClient;

        public SecretProvider(Dictionary<string, string> settings, ITelemetryClient telemetryClient)
        {
            this.settings = settings;
            this.telemetryClient = telemetryClient;
        }

        public string AzureSearchAdminKey { get; private set; }

        public void LoadSecrets()
        {
            // When the key is absent, TryGetValue yields null, so a repeated load clears any
            // earlier value.
            this.settings.TryGetValue(SecretNames.AzureSearchAdminKey, out var adminKey);
            this.AzureSearchAdminKey = adminKey;
            if (string.IsNullOrEmpty(adminKey))
            {
                this.telemetryClient.TrackWarning("No search admin key in the settings.");
            }
        }
    }
}
