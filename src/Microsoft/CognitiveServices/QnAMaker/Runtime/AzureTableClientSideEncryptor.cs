using Microsoft.Azure.KeyVault.Core;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Encrypts table values on the client with a key from the key vault.
    /// </summary>
    public class AzureTableClientSideEncryptor
    {
        private readonly IKey key;

        public AzureTableClientSideEncryptor(IKey key, bool useLegacyEncryption)
        {
            this.key = key;
        }
    }
}
