using System.Collections.Generic;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// The runtime's settings, read from the settings dictionary under keys named like the
    /// properties; a missing or unreadable value gives the type's default.
    /// </summary>
    public class RuntimeSettings
    {
        private readonly IDictionary<string, string> settings;

        public RuntimeSettings(IDictionary<string, string> settings)
        {
            this.settings = settings;
        }

        public bool IsMultiTenant => this.GetBool(SettingsKeys.IsMultiTenant);

        public string AzureEnvironment => this.Get(SettingsKeys.AzureEnvironment);

        public string TelemetryChannelEndpointAddressFairfax => this.Get(SettingsKeys.TelemetryChannelEndpointAddressFairfax);

        public string UserAppInsightsKey => this.Get(SettingsKeys.UserAppInsightsKey);

        public string AppInsightsInstrumentationKey => this.Get(SettingsKeys.AppInsightsInstrumentationKey);

        public bool IsRefreshRuntimeConfigEnabled => this.GetBool(SettingsKeys.IsRefreshRuntimeConfigEnabled);

        public string RefreshConfigUrl => this.Get(SettingsKeys.RefreshConfigUrl);

        public string RuntimeNameForCallback => this.Get(SettingsKeys.RuntimeNameForCallback);

        public string ComputerName => this.Get(SettingsKeys.ComputerName);

        /// <summary>
        /// This instance's config and data folder.
        /// </summary>
        public string ConfigFilesPath => this.Get(SettingsKeys.ConfigFilesPath);

        /// <summary>
        /// The config folder of older runtimes.
        /// </summary>
        public string ConfigFilesPathOld => this.Get(SettingsKeys.ConfigFilesPathOld);

        /// <summary>
        /// The folder shared by the instances.
        /// </summary>
        public string PrivateConfigFilesPath => this.Get(SettingsKeys.PrivateConfigFilesPath);

        public string DefaultLanguageAlterationsUri => this.Get(SettingsKeys.DefaultLanguageAlterationsUri);

        public string DefaultAnswer => this.Get(SettingsKeys.DefaultAnswer);

        public int RuntimePort => this.GetInt(SettingsKeys.RuntimePort);

        public bool EnableMultipleTestIndex => this.GetBool(SettingsKeys.EnableMultipleTestIndex);

        /// <summary>
        /// Name of the search service holding the indexes.
        /// </summary>
        public string AzureSearchName => this.Get(SettingsKeys.AzureSearchName);

        /// <summary>
        /// The most indexes the search service holds (its tier's quota).
        /// </summary>
        public int AzureSearchMaxIndexes => this.GetInt(SettingsKeys.AzureSearchMaxIndexes);

        private string Get(string key)
        {
            return this.settings.TryGetValue(key, out var value) ? value : null;
        }

        private int GetInt(string key)
        {
            return int.TryParse(this.Get(key), out var value) ? value : 0;
        }

        private bool GetBool(string key)
        {
            return bool.TryParse(this.Get(key), out var value) && value;
        }
    }
}
