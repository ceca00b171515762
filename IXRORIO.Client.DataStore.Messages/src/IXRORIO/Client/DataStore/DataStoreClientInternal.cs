using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using IXRORIO.Client.DataStore.Extensions;
using IXRORIO.Client.DataStore.Messages;
using IXRORIO.Client.DataStore.Properties;
using static System.Security.Cryptography.DataProtectionScope;
using ArgumentNullException = System.ArgumentNullException;

namespace IXRORIO.Client.DataStore
{
    /// <summary>
    /// Client that turns each secret operation into one request and reply on the data store pipe.
    /// Results are returned as objects with a code and message, while invalid arguments are thrown.
    /// </summary>
    internal sealed class DataStoreClientInternal : ClientBase, IDataStoreClient
    {
        #region Constants and Fields

        /// <summary>
        /// Name of the pipe the service listens on; client and service must use the same name.
        /// </summary>
        private const string PipeName = "ArchestrADataStore";

        /// <summary>
        /// Largest message accepted on the pipe, 1 MiB (1 * 1024 * 1024 = 1,048,576 bytes); it
        /// bounds how much data any one request or reply may hold.
        /// </summary>
        private const int MaximumMessageLength = 1 * 1024 * 1024;

        private readonly ILogger logger;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the DataStoreClientInternal class with the default data store options.
        /// </summary>
        public DataStoreClientInternal() : this(new DataStoreOptions(), null)
        {
        }

        /// <inheritdoc />
        public DataStoreClientInternal(ILogger logger) : this(new DataStoreOptions(), logger)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the DataStoreClientInternal class with the specified options and logger.
        /// </summary>
        /// <param name="options">
        ///     The Data store options.
        /// </param>
        /// <param name="logger">
        ///     An instance of ILogger used for logging.
        /// </param>
        public DataStoreClientInternal(DataStoreOptions options, ILogger logger) : base(
            PipeName,
            options,
            MaximumMessageLength,
            logger)
        {
            // The logger may be null; every trace call uses ?. so logging is optional.
            this.logger = logger;
        }

