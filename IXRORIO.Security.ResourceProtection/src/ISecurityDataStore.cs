/*
 * Stores and retrieves string secret values, each addressed by its secret name.
 */
namespace IXRORIO.Security.ResourceProtection
{
    internal interface ISecurityDataStore
    {
        string GetSecret(string secretName);
        void SetSecret(string secretName, string secretValue);
    }
}
