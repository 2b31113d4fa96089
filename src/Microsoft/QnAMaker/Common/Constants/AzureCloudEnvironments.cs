namespace Microsoft.QnAMaker.Common.Constants
{
    /// <summary>
    /// Names of the Azure clouds, as the AzureEnvironment setting gives them.
    /// </summary>
    public static class AzureCloudEnvironments
    {
        public const string USGOV = "USGov";
    }
}
