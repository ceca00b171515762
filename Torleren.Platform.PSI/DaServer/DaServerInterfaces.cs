namespace MELTALIX.OPC.DaServer.ExternalInterfaces
{
    using System;
    using System.Collections.Generic;
    using Torleren.Platform.Tasks;
    using MELTALIX.OPC.DaServer.ExternalInterfaces.Da300;

    /// <summary>
    /// OPC result codes (HRESULT values).
    /// </summary>
    public enum PsiError : uint
    {
        S_OK = 0,
        S_FALSE = 1,
        E_FAIL = 0x80004005,
        E_INVALIDARG = 0x80070057,
        OPC_E_UNKNOWNITEMID = 0xC0040007
    }

    [Flags]
    public enum BrowseElementType
    {
        None = 0,
        Branch = 1,
        Leaf = 2
    }

    [Flags]
    public enum BrowseFilterType
    {
        Branch = 1,
        Leaf = 2
    }

    /// <summary>
    /// OPC DA item property ids.
    /// </summary>
    public enum PropertyIDEnum : uint
    {
        DataType = 1,
        Value = 2,
        Quality = 3,
        Timestamp = 4,
        AccessRights = 5,
        ScanRate = 6,
        EuUnits = 100,
        Description = 101,
        HighEu = 102,
        LowEu = 103
    }

    public sealed class OpcBrowseResult
    {
        public IList<OpcBrowseElement> BrowseElements { get; set; } = new List<OpcBrowseElement>();

        /// <summary>Where the next browse call goes on; empty when all was returned.</summary>
        public string ContinuationPoint { get; set; } = string.Empty;
    }

    public sealed class OpcAvailableProperties
    {
        public uint[] PropertyIds { get; set; } = Array.Empty<uint>();

        public string[] Descriptions { get; set; } = Array.Empty<string>();

        /// <summary>The properties' value types (System.TypeCode values).</summary>
        public ushort[] DataTypes { get; set; } = Array.Empty<ushort>();
    }

    public sealed class OpcItemProperties
    {
        public object[] Values { get; set; } = Array.Empty<object>();
    }

    /// <summary>
    /// OPC DA browsing of the PSI namespace; each call gives the OPC result code with its result.
    /// </summary>
    public interface IAsyncBrowse
    {
        /// <summary>The namespace organisation, an OpcNamespaceType value.</summary>
        uint QueryOrganization();

        ITask<Tuple<uint, OpcBrowseResult>> BrowseAsync(string itemId, string continuationPoint, uint maxElementsReturned, int browseFilterType);

        ITask<Tuple<uint, OpcAvailableProperties>> QueryAvailablePropertiesAsync(string itemId);

        ITask<Tuple<uint, OpcItemProperties>> GetItemPropertiesAsync(string itemId, uint[] propertyIds);

        void ReleaseBrowse();
    }

    public interface IBrowseFactory
    {
        IAsyncBrowse CreateAsyncOpcDaBrowse(ITaskQueue browseQueue, uint serverHandle);
    }
}

namespace MELTALIX.OPC.DaServer.ExternalInterfaces.Da205
{
    /// <summary>OPC DA 2.05 namespace organisations.</summary>
    public enum OpcNamespaceType
    {
        Hierarchical = 1,
        Flat = 2
    }
}

namespace MELTALIX.OPC.DaServer.ExternalInterfaces.Da300
{
    /// <summary>An OPC DA 3.0 browse element.</summary>
    public sealed class OpcBrowseElement
    {
        public string szName;

        public string szItemID;

        /// <summary>BrowseElementType flags.</summary>
        public int dwFlagValue;
    }
}

namespace MELTALIX.OPC.DaServer.Interfaces
{
    using System;
    using Torleren.Platform.PSI;

    /// <summary>Converts between PSI tag values and OPC values.</summary>
    public interface IPsiOpcConverter
    {
        OpcValue CreateOpcValue(TagValue tagValue, IFormatProvider formatProvider);

        TagValue CreatePsiValue(OpcValue opcValue);
    }
}
