namespace Microsoft.QnaMaker.Common.SecretStorage
{
    /// <summary>
    /// Settings keys under which the runtime's secrets are found.
    /// </summary>
    public static class SecretNames
    {
        public const string AzureSearchAdminKey = "AzureSearchAdminKey";
    }
}
