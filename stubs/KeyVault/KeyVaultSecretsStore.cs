// Stand-in for the Azure Key Vault secret store: the secrets are read from the configuration
// section "KeyVaultSecrets" (name -> value) instead of a vault, and the vault key is a local
// AES-256 key made from the secret "TableEncryptionKey".
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Azure.KeyVault.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.QnAMaker.Common.Interfaces;

namespace Microsoft.QnAMaker.Common.Helpers
{
    public class KeyVaultSecretsStore : ISecretsStore
    {
        private const string SecretsSectionName = "KeyVaultSecrets";
        private const string KeySecretName = "TableEncryptionKey";
        private readonly IConfigurationSection secrets;

        public KeyVaultSecretsStore(IConfiguration configuration, bool useCertificateAuth)
        {
            this.secrets = configuration.GetSection(SecretsSectionName);
        }

        /// <summary>
        /// The secret's value, null when the section has no such secret.
        /// </summary>
        public Task<string> GetSecretValueAsync(string secretName)
        {
            return Task.FromResult(this.secrets[secretName]);
        }

        public Task<IKey> GetKeyAsync()
        {
            var secret = this.secrets[KeySecretName];
            if (string.IsNullOrEmpty(secret))
            {
                throw new InvalidOperationException($"The key vault holds no secret {KeySecretName}.");
            }

            return Task.FromResult<IKey>(new LocalAesKey(KeySecretName, SHA256.HashData(Encoding.UTF8.GetBytes(secret))));
        }
    }
}