        /// <summary>
        /// Builds the client over a stream that is already open, bypassing the pipe name and
        /// options, so other transports can be used in its place.
        /// </summary>
        internal DataStoreClientInternal(Transport.IClientStream stream, ILogger logger)
            : base(stream, logger)
        {
            this.logger = logger;
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        ///     Retrieve the names of all available secrets
        /// </summary>
        /// <returns>
        ///     The <see cref="GetNamesResult"/>.
        /// </returns>
        public GetNamesResult GetNames()
        {
            this.logger?.LogTrace("DataStoreClientInternal - GetNames.");

            var request = new GetNamesRequestBody();
            object response = this.SendReceive(
                RequestMessageType.GetNames,
                request,
                ResponseMessageType.GetNames);

            // Two reply shapes are accepted: the expected body means success, and a result-only
            // body carries the error code and message the service sent back.
            var getNamesResponse = response as GetNamesResponseBody;
            if (getNamesResponse != null)
            {
                // The error message is empty on success rather than null.
                return new GetNamesResult(ResultCode.Success, string.Empty, getNamesResponse.Names);
            }

            var resultOnlyResponse = response as ResultOnlyResponseBody;
            if (resultOnlyResponse != null)
            {
                return new GetNamesResult(
                    resultOnlyResponse.Result,
                    resultOnlyResponse.ErrorMessage,
                    null);
            }

            // Any other reply, or a null one, is reported as a failure rather than thrown, so
            // callers always get a result object.
            return new GetNamesResult(ResultCode.Failure, Resources.ResponseUnexpectedMessageTypeReceived, null);
        }

        /// <summary>
        ///     Retrieves the encrypted contents of a secret using the specified secret name. The contents of the secret are
        ///     encrypted
        ///     using the LocalMachine scope of the Windows Data Protection API.
        /// </summary>
        /// <param name="secretName">
        ///     The secret name.
        /// </param>
        /// <returns>
        ///     The <see cref="GetSecretResult"/>.
        /// </returns>
        public GetSecretResult GetSecret(string secretName)
        {
            // Names that are null, empty or whitespace are rejected before any message is sent, so
            // nothing reaches the pipe for an invalid name. Every method that takes a secret name
            // does the same.
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(secretName, nameof(secretName));

            // Only the secret name is logged, never its value.
            this.logger?.LogTrace("DataStoreClientInternal - GetSecret. Secret Name: {0}", secretName);

            var request = new GetSecretRequestBody { Name = secretName };
            object response = this.SendReceive(RequestMessageType.GetSecretV2, request, ResponseMessageType.SingleValue);

            var svResponse = response as SingleValueResponseBody;
            // Only a single-value body with Version 4 or higher counts as success; an older body
            // falls through and, not being a result-only body, yields the unexpected-message
            // failure instead of a value that may not be machine-scope protected ciphertext.
            if (svResponse != null && svResponse.Version >= 4)
            {
                // The value arrives as ciphertext protected under LocalMachine scope and is
                // unprotected into a SecureString on this machine, so it can be read only where
                // the same machine-scope key is available.
                return new GetSecretResult(ResultCode.Success, string.Empty, svResponse.Value.ToSecureString(LocalMachine));
            }

            var resultOnlyResponse = response as ResultOnlyResponseBody;
            if (resultOnlyResponse != null)
            {
                return new GetSecretResult(
                    resultOnlyResponse.Result,
                    resultOnlyResponse.ErrorMessage,
                    null);
            }

            // Reached also when a single-value body has a version below 4.
            return new GetSecretResult(ResultCode.Failure, Resources.ResponseUnexpectedMessageTypeReceived, null);
        }

        /// <summary>
        ///     Stores an encrypted version of the specified secret contents and assigns the secret the specified secret name.
        ///     The contents of the secret are encrypted using the LocalMachine scope of
        ///     the Windows Data Protection API.
        /// </summary>
        /// <param name="secretName">
        ///     The secret name.
        /// </param>
        /// <param name="secretValue">
        ///     The secret value.
        /// </param>
        /// <returns>
        ///     The <see cref="StorageResult"/> indicating success or failure.
        /// </returns>
        public StorageResult SetSecret(string secretName, System.Security.SecureString secretValue)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(secretName, nameof(secretName));
        
            this.logger?.LogTrace("DataStoreClientInternal - SetSecret. Secret Name: {0}", secretName);

            var request = new SetSecretUserGroupRequestBody
                              {
                                  Name = secretName,
                                  Value = secretValue.ToCypherString(LocalMachine),
                                  AccessRules = null
                              };
            object response = this.SendReceive(
                RequestMessageType.SetSecretUserGroupV3,
                request,
                ResponseMessageType.ResultOnly);
            // Set, delete, rule and access calls all expect a result-only reply and share one
            // handler to map it to a StorageResult.
            return HandleResultOnlyResponse(response);
        }

        /// <summary>
        /// Deletes the secret with the specified secret name.
        /// </summary>
        /// <param name="secretName">
        ///     The secret name.
        /// </param>
        /// <returns>
        ///     The <see cref="StorageResult"/> indicating success or failure.
        /// </returns>
        public StorageResult DeleteSecret(string secretName)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(secretName, nameof(secretName));

            this.logger?.LogTrace("DataStoreClientInternal - DeleteSecret. Secret Name: {0}", secretName);

            var request = new DeleteSecretRequestBody { Name = secretName };
            object response = this.SendReceive(
                RequestMessageType.DeleteSecret,
                request,
                ResponseMessageType.ResultOnly);
            return HandleResultOnlyResponse(response);
        }

