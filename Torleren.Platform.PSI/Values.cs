namespace Torleren.Platform.PSI
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// The quality of a tag value: the OPC DA quality word.
    /// </summary>
    public enum Quality : ushort
    {
        BadGeneral = 0x00,
        BadConfigurationError = 0x04,
        BadNotConnected = 0x08,
        GoodGeneral = 0xC0
    }

    /// <summary>
    /// A tag value's time, in UTC.
    /// </summary>
    public struct Timestamp
    {
        public static readonly Timestamp Zero = new Timestamp(DateTime.MinValue);

        public Timestamp(DateTime time)
        {
            Time = time;
        }

        public DateTime Time { get; }

        public static implicit operator DateTime(Timestamp timestamp) => timestamp.Time;

        public override string ToString() => Time.ToString("o");
    }

    /// <summary>
    /// A value with its quality and time.
    /// </summary>
    public struct TagValue
    {
        public TagValue(IPSIValue value, Quality quality, Timestamp timestamp)
        {
            Value = value;
            Quality = quality;
            Timestamp = timestamp;
        }

        public IPSIValue Value { get; }

        public Quality Quality { get; }

        public Timestamp Timestamp { get; }

        public override string ToString() => Value + " " + Quality + " " + Timestamp;
    }

    /// <summary>
    /// A typed PSI value, scalar or array. Its bytes are the values written by a BinaryWriter (UTF-8),
    /// an array as its length followed by its elements, a date as DateTime.ToBinary.
    /// </summary>
    public interface IPSIValue
    {
        TypeCode TypeInformation { get; }

        bool IsArray { get; }

        object ObjectValue { get; }

        byte[] GetAsBytes();

        /// <summary>The type code of the value (of its elements for an array).</summary>
        TypeCode GetTypeCode();

        /// <summary>The value, or for an array its element at index, converted; a scalar is read at index 0.</summary>
        int GetAsInt32(int index);

        uint GetAsUInt32(int index);

        double GetAsDouble(int index);

        bool GetAsBoolean(int index);

        /// <summary>As text in the current culture.</summary>
        string GetAsString(int index);

        string GetAsString(int index, IFormatProvider provider);
#if NET

        static IPSIValue CreatePSIValue(TypeCode type, byte[] bytes) => PSIValue.CreatePSIValue(type, bytes);

        static IPSIValue CreatePSIValueArray(TypeCode type, byte[] bytes) => PSIValue.CreatePSIValueArray(type, bytes);

        static IPSIValue Create(object value) => PSIValue.Create(value);
#endif
    }

    /// <summary>
    /// Makes PSI values (on .NET also as IPSIValue's static members; net48 has no static interface members).
    /// </summary>
    public static class PSIValue
    {
        public static IPSIValue CreatePSIValue(TypeCode type, byte[] bytes)
        {
            using var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
            return Create(ReadScalar(reader, type));
        }

        public static IPSIValue CreatePSIValueArray(TypeCode type, byte[] bytes)
        {
            using var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
            var items = Array.CreateInstance(ClrType(type), reader.ReadInt32());
            for (int i = 0; i < items.Length; i++)
            {
                items.SetValue(ReadScalar(reader, type), i);
            }

            return Create(items);
        }

        /// <summary>Wraps a value (or array) of a CLR type in the matching PSIValue.</summary>
        public static IPSIValue Create(object value)
        {
            return (IPSIValue)Activator.CreateInstance(typeof(PSIValue<>).MakeGenericType(value.GetType()), value);
        }

        private static Type ClrType(TypeCode type) => type == TypeCode.DateTime ? typeof(DateTime) : Type.GetType("System." + type, true);

        internal static object ReadScalar(BinaryReader reader, TypeCode type)
        {
            switch (type)
            {
                case TypeCode.Boolean: return reader.ReadBoolean();
                case TypeCode.Char: return reader.ReadChar();
                case TypeCode.SByte: return reader.ReadSByte();
                case TypeCode.Byte: return reader.ReadByte();
                case TypeCode.Int16: return reader.ReadInt16();
                case TypeCode.UInt16: return reader.ReadUInt16();
                case TypeCode.Int32: return reader.ReadInt32();
                case TypeCode.UInt32: return reader.ReadUInt32();
                case TypeCode.Int64: return reader.ReadInt64();
                case TypeCode.UInt64: return reader.ReadUInt64();
                case TypeCode.Single: return reader.ReadSingle();
                case TypeCode.Double: return reader.ReadDouble();
                case TypeCode.Decimal: return reader.ReadDecimal();
                case TypeCode.DateTime: return DateTime.FromBinary(reader.ReadInt64());
                case TypeCode.String: return reader.ReadString();
                default: throw new NotSupportedException("Type " + type + " has no PSI form.");
            }
        }

        internal static void WriteScalar(BinaryWriter writer, object value)
        {
            switch (value)
            {
                case bool v: writer.Write(v); break;
                case char v: writer.Write(v); break;
                case sbyte v: writer.Write(v); break;
                case byte v: writer.Write(v); break;
                case short v: writer.Write(v); break;
                case ushort v: writer.Write(v); break;
                case int v: writer.Write(v); break;
                case uint v: writer.Write(v); break;
                case long v: writer.Write(v); break;
                case ulong v: writer.Write(v); break;
                case float v: writer.Write(v); break;
                case double v: writer.Write(v); break;
                case decimal v: writer.Write(v); break;
                case DateTime v: writer.Write(v.ToBinary()); break;
                default: writer.Write(Convert.ToString(value) ?? string.Empty); break;
            }
        }
    }

    /// <summary>
    /// A PSI value of type T (T[] for an array).
    /// </summary>
    public sealed class PSIValue<T> : IPSIValue, IConvertible
    {
        public PSIValue(T value)
        {
            Value = value;
        }

        public T Value { get; }

        public object ObjectValue => Value;

        public bool IsArray => typeof(T).IsArray;

        public TypeCode TypeInformation => Type.GetTypeCode(IsArray ? typeof(T).GetElementType() : typeof(T));

        public byte[] GetAsBytes()
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                if (Value is Array array)
                {
                    writer.Write(array.Length);
                    foreach (var item in array)
                    {
                        PSIValue.WriteScalar(writer, item);
                    }
                }
                else
                {
                    PSIValue.WriteScalar(writer, Value);
                }
            }

            return stream.ToArray();
        }

        public TypeCode GetTypeCode() => TypeInformation;

        public int GetAsInt32(int index) => Convert.ToInt32(Element(index), CultureInfo.CurrentCulture);

        public uint GetAsUInt32(int index) => Convert.ToUInt32(Element(index), CultureInfo.CurrentCulture);

        public double GetAsDouble(int index) => Convert.ToDouble(Element(index), CultureInfo.CurrentCulture);

        public bool GetAsBoolean(int index) => Convert.ToBoolean(Element(index), CultureInfo.CurrentCulture);

        public string GetAsString(int index) => GetAsString(index, CultureInfo.CurrentCulture);

        public string GetAsString(int index, IFormatProvider provider) => Convert.ToString(Element(index), provider);

        private object Element(int index) => Value is Array array ? array.GetValue(index) : (object)Value;

        public override string ToString() => Value is Array array ? "[" + string.Join(", ", array.Cast<object>()) + "]" : Convert.ToString(Value);

        // A scalar value converts as the value it holds.
        private IConvertible Scalar => (IConvertible)Value;

        TypeCode IConvertible.GetTypeCode() => TypeInformation;
        bool IConvertible.ToBoolean(IFormatProvider provider) => Scalar.ToBoolean(provider);
        byte IConvertible.ToByte(IFormatProvider provider) => Scalar.ToByte(provider);
        char IConvertible.ToChar(IFormatProvider provider) => Scalar.ToChar(provider);
        DateTime IConvertible.ToDateTime(IFormatProvider provider) => Scalar.ToDateTime(provider);
        decimal IConvertible.ToDecimal(IFormatProvider provider) => Scalar.ToDecimal(provider);
        double IConvertible.ToDouble(IFormatProvider provider) => Scalar.ToDouble(provider);
        short IConvertible.ToInt16(IFormatProvider provider) => Scalar.ToInt16(provider);
        int IConvertible.ToInt32(IFormatProvider provider) => Scalar.ToInt32(provider);
        long IConvertible.ToInt64(IFormatProvider provider) => Scalar.ToInt64(provider);
        sbyte IConvertible.ToSByte(IFormatProvider provider) => Scalar.ToSByte(provider);
        float IConvertible.ToSingle(IFormatProvider provider) => Scalar.ToSingle(provider);
        string IConvertible.ToString(IFormatProvider provider) => Scalar.ToString(provider);
        object IConvertible.ToType(Type conversionType, IFormatProvider provider) => Scalar.ToType(conversionType, provider);
        ushort IConvertible.ToUInt16(IFormatProvider provider) => Scalar.ToUInt16(provider);
        uint IConvertible.ToUInt32(IFormatProvider provider) => Scalar.ToUInt32(provider);
        ulong IConvertible.ToUInt64(IFormatProvider provider) => Scalar.ToUInt64(provider);
    }

    /// <summary>
    /// The attributes a client can set on a tag or subscription.
    /// </summary>
    public enum AttributeId
    {
        ValueSendInterval,
        ValueSendDeadband,
        QualitySendMask,
        LogValueSend,
        RetrieveValue,
        LogHist,
        LogEvent,
        EventHistorySupport,
        EventSupport,
        EventStateSupport,
        WantUpdate,
        WantMinMax,
        WantChanges,
        WantQuality,
        WantSubtagsMask,
        WantAverage
    }

    public sealed class PSIAttribute
    {
        public PSIAttribute(AttributeId id, IPSIValue value, bool isSetting)
        {
            Id = id;
            Value = value;
            IsSetting = isSetting;
        }

        public AttributeId Id { get; }

        public IPSIValue Value { get; }

        /// <summary>True for a setting the server keeps, false for a one-off request flag.</summary>
        public bool IsSetting { get; }
    }

    /// <summary>
    /// A tag, optionally in a named cluster.
    /// </summary>
    public sealed class TagReference
    {
        public TagReference(string tag)
            : this(null, tag)
        {
        }

        public TagReference(string cluster, string tag)
        {
            Cluster = cluster;
            Tag = tag ?? throw new ArgumentNullException(nameof(tag));
        }

        public string Cluster { get; }

        public string Tag { get; }

        public override string ToString() => Cluster == null ? Tag : Cluster + "." + Tag;
    }

    public enum OperationStatus
    {
        Success,
        Failed,
        SyntaxError,
        UnknownError,
        NotSupportedError,
        DisconnectedError,
        InvalidConfigurationError,
        InvalidIndex,
        OutOfRangeError,
        ValueError,
        SecurityError,
        WrongState,
        InvalidClusterError
    }

    /// <summary>
    /// The outcome of a tag write; filled in when the server answers.
    /// </summary>
    public sealed class TagWriteStatus
    {
        public OperationStatus GeneralStatus { get; set; } = OperationStatus.UnknownError;

        public override string ToString() => GeneralStatus.ToString();
    }
}
