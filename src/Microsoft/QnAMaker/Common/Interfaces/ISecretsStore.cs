using System.Threading.Tasks;

namespace Microsoft.QnAMaker.Common.Interfaces
{
    /// <summary>
    /// Store of named secrets.
    /// </summary>
    public interface ISecretsStore
    {
        Task<string> GetSecretValueAsync(string secretName);
    }
}
