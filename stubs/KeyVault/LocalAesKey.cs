// Stand-in for a key vault key: a local AES key that wraps and unwraps content keys (RFC 5649 key
// wrap with padding). The vault's other operations are not offered.
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.KeyVault.Core;

namespace Microsoft.QnAMaker.Common.Helpers
{
    public sealed class LocalAesKey : IKey
    {
        private const string KeyWrapAlgorithm = "A256KWP";
        private readonly Aes aes = Aes.Create();

        public LocalAesKey(string kid, byte[] key)
        {
            this.Kid = kid;
            this.aes.Key = key;
        }

        public string Kid { get; }

        public string DefaultKeyWrapAlgorithm => KeyWrapAlgorithm;

        public string DefaultEncryptionAlgorithm => null;

        public string DefaultSignatureAlgorithm => null;

        public Task<Tuple<byte[], string>> WrapKeyAsync(byte[] key, string algorithm = null, CancellationToken token = default)
        {
            return Task.FromResult(Tuple.Create(this.aes.EncryptKeyWrapPadded(key), KeyWrapAlgorithm));
        }

        public Task<byte[]> UnwrapKeyAsync(byte[] encryptedKey, string algorithm = null, CancellationToken token = default)
        {
            return Task.FromResult(this.aes.DecryptKeyWrapPadded(encryptedKey));
        }

        public Task<Tuple<byte[], byte[], string>> EncryptAsync(byte[] plaintext, byte[] iv, byte[] authenticationData = null, string algorithm = null, CancellationToken token = default) => throw new NotSupportedException();

        public Task<byte[]> DecryptAsync(byte[] ciphertext, byte[] iv, byte[] authenticationData = null, byte[] authenticationTag = null, string algorithm = null, CancellationToken token = default) => throw new NotSupportedException();

        public Task<Tuple<byte[], string>> SignAsync(byte[] digest, string algorithm, CancellationToken token = default) => throw new NotSupportedException();

        public Task<bool> VerifyAsync(byte[] digest, byte[] signature, string algorithm, CancellationToken token = default) => throw new NotSupportedException();

        public void Dispose()
        {
            this.aes.Dispose();
        }
    }
}
