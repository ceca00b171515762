/*
 * Defines the binary messages exchanged with an IO server: requests, replies and subscription
 * updates. Each message is written as a type-specific header followed by a shared body of strings,
 * unsigned numbers and wire values. PsiMessageBase writes and reads the body in a fixed order and
 * calls the subclass's WriteHeader or ReadHeader first, so each subclass must read its header
 * fields in exactly the order it writes them. PsiWireValue turns a TagValue into a type code, an
 * array flag and raw bytes, and back again.
 */
namespace Torleren.Platform.PSI.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Torleren.Platform.Transport;

    /// <summary>
    /// What a PSI request asks the IO server to do.
    /// </summary>
    public enum PsiOperation
    {
        /// <summary>
        /// Each member travels as its int value (WriteHeader casts it), so reordering or inserting
        /// members changes what peers that are already deployed read.
        /// </summary>
        Logon,
        Read,
        Write,
        Subscribe,
        Unsubscribe,
        QueryOrganization,
        Browse,
        QueryProperties,
        GetProperties
    }

    /// <summary>
    /// A value as it travels: type, array flag, the value's bytes (see IPSIValue), quality and time.
    /// TypeCode.Empty stands for no value.
    /// </summary>
    public sealed class PsiWireValue
    {
        public TypeCode Type { get; set; }

        public bool IsArray { get; set; }

        public byte[] Bytes { get; set; } = Array.Empty<byte>();

        public Quality Quality { get; set; } = Quality.BadGeneral;

        public DateTime Timestamp { get; set; } = DateTime.MinValue;

        public static PsiWireValue From(TagValue value)
        {
            // A TagValue whose Value is null becomes TypeCode.Empty, not an array, with zero
            // bytes, but its quality and timestamp are still carried.
            return new PsiWireValue
            {
                Type = value.Value?.TypeInformation ?? TypeCode.Empty,
                IsArray = value.Value?.IsArray ?? false,
                Bytes = value.Value?.GetAsBytes() ?? Array.Empty<byte>(),
                Quality = value.Quality,
                Timestamp = value.Timestamp.Time,
            };
        }

        public TagValue ToTagValue()
        {
            // Mirrors From: TypeCode.Empty gives back a null value, and otherwise the array flag
            // chooses which PSIValue factory parses the bytes.
            IPSIValue value = Type == TypeCode.Empty ? null : IsArray ? PSIValue.CreatePSIValueArray(Type, Bytes) : PSIValue.CreatePSIValue(Type, Bytes);
            return new TagValue(value, Quality, new Timestamp(Timestamp));
        }

        internal void Write(BinaryWriter bw)
        {
            // The layout is 1 byte type, 1 byte array flag, a 4-byte length, the bytes, 2 bytes
            // quality and 8 bytes time, so a value with 4 bytes takes 1+1+4+4+2+8 = 20 bytes.
            bw.Write((byte)Type);
            bw.Write(IsArray);
            bw.Write(Bytes.Length);
            bw.Write(Bytes);
            bw.Write((ushort)Quality);
            // ToBinary keeps the DateTimeKind, which lets FromBinary in Read restore it.
            bw.Write(Timestamp.ToBinary());
        }

        /// <summary>
        /// Must read the fields in the same order and widths that Write uses; the length prefix
        /// tells ReadBytes how many bytes belong to this value.
        /// </summary>
        internal static PsiWireValue Read(BinaryReader br)
        {
            return new PsiWireValue
            {
                Type = (TypeCode)br.ReadByte(),
                IsArray = br.ReadBoolean(),
                Bytes = br.ReadBytes(br.ReadInt32()),
                Quality = (Quality)br.ReadUInt16(),
                Timestamp = DateTime.FromBinary(br.ReadInt64()),
            };
        }
    }

    /// <summary>
    /// The fields that requests and replies share, and their serialization.
    /// </summary>
    public abstract class PsiMessageBase : IMessage, ISelfSerializable
    {
        public string[] Strings { get; set; } = Array.Empty<string>();

        public uint[] Numbers { get; set; } = Array.Empty<uint>();

        public List<PsiWireValue> Values { get; set; } = new List<PsiWireValue>();

        public int Serialize(BinaryWriter bw, MessageVersion version)
        {
            // The return value is the number of bytes written, measured from the base stream's
            // position, so that stream must support Position.
            long start = bw.BaseStream.Position;
            WriteHeader(bw);
            bw.Write(Strings.Length);
            foreach (var s in Strings)
            {
                // Null strings go out as empty strings and therefore come back as empty strings,
                // not null.
                bw.Write(s ?? string.Empty);
            }

            bw.Write(Numbers.Length);
            foreach (var n in Numbers)
            {
                bw.Write(n);
            }

            // Each list is prefixed with its count so that Deserialize knows how many entries to
            // read.
            bw.Write(Values.Count);
            Values.ForEach(v => v.Write(bw));
            return (int)(bw.BaseStream.Position - start);
        }

        public int Deserialize(BinaryReader br, MessageVersion version)
        {
            long start = br.BaseStream.Position;
            ReadHeader(br);
            Strings = new string[br.ReadInt32()];
            for (int i = 0; i < Strings.Length; i++)
            {
                Strings[i] = br.ReadString();
            }

            Numbers = new uint[br.ReadInt32()];
            for (int i = 0; i < Numbers.Length; i++)
            {
                Numbers[i] = br.ReadUInt32();
            }

            int count = br.ReadInt32();
            // The count read from the stream sets the list's initial capacity.
            Values = new List<PsiWireValue>(count);
            for (int i = 0; i < count; i++)
            {
                Values.Add(PsiWireValue.Read(br));
            }

            return (int)(br.BaseStream.Position - start);
        }

        /// <summary>
        /// Serializes the whole message into a scratch MemoryStream just to count its bytes, so
        /// each call costs a full serialization.
        /// </summary>
        public int Size(MessageVersion version)
        {
            using var stream = new MemoryStream();
            using var bw = new BinaryWriter(stream);
            return Serialize(bw, version);
        }

        protected abstract void WriteHeader(BinaryWriter bw);

        protected abstract void ReadHeader(BinaryReader br);
    }

    /// <summary>
    /// A request to an IO server; TaskId pairs it with its reply. Subscribe and Unsubscribe carry the
    /// client's subscription id in SubscriptionId; updates then come as PsiValueUpdate.
    /// </summary>
    public sealed class PsiRequest : PsiMessageBase
    {
        public int TaskId { get; set; }

        public PsiOperation Operation { get; set; }

        public string Cluster { get; set; } = string.Empty;

        public string Tag { get; set; } = string.Empty;

        public int Index { get; set; }

        public int SubscriptionId { get; set; }

        protected override void WriteHeader(BinaryWriter bw)
        {
            // ReadHeader must read these six fields in this same order.
            bw.Write(TaskId);
            bw.Write((int)Operation);
            bw.Write(Cluster ?? string.Empty);
            bw.Write(Tag ?? string.Empty);
            bw.Write(Index);
            bw.Write(SubscriptionId);
        }

        protected override void ReadHeader(BinaryReader br)
        {
            TaskId = br.ReadInt32();
            Operation = (PsiOperation)br.ReadInt32();
            Cluster = br.ReadString();
            Tag = br.ReadString();
            Index = br.ReadInt32();
            SubscriptionId = br.ReadInt32();
        }
    }

    /// <summary>
    /// An IO server's answer to the PsiRequest with the same TaskId.
    /// </summary>
    public sealed class PsiReply : PsiMessageBase
    {
        /// <summary>
        /// Holds the same TaskId as the request being answered, which is how the client pairs the
        /// reply with its request.
        /// </summary>
        public int TaskId { get; set; }

        public OperationStatus Status { get; set; }

        protected override void WriteHeader(BinaryWriter bw)
        {
            bw.Write(TaskId);
            bw.Write((int)Status);
        }

        protected override void ReadHeader(BinaryReader br)
        {
            TaskId = br.ReadInt32();
            Status = (OperationStatus)br.ReadInt32();
        }
    }

    /// <summary>
    /// A new value for a subscription, sent by the IO server when the tag changes.
    /// </summary>
    public sealed class PsiValueUpdate : PsiMessageBase
    {
        /// <summary>
        /// Holds the id the client sent in its Subscribe request.
        /// </summary>
        public int SubscriptionId { get; set; }

        protected override void WriteHeader(BinaryWriter bw)
        {
            bw.Write(SubscriptionId);
        }

        protected override void ReadHeader(BinaryReader br)
        {
            SubscriptionId = br.ReadInt32();
        }
    }
}
