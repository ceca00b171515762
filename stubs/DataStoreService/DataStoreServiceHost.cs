// Stand-in for the data store Windows service that the IXRORIO data store client talks to over the
// named pipe "ArchestrADataStore": keeps secrets (as the client's protected ciphertext) and their
// access rules in memory and answers each request message. The caller's Windows identity is not
// known on this platform, so CanAccess answers for a member of Administrators.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using IXRORIO.Client.DataStore;
using IXRORIO.Client.DataStore.Messages;
using IXRORIO.Client.DataStore.Transport;

namespace DataStoreService
{
    /// <summary>
    /// Start opens a pipe server instance and a long-running listener. Each accepted connection
    /// gets a fresh waiting instance and its own task, which reads framed JSON requests until the
    /// stream ends or throws an IOException. Requests are handled under a lock on the
    /// case-insensitive secret dictionary. Each reply's MessageBodyAttribute gives the frame type.
    /// A missing name yields an ErrorNotFound result. A set request creates or overwrites the
    /// secret and replaces its rules only when rules are sent, while an add request skips a rule
    /// that already matches. Dispose sets the stopped flag and disposes the waiting instance, so
    /// the pending WaitForConnection throws and ends Listen, then waits up to five seconds.
    /// </summary>
    public sealed class DataStoreServiceHost : IDisposable
    {
        public const string DefaultPipeName = "ArchestrADataStore";
        private const int MaximumMessageLength = 1024 * 1024;

        private readonly Dictionary<string, Secret> secrets = new Dictionary<string, Secret>(StringComparer.OrdinalIgnoreCase);
        private readonly string pipeName;
        private readonly Task listener;
        private volatile bool stopped;
        private NamedPipeServerStream waiting;

        private DataStoreServiceHost(string pipeName)
        {
            this.pipeName = pipeName;
            waiting = CreateServer();
            listener = Task.Factory.StartNew(Listen, TaskCreationOptions.LongRunning);
        }

        public static DataStoreServiceHost Start(string pipeName = DefaultPipeName) => new DataStoreServiceHost(pipeName);

        public void Dispose()
        {
            stopped = true;
            waiting?.Dispose();
            listener.Wait(5000);
        }

        private NamedPipeServerStream CreateServer() =>
            new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        private void Listen()
        {
            while (!stopped)
            {
                var server = waiting;
                try
                {
                    server.WaitForConnection();
                }
                catch (Exception) when (stopped)
                {
                    return;
                }

                waiting = stopped ? null : CreateServer();
                Task.Run(() => Serve(server));
            }
        }

        private void Serve(NamedPipeServerStream connection)
        {
            using (connection)
            {
                try
                {
                    while (MessageFrame.TryRead(connection, MaximumMessageLength, out var type, out var body))
                    {
                        object reply;
                        lock (secrets)
                        {
                            reply = Handle((RequestMessageType)type, body);
                        }

                        var tag = (MessageBodyAttribute)Attribute.GetCustomAttribute(reply.GetType(), typeof(MessageBodyAttribute));
                        using (var buffer = new MemoryStream())
                        {
                            new DataContractJsonSerializer(reply.GetType()).WriteObject(buffer, reply);
                            MessageFrame.Write(connection, tag.MessageType, buffer.ToArray(), MaximumMessageLength);
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away mid-message.
                }
            }
        }

        private object Handle(RequestMessageType type, byte[] body)
        {
            switch (type)
            {
                case RequestMessageType.GetNames:
                    return new GetNamesResponseBody { Names = secrets.Keys.ToList() };

                case RequestMessageType.GetSecretV2:
                    {
                        var request = Read<GetSecretRequestBody>(body);
                        return Find(request.Name, out var secret) ?? new SingleValueResponseBody { Value = secret.Cypher };
                    }

                case RequestMessageType.SetSecretUserGroupV3:
                    {
                        var request = Read<SetSecretUserGroupRequestBody>(body);
                        if (!secrets.TryGetValue(request.Name, out var secret))
                        {
                            secrets[request.Name] = secret = new Secret();
                        }

                        secret.Cypher = request.Value;
                        if (request.AccessRules != null)
                        {
                            secret.Rules = request.AccessRules.ToList();
                        }

                        return Result(ResultCode.Success);
                    }

                case RequestMessageType.DeleteSecret:
                    return secrets.Remove(Read<DeleteSecretRequestBody>(body).Name) ? Result(ResultCode.Success) : Result(ResultCode.ErrorNotFound, "The secret does not exist.");

                case RequestMessageType.GetAccessControl:
                    {
                        var request = Read<AccessControlRequestBody>(body);
                        return Find(request.Name, out var secret) ?? new AccessControlResponseBody { AccessRules = secret.Rules.ToList() };
                    }

                case RequestMessageType.AddAccessRuleUserGroupV2:
                case RequestMessageType.AddAccessRuleUserGroupV3:
                    {
                        var request = Read<AccessControlRequestBody>(body);
                        var notFound = Find(request.Name, out var secret);
                        if (notFound == null && !secret.Rules.Any(r => Matches(r, request.UserGroupRule)))
                        {
                            secret.Rules.Add(request.UserGroupRule);
                        }

                        return notFound ?? Result(ResultCode.Success);
                    }

                case RequestMessageType.RemoveAccessRuleUserGroupV2:
                case RequestMessageType.RemoveAccessRuleUserGroupV3:
                    {
                        var request = Read<AccessControlRequestBody>(body);
                        var notFound = Find(request.Name, out var secret);
                        secret?.Rules.RemoveAll(r => Matches(r, request.UserGroupRule));
                        return notFound ?? Result(ResultCode.Success);
                    }

                case RequestMessageType.CanAccess:
                    {
                        var request = Read<CanAccessRequestBody>(body);
                        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value;
                        var notFound = Find(request.Name, out var secret);
                        return notFound ?? (secret.Rules.Any(r => r.Identity == administrators && (r.Access & request.Access) == request.Access)
                            ? Result(ResultCode.Success)
                            : Result(ResultCode.ErrorAccessDenied, "Access to the secret is denied."));
                    }

                default:
                    return Result(ResultCode.Failure, "Unsupported request " + type);
            }
        }

        private object Find(string name, out Secret secret) =>
            secrets.TryGetValue(name, out secret) ? null : Result(ResultCode.ErrorNotFound, "The secret does not exist.");

        /// <summary>
        /// The same identity; V2 rules (no context) match either context.
        /// </summary>
        private static bool Matches(JsonUserGroupAccessRule rule, JsonUserGroupAccessRule other) =>
            string.Equals(rule.Identity, other.Identity, StringComparison.OrdinalIgnoreCase)
            && (rule.ContextType == other.ContextType || rule.ContextType == AccessContextType.Unspecified || other.ContextType == AccessContextType.Unspecified);

        private static ResultOnlyResponseBody Result(ResultCode code, string message = "") => new ResultOnlyResponseBody { Result = code, ErrorMessage = message };

        private static T Read<T>(byte[] body)
        {
            using (var buffer = new MemoryStream(body))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(buffer);
            }
        }

        private sealed class Secret
        {
            public string Cypher;
            public List<JsonUserGroupAccessRule> Rules = new List<JsonUserGroupAccessRule>();
        }
    }
}