        /// <summary>
        ///     Updates an existing encrypted secret with new secret contents and access rules while retaining the original secret
        ///     name. The contents of the secret are encrypted using the LocalMachine scope of
        ///     the Windows Data Protection API.
        /// </summary>
        /// <param name="secretName">
        ///     The secret name.
        /// </param>
        /// <param name="secretValue">
        ///     The secret value.
        /// </param>
        /// <param name="rules">
        ///     The rules.
        /// </param>
        /// <returns>
        ///     The <see cref="StorageResult"/> indicating success or failure.
        /// </returns>
        public StorageResult SetSecret(
            string secretName,
            System.Security.SecureString secretValue,
            IEnumerable<AccessControlEntry> rules)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(secretName, nameof(secretName));
            // Only the rules sequence is checked; null entries inside it are not rejected here.
            ThrowHelper.ThrowIfArgumentNull(rules, nameof(rules));
        
            this.logger?.LogTrace("DataStoreClientInternal - SetSecret. Secret Name: {0}", secretName);

            var request = new SetSecretUserGroupRequestBody
                              {
                                  Name = secretName,
                                  Value = secretValue.ToCypherString(LocalMachine),
                                  AccessRules = rules.ToProtocol()
                              };
            object response = this.SendReceive(
                RequestMessageType.SetSecretUserGroupV3,
                request,
                ResponseMessageType.ResultOnly);
            return HandleResultOnlyResponse(response);
        }

        /// <summary>
        ///     Updates an existing encrypted secret with new secret contents and an access rule while retaining the original
        ///     secret
        ///     name. The contents of the secret are encrypted using the LocalMachine scope of the Windows Data Protection API.
        /// </summary>
        /// <param name="secretName">
        ///     The secret name.
        /// </param>
        /// <param name="secretValue">
        ///     The secret value.
        /// </param>
        /// <param name="rule">
        ///     The rule.
        /// </param>
        /// <returns>
        ///     The <see cref="StorageResult"/>.
        /// </returns>
        public StorageResult SetSecret(string secretName, System.Security.SecureString secretValue, AccessControlEntry rule)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(secretName, nameof(secretName));
            ThrowHelper.ThrowIfArgumentNull(rule, nameof(rule));

            this.logger?.LogTrace("DataStoreClientInternal - SetSecret. Secret Name: {0}", secretName);

            var request = new SetSecretUserGroupRequestBody
                              {
                                  Name = secretName,
                                  Value = secretValue.ToCypherString(LocalMachine),
                                  AccessRules = new List<JsonUserGroupAccessRule>{rule.ToProtocol()}
                              };
            object response = this.SendReceive(
                RequestMessageType.SetSecretUserGroupV3,
                request,
                ResponseMessageType.ResultOnly);
            return HandleResultOnlyResponse(response);
        }

        /// <summary>
        ///     Retrieves the ACLs associated with the secret having the specified secret name.
        /// </summary>
        /// <param name="secretName">
        ///     The secret name.
        /// </param>
        /// <returns>
        ///     Return type of <see cref="GetAccessControlResponse"/> containing access control information
        /// </returns>
        public GetAccessControlResponse GetAccessControl(string secretName)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(secretName, nameof(secretName));
        
            this.logger?.LogTrace("DataStoreClientInternal - GetAccessControl. Secret Name: {0}", secretName);

            var request = new AccessControlRequestBody { Name = secretName };
            object response = this.SendReceive(
                RequestMessageType.GetAccessControl,
                request,
                ResponseMessageType.GetAccessControl);

            var acResponse = response as AccessControlResponseBody;
            if (acResponse != null)
            {
                return new GetAccessControlResponse(
                    ResultCode.Success,
                    string.Empty,
                    acResponse.AccessRules.ToApi());
            }

            var resultOnlyResponse = response as ResultOnlyResponseBody;
            if (resultOnlyResponse != null)
            {
                return new GetAccessControlResponse(
                    resultOnlyResponse.Result,
                    resultOnlyResponse.ErrorMessage,
                    null);
            }

            return new GetAccessControlResponse(ResultCode.Failure, Resources.ResponseUnexpectedMessageTypeReceived, null);
        }

        /// <summary>
        ///     Adds the specified ACL to the secret having the specified secret name. This method has no effect if the ACL already
        ///     exists for this secret.
        /// </summary>
        /// <param name="secretName">
        ///     The secret name.
        /// </param>
        /// <param name="rule">
        ///     The rule.
        /// </param>
        /// <returns>
        ///     The <see cref="StorageResult"/> indicating success or failure.
        /// </returns>
        public StorageResult AddAccessRule(string secretName, AccessControlEntry rule)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(secretName, nameof(secretName));
            ThrowHelper.ThrowIfArgumentNull(rule, nameof(rule));

            this.logger?.LogTrace(
                "DataStoreClientInternal - AddAccessRule. Secret Name: {0}, Access Rule: {1}",
                secretName,
                rule);

            var request = new AccessControlRequestBody
                              {
                                  Name = secretName,
                                  UserGroupRule = rule.ToProtocol()
                              };
            // A rule with no context type goes out as the V2 message and any other as V3, so rules
            // without a context stay in the older message form. Keep this choice in step with
            // RemoveAccessRule.
            var messageType = request.UserGroupRule.ContextType == AccessContextType.Unspecified
                                  ? RequestMessageType.AddAccessRuleUserGroupV2
                                  : RequestMessageType.AddAccessRuleUserGroupV3;
            object response = this.SendReceive(messageType, request, ResponseMessageType.ResultOnly);
            return HandleResultOnlyResponse(response);
        }

        /// <summary>
        ///     Removes the specified ACL from the secret having the specified secret name. This method has no effect if the ACL
        ///     does not currently exist for this secret.
        /// </summary>
        /// <param name="secretName">
        ///     The secret name.
        /// </param>
        /// <param name="rule">
        ///     The rule.
        /// </param>
        /// <returns>
        ///     The <see cref="StorageResult"/> indicating success or failure.
        /// </returns>
        public StorageResult RemoveAccessRule(string secretName, AccessControlEntry rule)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(secretName, nameof(secretName));
            ThrowHelper.ThrowIfArgumentNull(rule, nameof(rule));

            this.logger?.LogTrace(
                "DataStoreClientInternal - RemoveAccessRule. Secret Name: {0}, Access Rule: {1}",
                secretName,
                rule);

            var request = new AccessControlRequestBody
                              {
                                  Name = secretName,
                                  UserGroupRule = rule.ToProtocol()
                              };
            // Mirrors AddAccessRule: Unspecified context selects the V2 removal message, any other
            // context selects V3.
            var requestMessageType = request.UserGroupRule.ContextType == AccessContextType.Unspecified
                                         ? RequestMessageType.RemoveAccessRuleUserGroupV2
                                         : RequestMessageType.RemoveAccessRuleUserGroupV3;
            object response = this.SendReceive(
                requestMessageType,
                request,
                ResponseMessageType.ResultOnly);
            return HandleResultOnlyResponse(response);
        }

        /// <summary>
        ///     Determines whether the current context can access the secret with the specified name.
        /// </summary>
        /// <param name="secretName">
        ///     The secret name.
        /// </param>
        /// <param name="access">
        /// Access for which to check. Can be set to API, Get, Set, Full or Remove.
        /// </param>
        /// <returns>
        ///     The <see cref="StorageResult"/> indicating whether the current context can access the named secret.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="secretName"/> is null or empty.
        /// </exception>
        public StorageResult CanAccess(string secretName, AccessMask access)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(secretName, nameof(secretName));

            this.logger?.LogTrace(
                "DataStoreClientInternal - CanAccess. Secret Name: {0}, Access Rule: {1}",
                secretName,
                access);

            var request = new CanAccessRequestBody
                              {
                                  Name = secretName,
                                  Access = access
                              };
            // The answer to the access check comes back only as the result code of a result-only
            // reply; no details of the granted rights are returned.
            object response = this.SendReceive(RequestMessageType.CanAccess, request, ResponseMessageType.ResultOnly);
            return HandleResultOnlyResponse(response);
        }

        #endregion
    }
}
