// Stand-in for an IO server: keeps tag values in memory and answers the PSI client's requests (sign-in, read,
// write, subscribe, browse, item properties) on its sessions.
namespace IoServer
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using Torleren.Platform.PSI;
    using Torleren.Platform.PSI.Interfaces;
    using Torleren.Platform.Tasks;
    using Torleren.Platform.Tasks.Diagnostics;
    using Torleren.Platform.Transport;

    public sealed class IoServerHost : IDisposable
    {
        private readonly SessionHostListener listener;
        private readonly TcpipListener tcpListener;
        private readonly Dictionary<string, TagValue> tags = new Dictionary<string, TagValue>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<SessionProxy, ConcurrentDictionary<int, string>> subscriptions = new ConcurrentDictionary<SessionProxy, ConcurrentDictionary<int, string>>();

        private IoServerHost(int port, string cluster, IEnumerable<string> tagDefinitions)
        {
            Cluster = cluster ?? string.Empty;
            foreach (var definition in tagDefinitions)
            {
                // NAME:TYPE=VALUE, an array type ending in [] with comma-separated values.
                var name = definition.Substring(0, definition.IndexOf(':'));
                var type = definition.Substring(name.Length + 1, definition.IndexOf('=') - name.Length - 1);
                var text = definition.Substring(definition.IndexOf('=') + 1);
                tags[name] = new TagValue(Parse(type, text), Quality.GoodGeneral, new Timestamp(DateTime.UtcNow));
            }

            var queue = TaskManager.Default.CreateQueue("IoServer" + port);
            listener = new SessionHostListener("IoServer", queue, TaskManager.Default, ProductVersion.VERSION_CURRENT_VERSION, new DiagnosticsHub(queue));
            tcpListener = new TcpipListener(IPAddress.Loopback, port, null);
            listener.AddTransportListener(tcpListener);
            listener.SessionAdded += OnSessionAdded;
        }

        public string Cluster { get; }

        public int Port => tcpListener.Port;

        public static IoServerHost Start(int port, string cluster, IEnumerable<string> tagDefinitions)
        {
            var host = new IoServerHost(port, cluster, tagDefinitions);
            host.listener.Start().EnqueueAndWait();
            return host;
        }

        /// <summary>The tag's current value, or null for an unknown tag.</summary>
        public TagValue? this[string name]
        {
            get
            {
                lock (tags)
                {
                    return tags.TryGetValue(name, out var value) ? value : (TagValue?)null;
                }
            }
        }

        public void Dispose()
        {
            listener.Stop().EnqueueAndWait();
        }

        private static IPSIValue Parse(string type, string text)
        {
            bool isArray = type.EndsWith("[]", StringComparison.Ordinal);
            var typeCode = Enum.Parse<TypeCode>(isArray ? type.Substring(0, type.Length - 2) : type, true);
            if (!isArray)
            {
                return IPSIValue.Create(Convert.ChangeType(text, typeCode, CultureInfo.InvariantCulture));
            }

            var parts = text.Split(',');
            var array = Array.CreateInstance(Type.GetType("System." + typeCode, true), parts.Length);
            for (int i = 0; i < parts.Length; i++)
            {
                array.SetValue(Convert.ChangeType(parts[i], typeCode, CultureInfo.InvariantCulture), i);
            }

            return IPSIValue.Create(array);
        }

        private void OnSessionAdded(ISession session)
        {
            var proxy = new SessionProxy(session, TaskManager.Default.CreateQueue("IoServerSession"));
            subscriptions[proxy] = new ConcurrentDictionary<int, string>();
            proxy.RegisterReceivedMessageHandler(typeof(PsiRequest), (s, m, t) => s.Send(Answer(s, (PsiRequest)m)));
            proxy.Disconnected += s => subscriptions.TryRemove(s, out _);
            proxy.Attach();
        }

        private PsiReply Answer(SessionProxy session, PsiRequest request)
        {
            var reply = new PsiReply { TaskId = request.TaskId, Status = OperationStatus.Success };
            if (!string.IsNullOrEmpty(request.Cluster) && !string.Equals(request.Cluster, Cluster, StringComparison.OrdinalIgnoreCase))
            {
                reply.Status = OperationStatus.InvalidClusterError;
                return reply;
            }

            lock (tags)
            {
                bool known = tags.TryGetValue(request.Tag, out var tag);
                switch (request.Operation)
                {
                    case PsiOperation.Logon:
                        Logon(session, request, reply);
                        break;
                    case PsiOperation.Read when known:
                        reply.Values.Add(PsiWireValue.From(tag));
                        break;
                    case PsiOperation.Write when known:
                        reply.Status = Write(session, request, tag);
                        break;
                    case PsiOperation.Subscribe when known:
                        subscriptions[session][request.SubscriptionId] = request.Tag;
                        session.Send(new PsiValueUpdate { SubscriptionId = request.SubscriptionId, Values = { PsiWireValue.From(tag) } });
                        break;
                    case PsiOperation.Unsubscribe:
                        subscriptions[session].TryRemove(request.SubscriptionId, out _);
                        break;
                    case PsiOperation.Browse:
                        Browse(request, reply);
                        break;
                    case PsiOperation.QueryProperties when known:
                        reply.Numbers = Properties.Select(p => p.Id).Concat(Properties.Select(p => (uint)p.Type)).ToArray();
                        reply.Strings = Properties.Select(p => p.Description).ToArray();
                        break;
                    case PsiOperation.GetProperties when known:
                        reply.Values = request.Numbers.Select(id => PsiWireValue.From(PropertyValue(request.Tag, tag, id))).ToList();
                        break;
                    default:
                        reply.Status = known ? OperationStatus.NotSupportedError : OperationStatus.InvalidConfigurationError;
                        break;
                }
            }

            return reply;
        }

        /// <summary>The anonymous user may view; a user with a token may also write; a user without one is refused.</summary>
        private static void Logon(SessionProxy session, PsiRequest request, PsiReply reply)
        {
            var user = request.Strings.ElementAtOrDefault(0) ?? string.Empty;
            var token = request.Strings.ElementAtOrDefault(1) ?? string.Empty;
            var level = string.Equals(user, "Anonymous", StringComparison.Ordinal) ? SessionAuthenticationLevel.ViewOnly
                : token.Length > 0 ? SessionAuthenticationLevel.Authenticated : SessionAuthenticationLevel.None;
            session.AuthenticationLevel = level;
            reply.Numbers = new[] { (uint)level };
            reply.Strings = new[] { user, level == SessionAuthenticationLevel.None ? "Failed" : token };
        }

        private OperationStatus Write(SessionProxy session, PsiRequest request, TagValue tag)
        {
            if (session.AuthenticationLevel != SessionAuthenticationLevel.Authenticated)
            {
                return OperationStatus.WrongState;
            }

            IPSIValue written;
            try
            {
                var value = request.Values[0].ToTagValue().Value;
                if (tag.Value.IsArray && !value.IsArray)
                {
                    var array = (Array)((Array)tag.Value.ObjectValue).Clone();
                    if (request.Index < 0 || request.Index >= array.Length)
                    {
                        return OperationStatus.InvalidIndex;
                    }

                    array.SetValue(Convert.ChangeType(value.ObjectValue, tag.Value.TypeInformation, CultureInfo.InvariantCulture), request.Index);
                    written = IPSIValue.Create(array);
                }
                else
                {
                    written = IPSIValue.Create(Convert.ChangeType(value.ObjectValue, tag.Value.TypeInformation, CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return OperationStatus.ValueError;
            }

            var changed = new TagValue(written, Quality.GoodGeneral, new Timestamp(DateTime.UtcNow));
            tags[request.Tag] = changed;
            foreach (var pair in subscriptions)
            {
                foreach (var subscription in pair.Value.Where(s => string.Equals(s.Value, request.Tag, StringComparison.OrdinalIgnoreCase)))
                {
                    pair.Key.Send(new PsiValueUpdate { SubscriptionId = subscription.Key, Values = { PsiWireValue.From(changed) } });
                }
            }

            return OperationStatus.Success;
        }

        /// <summary>
        /// The children of an item are the names one dot-separated level below it: a branch when longer
        /// names go on below it, a leaf when it is a tag. A continuation point is "parent|offset".
        /// </summary>
        private void Browse(PsiRequest request, PsiReply reply)
        {
            var parent = request.Tag;
            int offset = 0;
            var continuation = request.Strings.ElementAtOrDefault(0);
            if (!string.IsNullOrEmpty(continuation))
            {
                parent = continuation.Substring(0, continuation.LastIndexOf('|'));
                offset = int.Parse(continuation.Substring(parent.Length + 1), CultureInfo.InvariantCulture);
            }

            var prefix = parent.Length == 0 ? string.Empty : parent + ".";
            uint filter = request.Numbers.ElementAtOrDefault(1);
            var children = tags.Keys.Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && n.Length > prefix.Length)
                .Select(n => prefix + n.Substring(prefix.Length).Split('.')[0])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(id => (Id: id, Flags: (tags.Keys.Any(n => n.StartsWith(id + ".", StringComparison.OrdinalIgnoreCase)) ? 1u : 0u) | (tags.ContainsKey(id) ? 2u : 0u)))
                .Where(c => (c.Flags & filter) != 0)
                .OrderBy(c => c.Id, StringComparer.OrdinalIgnoreCase)
                .ToList();
            int max = (int)request.Numbers.ElementAtOrDefault(0);
            var page = children.Skip(offset).Take(max == 0 ? int.MaxValue : max).ToList();
            bool more = offset + page.Count < children.Count;
            reply.Strings = new[] { more ? parent + "|" + (offset + page.Count).ToString(CultureInfo.InvariantCulture) : string.Empty }
                .Concat(page.SelectMany(c => new[] { c.Id.Substring(prefix.Length), c.Id })).ToArray();
            reply.Numbers = page.Select(c => c.Flags).ToArray();
        }

        private static readonly (uint Id, TypeCode Type, string Description)[] Properties =
        {
            (1, TypeCode.Int16, "Item Canonical DataType"),
            (2, TypeCode.Object, "Item Value"),
            (3, TypeCode.Int16, "Item Quality"),
            (4, TypeCode.DateTime, "Item Timestamp"),
            (5, TypeCode.Int32, "Item Access Rights"),
            (101, TypeCode.String, "Item Description"),
        };

        private static TagValue PropertyValue(string name, TagValue tag, uint id)
        {
            object value = id switch
            {
                1 => (short)tag.Value.TypeInformation,
                2 => null,
                3 => (short)tag.Quality,
                4 => tag.Timestamp.Time,
                5 => 3,
                101 => "Tag " + name,
                _ => null,
            };
            return id == 2 ? tag : new TagValue(value == null ? null : IPSIValue.Create(value), Quality.GoodGeneral, tag.Timestamp);
        }
    }
}
