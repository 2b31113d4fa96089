using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Azure.KeyVault.Core;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Encrypts table values on the client: each value with AES-CBC under a fresh content key,
    /// stored beside it wrapped by the key vault's key. The result is "wrappedKey.iv.ciphertext"
    /// in base64.
    /// </summary>
    public class AzureTableClientSideEncryptor
    {
        private readonly IKey key;

        public AzureTableClientSideEncryptor(IKey key, bool useLegacyEncryption)
        {
            this.key = key;
        }

        public string Encrypt(string plaintext)
        {
            using var aes = Aes.Create();
            var wrappedKey = this.key.WrapKeyAsync(aes.Key, this.key.DefaultKeyWrapAlgorithm, CancellationToken.None).GetAwaiter().GetResult().Item1;
            var ciphertext = aes.EncryptCbc(Encoding.UTF8.GetBytes(plaintext), aes.IV);
            return string.Join(".", Convert.ToBase64String(wrappedKey), Convert.ToBase64String(aes.IV), Convert.ToBase64String(ciphertext));
        }

        public string Decrypt(string encrypted)
        {
            var parts = encrypted.Split('.');
            using var aes = Aes.Create();
            aes.Key = this.key.UnwrapKeyAsync(Convert.FromBase64String(parts[0]), this.key.DefaultKeyWrapAlgorithm, CancellationToken.None).GetAwaiter().GetResult();
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(parts[2]), Convert.FromBase64String(parts[1])));
        }
    }
}
