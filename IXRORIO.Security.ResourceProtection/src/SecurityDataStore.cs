/*
 * Reads and writes named secrets through one DataStoreClient kept for the object's lifetime. Any
 * result other than Success becomes a SerializationException that carries the store's error
 * message.
 */
namespace IXRORIO.Security.ResourceProtection
{
    using IXRORIO.Client.DataStore;

    /// <inheritdoc />
    internal sealed class SecurityDataStore : ISecurityDataStore
    {
        private readonly DataStoreClient dataStoreClient = new DataStoreClient();

        /// <inheritdoc />
        public string GetSecret(string secretName)
        {
            var result = this.dataStoreClient.GetSecret(secretName);

            if (result.Result != ResultCode.Success)
            {
                throw new System.Runtime.Serialization.SerializationException(result.ErrorMessage);
            }

            // The store returns the value as a SecureString, which is turned back into plain text
            // here.
            return result.Value.ToUnsecureString();
        }

        /// <inheritdoc />
        public void SetSecret(string secretName, string secretValue)
        {
            // Each secret written here gives Administrators full control and PowerUsers read-only
            // access.
            var rules = new[] { new AccessControlEntry(WellKnownGroup.Administrators, AccessMask.FullControl), new AccessControlEntry(WellKnownGroup.PowerUsers, AccessMask.Read) };

            var result = this.dataStoreClient.SetSecret(secretName, secretValue.ToSecureString(), rules);

            if (result.Result != ResultCode.Success)
            {
                throw new System.Runtime.Serialization.SerializationException(result.ErrorMessage);
            }
        }
    }
}
