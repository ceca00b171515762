/*
 * Serves an OPC DA browse on top of PSI. The factory gives each browse the client and the
 * configuration, and each browse call becomes a PSI request task on the browse queue, sent on the
 * session the client resolves for an empty tag reference. The reply's string and number arrays are
 * unpacked into OPC browse and property results, paired with an OPC result code taken from the
 * operation status. Values also convert between PSI TagValue and OpcValue by carrying value,
 * quality and time across, and a fixed set marks the properties that OPC UA exposes as attributes.
 */
namespace MELTALIX.OPC.DaServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MELTALIX.OPC.DaServer.ExternalInterfaces;
    using MELTALIX.OPC.DaServer.ExternalInterfaces.Da205;
    using MELTALIX.OPC.DaServer.ExternalInterfaces.Da300;
    using MELTALIX.OPC.DaServer.Interfaces;
    using Torleren.Platform.PSI;
    using Torleren.Platform.PSI.Client;
    using Torleren.Platform.PSI.Interfaces;
    using Torleren.Platform.Tasks;

    public enum ScadaBrowseHierarchy
    {
        FolderFirst,
        TagFirst
    }

    /// <summary>
    /// How the DA server presents the PSI namespace.
    /// </summary>
    public sealed class ServerConfiguration
    {
        public ServerConfiguration(ScadaBrowseHierarchy browseHierarchy, bool browseClusters, bool browseEquipment, bool browseTags,
                                   bool browseProperties, bool browseExtensions, bool sortElements, uint maxElementsPerBrowse, bool allowWrites)
        {
            BrowseHierarchy = browseHierarchy;
            BrowseProperties = browseProperties;
            SortElements = sortElements;
            MaxElementsPerBrowse = maxElementsPerBrowse;
        }

        public ScadaBrowseHierarchy BrowseHierarchy { get; }

        public bool BrowseProperties { get; }

        public bool SortElements { get; }

        /// <summary>The most elements one browse call returns when the caller asks for no limit (0).</summary>
        public uint MaxElementsPerBrowse { get; }
    }

    public static class BrowseFactory
    {
        public static IBrowseFactory CreateOpcDaBrowseFactory(IClient client, ITaskManager taskManager, ServerConfiguration configuration)
        {
            return new PsiBrowseFactory(client, configuration);
        }

        private sealed class PsiBrowseFactory : IBrowseFactory
        {
            private readonly IClient client;
            private readonly ServerConfiguration configuration;

            public PsiBrowseFactory(IClient client, ServerConfiguration configuration)
            {
                this.client = client ?? throw new ArgumentNullException(nameof(client));
                this.configuration = configuration;
            }

            /// <summary>
            /// Each call makes a new browse bound to the given queue, on which its request tasks
            /// run.
            /// </summary>
            public IAsyncBrowse CreateAsyncOpcDaBrowse(ITaskQueue browseQueue, uint serverHandle)
            {
                return new PsiAsyncBrowse(client, browseQueue, configuration);
            }
        }

        /// <summary>
        /// Browses the IO server: an item id's children are the names one dot-separated level below it.
        /// </summary>
        private sealed class PsiAsyncBrowse : IAsyncBrowse
        {
            private readonly IClient client;
            private readonly ITaskQueue queue;
            private readonly ServerConfiguration configuration;

            public PsiAsyncBrowse(IClient client, ITaskQueue queue, ServerConfiguration configuration)
            {
                this.client = client;
                this.queue = queue;
                this.configuration = configuration;
            }

            /// <summary>Items come with both branch and leaf flags under one parent, so the namespace is flat.</summary>
            public uint QueryOrganization() => (uint)OpcNamespaceType.Flat;

            /// <summary>
            /// A limit of 0 is replaced by the configured maximum: with 0 asked and
            /// MaxElementsPerBrowse 500 the request carries 500, while 100 asked stays 100. A null
            /// item id or continuation point is sent as an empty string.
            /// </summary>
            public ITask<Tuple<uint, OpcBrowseResult>> BrowseAsync(string itemId, string continuationPoint, uint maxElementsReturned, int browseFilterType)
            {
                var request = new PsiRequest
                {
                    Operation = PsiOperation.Browse,
                    Tag = itemId ?? string.Empty,
                    Strings = new[] { continuationPoint ?? string.Empty },
                    Numbers = new[] { maxElementsReturned == 0 ? configuration.MaxElementsPerBrowse : maxElementsReturned, (uint)browseFilterType },
                };
                // The number of elements follows Numbers: Strings [cp, A, X.A, B, X.B] with
                // Numbers [f1, f2] give (A, X.A, f1) and (B, X.B, f2), with continuation point cp.
                return Send(request, reply => new OpcBrowseResult
                {
                    // Strings: the continuation point, then name and item id of each element; Numbers: each element's flags.
                    ContinuationPoint = reply.Strings.FirstOrDefault() ?? string.Empty,
                    BrowseElements = reply.Numbers.Select((flags, i) => new OpcBrowseElement
                    {
                        szName = reply.Strings[1 + (2 * i)],
                        szItemID = reply.Strings[2 + (2 * i)],
                        dwFlagValue = (int)flags,
                    }).ToList(),
                });
            }

            public ITask<Tuple<uint, OpcAvailableProperties>> QueryAvailablePropertiesAsync(string itemId)
            {
                var request = new PsiRequest { Operation = PsiOperation.QueryProperties, Tag = itemId ?? string.Empty };
                // The Numbers array is split at half its length: [5, 6, 7, 8] gives ids [5, 6] and
                // types [7, 8]. The descriptions are the reply strings as they stand.
                return Send(request, reply => new OpcAvailableProperties
                {
                    // Numbers: the property ids, then their type codes.
                    PropertyIds = reply.Numbers.Take(reply.Numbers.Length / 2).ToArray(),
                    DataTypes = reply.Numbers.Skip(reply.Numbers.Length / 2).Select(n => (ushort)n).ToArray(),
                    Descriptions = reply.Strings,
                });
            }

            public ITask<Tuple<uint, OpcItemProperties>> GetItemPropertiesAsync(string itemId, uint[] propertyIds)
            {
                // Null property ids are sent as an empty array.
                var request = new PsiRequest { Operation = PsiOperation.GetProperties, Tag = itemId ?? string.Empty, Numbers = propertyIds ?? Array.Empty<uint>() };
                // There is one value per reply value, in reply order; a reply value holding no PSI
                // value gives null.
                return Send(request, reply => new OpcItemProperties
                {
                    Values = reply.Values.Select(v => v.ToTagValue().Value?.ObjectValue).ToArray(),
                });
            }

            public void ReleaseBrowse()
            {
            }

            private ITask<Tuple<uint, T>> Send<T>(PsiRequest request, Func<PsiReply, T> map)
            {
                // The status is the reply's own when a reply came. Success with a reply gives S_OK
                // and the mapped result, and SyntaxError gives OPC_E_UNKNOWNITEMID. Anything else,
                // a lost reply included, gives E_FAIL with default(T) as the result.
                return new PsiRequestTask<Tuple<uint, T>>(queue, () => client.ResolveSession(new TagReference(string.Empty)), request, (reply, status) =>
                    status == OperationStatus.Success && reply != null
                        ? Tuple.Create((uint)PsiError.S_OK, map(reply))
                        : Tuple.Create(status == OperationStatus.SyntaxError ? (uint)PsiError.OPC_E_UNKNOWNITEMID : (uint)PsiError.E_FAIL, default(T)));
            }
        }
    }

    /// <summary>
    /// An OPC value: the value, its DA quality and time.
    /// </summary>
    public sealed class OpcValue
    {
        /// <summary>
        /// Defaults to GoodGeneral quality and the current UTC time.
        /// </summary>
        public OpcValue(object value)
            : this(value, (ushort)Torleren.Platform.PSI.Quality.GoodGeneral, DateTime.UtcNow)
        {
        }

        public OpcValue(object value, ushort quality, DateTime timestamp)
        {
            Value = value;
            Quality = quality;
            Timestamp = timestamp;
        }

        public object Value { get; }

        public ushort Quality { get; }

        public DateTime Timestamp { get; }
    }

    public sealed class PsiOpcConverter : IPsiOpcConverter
    {
        public OpcValue CreateOpcValue(TagValue tagValue, IFormatProvider formatProvider)
        {
            // The quality keeps its numeric code across the cast; a tag value without a value
            // gives a null OPC value.
            return new OpcValue(tagValue.Value?.ObjectValue, (ushort)tagValue.Quality, tagValue.Timestamp);
        }

        public TagValue CreatePsiValue(OpcValue opcValue)
        {
            // A null value stays null, and any other goes through PSIValue.Create; the quality
            // code is cast back to the PSI Quality.
            return new TagValue(opcValue.Value == null ? null : PSIValue.Create(opcValue.Value), (Quality)opcValue.Quality, new Timestamp(opcValue.Timestamp));
        }
    }

    public static class OpcPropertyIdLookups
    {
        // The value, its type, quality and time are the UA variable itself; the rest become UA attributes.
        private static readonly HashSet<PropertyIDEnum> OpcuaSupported = new HashSet<PropertyIDEnum>
        {
            PropertyIDEnum.AccessRights, PropertyIDEnum.ScanRate, PropertyIDEnum.EuUnits, PropertyIDEnum.Description, PropertyIDEnum.HighEu, PropertyIDEnum.LowEu,
        };

        /// <summary>
        /// Any property id not in the set gives false.
        /// </summary>
        public static bool IsOpcuaSupported(PropertyIDEnum propertyId) => OpcuaSupported.Contains(propertyId);
    }
}
