/*
 * Results of data store calls: StorageResult carries a code and a message, and each subclass adds
 * the payload of one call, which is names, a secret value or access rules. Every property is set
 * once by its constructor and has no setter.
 */
using System.Collections.Generic;
using System.Security;

namespace IXRORIO.Client.DataStore
{
    /// <summary>
    /// Result of a data store call: a code and, on failure, the message.
    /// </summary>
    public class StorageResult
    {
        /// <summary>
        /// Nothing ties the message to the code; either can hold any value.
        /// </summary>
        public StorageResult(ResultCode result, string errorMessage)
        {
            Result = result;
            ErrorMessage = errorMessage;
        }

        public ResultCode Result { get; }

        public string ErrorMessage { get; }
    }

    public sealed class GetNamesResult : StorageResult
    {
        public GetNamesResult(ResultCode result, string errorMessage, IEnumerable<string> names)
            : base(result, errorMessage)
        {
            // Stored as given, with no copy and no null check; Value and AccessRules are stored
            // the same way.
            Names = names;
        }

        public IEnumerable<string> Names { get; }
    }

    public sealed class GetSecretResult : StorageResult
    {
        public GetSecretResult(ResultCode result, string errorMessage, SecureString value)
            : base(result, errorMessage)
        {
            Value = value;
        }

        public SecureString Value { get; }
    }

    public sealed class GetAccessControlResponse : StorageResult
    {
        public GetAccessControlResponse(ResultCode result, string errorMessage, IEnumerable<AccessControlEntry> accessRules)
            : base(result, errorMessage)
        {
            AccessRules = accessRules;
        }

        public IEnumerable<AccessControlEntry> AccessRules { get; }
    }
}
