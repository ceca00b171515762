// The types of the native CSA tag API header (the runtime's half of this module), as plain enums and structs.
namespace CsaApi
{
    /// <summary>The type a value is handed to the native side as.</summary>
    public enum CSAValueType
    {
        Invalid,
        Unknown,
        Integer,
        ULong,
        Double,
        ByteString
    }

    /// <summary>A value's quality word as the native side reads it.</summary>
    public struct CtQuality
    {
        public ulong Quality;
    }

    /// <summary>Whether a subscription's value is scaled to engineering units or raw.</summary>
    public enum ScaleMode : short
    {
        Scaled,
        Raw
    }

    /// <summary>What CSASubscriptionGetTag writes: the tag name or cluster.tag.</summary>
    public enum SubGetTagMode
    {
        TagName,
        ClusterAndTag
    }

    /// <summary>The kind of server a cluster session talks to.</summary>
    public enum ClusterServiceType
    {
        IOServer,
        AlarmServer,
        TrendServer,
        ReportServer
    }

    /// <summary>A point counted against the licence, added for a remote client component.</summary>
    public unsafe struct LICENSED_POINT
    {
        public sbyte* szCluster;
        public sbyte* szTag;
        public int nElements;
    }
}
