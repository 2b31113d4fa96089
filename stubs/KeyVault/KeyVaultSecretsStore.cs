// Stand-in for the Azure Key Vault secret store: the secrets are read from the configuration
// section "KeyVaultSecrets" (name -> value) instead of a vault.
using System;
using System.Threading.Tasks;
using Microsoft.Azure.KeyVault.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.QnAMaker.Common.Interfaces;

namespace Microsoft.QnAMaker.Common.Helpers
{
    public class KeyVaultSecretsStore : ISecretsStore
    {
        private const string SecretsSectionName = "KeyVaultSecrets";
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
            throw new NotImplementedException("Issue 6: the key vault key (J25).");
        }
    }
}
