/*
 * Gathers the setting names as string constants in one static class, so readers refer to a setting
 * by a compile-time name instead of repeating its text. Each constant's value is spelled the same
 * as its identifier.
 */
namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Names of the settings that RuntimeSettings reads.
    /// </summary>
    public static class SettingsKeys
    {
        /// <summary>
        /// A setting is looked up by the string value, not by the identifier. Renaming a constant
        /// leaves lookups unchanged, but editing a value sends reads to a different setting, and
        /// configuration stored under the old name is no longer found.
        /// </summary>
        public const string IsMultiTenant = "IsMultiTenant";
        public const string AzureEnvironment = "AzureEnvironment";
        public const string TelemetryChannelEndpointAddressFairfax = "TelemetryChannelEndpointAddressFairfax";
        public const string UserAppInsightsKey = "UserAppInsightsKey";
        public const string AppInsightsInstrumentationKey = "AppInsightsInstrumentationKey";
        public const string IsRefreshRuntimeConfigEnabled = "IsRefreshRuntimeConfigEnabled";
        public const string RefreshConfigUrl = "RefreshConfigUrl";
        public const string RuntimeNameForCallback = "RuntimeNameForCallback";
        public const string ComputerName = "ComputerName";
        public const string ConfigFilesPath = "ConfigFilesPath";
        public const string ConfigFilesPathOld = "ConfigFilesPathOld";
        public const string PrivateConfigFilesPath = "PrivateConfigFilesPath";
        public const string DefaultLanguageAlterationsUri = "DefaultLanguageAlterationsUri";
        public const string DefaultAnswer = "DefaultAnswer";
        public const string RuntimePort = "RuntimePort";
        public const string EnableMultipleTestIndex = "EnableMultipleTestIndex";
        public const string AzureSearchName = "AzureSearchName";
        public const string AzureSearchMaxIndexes = "AzureSearchMaxIndexes";
    }
}
