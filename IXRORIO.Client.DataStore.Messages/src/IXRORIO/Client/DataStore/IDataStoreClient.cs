/*
 * Lists the calls a data store client offers. Each takes a secret name, plus a value, rules or
 * rights where needed, and returns a StorageResult or a subclass that carries names, a value or
 * access rules.
 */
using System.Collections.Generic;
using System.Security;

namespace IXRORIO.Client.DataStore
{
    /// <summary>
    /// Secret operations of the data store service.
    /// </summary>
    public interface IDataStoreClient
    {
        GetNamesResult GetNames();
        GetSecretResult GetSecret(string secretName);
        StorageResult SetSecret(string secretName, SecureString secretValue);
        StorageResult SetSecret(string secretName, SecureString secretValue, IEnumerable<AccessControlEntry> rules);
        StorageResult SetSecret(string secretName, SecureString secretValue, AccessControlEntry rule);
        StorageResult DeleteSecret(string secretName);
        GetAccessControlResponse GetAccessControl(string secretName);
        StorageResult AddAccessRule(string secretName, AccessControlEntry rule);
        StorageResult RemoveAccessRule(string secretName, AccessControlEntry rule);
        /// <summary>
        /// The access check answers with a result code, not a bool.
        /// </summary>
        StorageResult CanAccess(string secretName, AccessMask access);
    }
}
