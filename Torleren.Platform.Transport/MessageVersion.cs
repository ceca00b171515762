/*
 * Holds a three-byte major.minor.revision version and compares and equates versions by value
 * through Packed, a 24-bit integer. The explicit casts take a full 32-bit product version and drop
 * its lowest byte, the build. ProductVersion names the versions at which message formats change.
 */
using System;

namespace Torleren.Platform.Transport
{
    /// <summary>
    /// The product version a session speaks (major.minor.revision); the two ends of a session use the
    /// lower of their versions, so message formats can depend on it.
    /// </summary>
    public sealed class MessageVersion : IComparable<MessageVersion>, IEquatable<MessageVersion>
    {
        public static readonly MessageVersion Version1 = new MessageVersion(1, 0, 0);

        public MessageVersion(byte major, byte minor, byte revision)
        {
            Major = major;
            Minor = minor;
            Revision = revision;
        }

        public byte Major { get; private set; }
        public byte Minor { get; private set; }
        public byte Revision { get; private set; }

        /// <summary>
        /// A full product version packed as 0xMMmmRRbb (major, minor, revision, build); the build byte is dropped.
        /// </summary>
        public static explicit operator MessageVersion(uint fullVersion)
        {
            // Each shift moves one byte to the bottom, and the byte cast keeps only those 8 bits:
            // 0x07320401 gives 7.50.4, dropping build 1.
            return new MessageVersion((byte)(fullVersion >> 24), (byte)(fullVersion >> 16), (byte)(fullVersion >> 8));
        }

        public static explicit operator MessageVersion(int fullVersion)
        {
            // The unchecked cast keeps the bits of a negative int, so -1 becomes 0xFFFFFFFF and
            // then 255.255.255.
            return (MessageVersion)unchecked((uint)fullVersion);
        }

        internal int Packed
        {
            // Gives 0x00MMmmRR, so 7.50.4 is 0x073204 = 471556. Because each part fits in a byte,
            // comparing these ints orders by major, then minor, then revision.
            get { return (Major << 16) | (Minor << 8) | Revision; }
        }

        internal static MessageVersion FromPacked(int packed)
        {
            // The inverse of Packed; any bits above the low 24 are ignored.
            return new MessageVersion((byte)(packed >> 16), (byte)(packed >> 8), (byte)packed);
        }

        public int CompareTo(MessageVersion other)
        {
            // Any version sorts above null.
            return other == null ? 1 : Packed.CompareTo(other.Packed);
        }

        public bool Equals(MessageVersion other)
        {
            return !ReferenceEquals(other, null) && Packed == other.Packed;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MessageVersion);
        }

        public override int GetHashCode()
        {
            // Equal versions have equal Packed values, so the hash matches Equals.
            return Packed;
        }

        public override string ToString()
        {
            return Major + "." + Minor + "." + Revision;
        }

        public static bool operator ==(MessageVersion a, MessageVersion b)
        {
            // ReferenceEquals is used here because == would call this operator again.
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(MessageVersion a, MessageVersion b)
        {
            return !(a == b);
        }

        public static bool operator <(MessageVersion a, MessageVersion b)
        {
            return Compare(a, b) < 0;
        }

        public static bool operator >(MessageVersion a, MessageVersion b)
        {
            return Compare(a, b) > 0;
        }

        public static bool operator <=(MessageVersion a, MessageVersion b)
        {
            return Compare(a, b) <= 0;
        }

        public static bool operator >=(MessageVersion a, MessageVersion b)
        {
            return Compare(a, b) >= 0;
        }

        private static int Compare(MessageVersion a, MessageVersion b)
        {
            // null sorts below every version, and two nulls compare equal.
            return ReferenceEquals(a, null) ? (ReferenceEquals(b, null) ? 0 : -1) : a.CompareTo(b);
        }
    }

    /// <summary>
    /// The message versions of the product releases that changed a message format.
    /// </summary>
    public static class ProductVersion
    {
        public static readonly MessageVersion VERSION_V750_REV_0 = new MessageVersion(7, 50, 0);
        public static readonly MessageVersion VERSION_V750_REV_4 = new MessageVersion(7, 50, 4);
        /// <summary>
        /// The same instance as VERSION_V750_REV_4.
        /// </summary>
        public static readonly MessageVersion VERSION_CURRENT_VERSION = VERSION_V750_REV_4;
    }
}
