/*
 * Public facade over the data store: every operation forwards unchanged to one internal client
 * built by the chosen constructor, and Dispose releases it, so results and exceptions are exactly
 * those of the internal client.
 */
using System;
using System.Collections.Generic;
using System.Security;
using Microsoft.Extensions.Logging;

namespace IXRORIO.Client.DataStore
{
    /// <summary>
    /// Public client of the data store service (named pipe "ArchestrADataStore"); each call is one
    /// request and reply. Results carry a code and message; invalid arguments throw.
    /// </summary>
    public sealed class DataStoreClient : IDataStoreClient, IDisposable
    {
        /// <summary>
        /// Owned by this instance; all calls share it, and it is disposed with this client.
        /// </summary>
        private readonly DataStoreClientInternal client;

        /// <summary>
        /// The constructors differ only in what they pass on: nothing, a logger, or connection
        /// options plus a logger.
        /// </summary>
        public DataStoreClient() => client = new DataStoreClientInternal();

        public DataStoreClient(ILogger logger) => client = new DataStoreClientInternal(logger);

        public DataStoreClient(DataStoreOptions options, ILogger logger) => client = new DataStoreClientInternal(options, logger);

        public GetNamesResult GetNames() => client.GetNames();

        public GetSecretResult GetSecret(string secretName) => client.GetSecret(secretName);

        public StorageResult SetSecret(string secretName, SecureString secretValue) => client.SetSecret(secretName, secretValue);

        /// <summary>
        /// The three SetSecret overloads take no rule, a list of rules or one rule; which rules the
        /// secret ends up with is decided by the internal client.
        /// </summary>
        public StorageResult SetSecret(string secretName, SecureString secretValue, IEnumerable<AccessControlEntry> rules) => client.SetSecret(secretName, secretValue, rules);

        public StorageResult SetSecret(string secretName, SecureString secretValue, AccessControlEntry rule) => client.SetSecret(secretName, secretValue, rule);

        public StorageResult DeleteSecret(string secretName) => client.DeleteSecret(secretName);

        public GetAccessControlResponse GetAccessControl(string secretName) => client.GetAccessControl(secretName);

        public StorageResult AddAccessRule(string secretName, AccessControlEntry rule) => client.AddAccessRule(secretName, rule);

        public StorageResult RemoveAccessRule(string secretName, AccessControlEntry rule) => client.RemoveAccessRule(secretName, rule);

        public StorageResult CanAccess(string secretName, AccessMask access) => client.CanAccess(secretName, access);

        public void Dispose() => client.Dispose();
    }
}
