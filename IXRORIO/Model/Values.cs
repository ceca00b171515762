/*
 * Gives values a type code and a byte form. CreateValue converts a scalar to its type, and
 * CreateValueArray reads an array from bytes. Both return the private ObjectValue, whose
 * GetAsBytes writes the same form back through WriteScalar, so ReadScalar and WriteScalar must
 * treat every type identically. Quality wraps a 16-bit quality word, and ValueTimestampQuality
 * ties a value, its quality and a time together.
 */
namespace IXRORIO.Model
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// The data types a value can have, as type codes. Currency has no TypeCode of its own and takes
    /// the unused code 17.
    /// </summary>
    public static class ValueType
    {
        public const TypeCode Boolean = TypeCode.Boolean;
        public const TypeCode Byte = TypeCode.Byte;
        public const TypeCode SByte = TypeCode.SByte;
        public const TypeCode Int16 = TypeCode.Int16;
        public const TypeCode Int32 = TypeCode.Int32;
        public const TypeCode Int64 = TypeCode.Int64;
        public const TypeCode UInt16 = TypeCode.UInt16;
        public const TypeCode UInt32 = TypeCode.UInt32;
        public const TypeCode UInt64 = TypeCode.UInt64;
        public const TypeCode Char = TypeCode.Char;
        public const TypeCode Single = TypeCode.Single;
        public const TypeCode Double = TypeCode.Double;
        public const TypeCode Date = TypeCode.DateTime;
        /// <summary>
        /// Because 17 is not a TypeCode member, Convert.ChangeType and both byte switches map
        /// Currency to Decimal by hand.
        /// </summary>
        public const TypeCode Currency = (TypeCode)17;
        public const TypeCode Decimal = TypeCode.Decimal;
        public const TypeCode Text = TypeCode.String;
    }

    /// <summary>
    /// A value (scalar or array) with its type. Its bytes are the values written by a BinaryWriter
    /// (UTF-8), an array as its length followed by its elements, a date as DateTime.ToBinary.
    /// </summary>
    public abstract class IValue
    {
        public abstract TypeCode TypeInformation { get; }

        public abstract bool IsArray { get; }

        public abstract object Value { get; }

        public abstract byte[] GetAsBytes();

        /// <summary>
        /// Null stays null. Otherwise Convert.ChangeType converts the value, treating Currency as
        /// Decimal, so the stored object has the CLR type of the code. For example,
        /// CreateValue(ValueType.Int32, "42") stores the int 42. A value that cannot be converted
        /// throws.
        /// </summary>
        public static IValue CreateValue(TypeCode type, object value)
        {
            return new ObjectValue(type, false, value == null ? null : Convert.ChangeType(value, type == ValueType.Currency ? TypeCode.Decimal : type));
        }

        /// <summary>
        /// The bytes must start with a four-byte little-endian element count, followed by that many
        /// elements in ReadScalar's form. For example, Int16 with bytes 02 00 00 00 05 00 07 00
        /// gives [5, 7]. Bytes after the last element are ignored, and too few bytes throw
        /// EndOfStreamException.
        /// </summary>
        public static IValue CreateValueArray(TypeCode type, byte[] bytes)
        {
            using (var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8))
            {
                var items = new object[reader.ReadInt32()];
                for (int i = 0; i < items.Length; i++)
                {
                    items[i] = ReadScalar(reader, type);
                }

                return new ObjectValue(type, true, items);
            }
        }

        public override string ToString()
        {
            // Arrays are stored as object[], so the cast holds for values from CreateValueArray,
            // and [5, 7] prints as "[5, 7]". A null scalar prints as an empty string.
            return IsArray ? "[" + string.Join(", ", (object[])Value) + "]" : Convert.ToString(Value);
        }

        /// <summary>
        /// Reads one element in the form WriteScalar gives it. The two switches must stay in step,
        /// or bytes written by one become unreadable by the other. Strings are length-prefixed
        /// UTF-8, as BinaryWriter writes them.
        /// </summary>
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
                case TypeCode.Decimal: case ValueType.Currency: return reader.ReadDecimal();
                case TypeCode.DateTime: return DateTime.FromBinary(reader.ReadInt64());
                case TypeCode.String: return reader.ReadString();
                default: throw new NotSupportedException("Type " + type + " has no byte form.");
            }
        }

        /// <summary>
        /// Converts the value to the exact CLR type of the code before writing, so a boxed int
        /// written as Int64 takes eight bytes. A null converts to zero, false or an empty string,
        /// so it reads back as that rather than null.
        /// </summary>
        internal static void WriteScalar(BinaryWriter writer, TypeCode type, object value)
        {
            switch (type)
            {
                case TypeCode.Boolean: writer.Write(Convert.ToBoolean(value)); break;
                case TypeCode.Char: writer.Write(Convert.ToChar(value)); break;
                case TypeCode.SByte: writer.Write(Convert.ToSByte(value)); break;
                case TypeCode.Byte: writer.Write(Convert.ToByte(value)); break;
                case TypeCode.Int16: writer.Write(Convert.ToInt16(value)); break;
                case TypeCode.UInt16: writer.Write(Convert.ToUInt16(value)); break;
                case TypeCode.Int32: writer.Write(Convert.ToInt32(value)); break;
                case TypeCode.UInt32: writer.Write(Convert.ToUInt32(value)); break;
                case TypeCode.Int64: writer.Write(Convert.ToInt64(value)); break;
                case TypeCode.UInt64: writer.Write(Convert.ToUInt64(value)); break;
                case TypeCode.Single: writer.Write(Convert.ToSingle(value)); break;
                case TypeCode.Double: writer.Write(Convert.ToDouble(value)); break;
                case TypeCode.Decimal: case ValueType.Currency: writer.Write(Convert.ToDecimal(value)); break;
                // ToBinary packs the ticks and the DateTimeKind into one Int64, which FromBinary
                // unpacks on read.
                case TypeCode.DateTime: writer.Write(Convert.ToDateTime(value).ToBinary()); break;
                case TypeCode.String: writer.Write(Convert.ToString(value) ?? string.Empty); break;
                default: throw new NotSupportedException("Type " + type + " has no byte form.");
            }
        }

        private sealed class ObjectValue : IValue
        {
            private readonly TypeCode type;
            private readonly bool isArray;
            private readonly object value;

            public ObjectValue(TypeCode type, bool isArray, object value)
            {
                this.type = type;
                this.isArray = isArray;
                this.value = value;
            }

            public override TypeCode TypeInformation => type;

            public override bool IsArray => isArray;

            public override object Value => value;

            /// <summary>
            /// A scalar is written without a count, and an array with its Int32 count first.
            /// CreateValueArray always reads a count first, so it accepts only array bytes.
            /// </summary>
            public override byte[] GetAsBytes()
            {
                using (var stream = new MemoryStream())
                using (var writer = new BinaryWriter(stream, Encoding.UTF8))
                {
                    if (isArray)
                    {
                        var items = (object[])value;
                        writer.Write(items.Length);
                        foreach (var item in items)
                        {
                            WriteScalar(writer, type, item);
                        }
                    }
                    else
                    {
                        WriteScalar(writer, type, value);
                    }

                    // Flushes the writer so every written byte is in the stream before ToArray
                    // copies it out.
                    writer.Flush();
                    return stream.ToArray();
                }
            }
        }
    }

    /// <summary>
    /// An OPC-style quality: the OPC DA quality word.
    /// </summary>
    public struct Quality : IEquatable<Quality>
    {
        public static readonly Quality GoodGeneral = new Quality(0xC0);
        public static readonly Quality BadGeneral = new Quality(0x00);
        public static readonly Quality BadConfigurationError = new Quality(0x04);

        public Quality(ushort daQuality)
        {
            DaQuality = daQuality;
        }

        public ushort DaQuality { get; }

        public static Quality CreateFromDaQuality(ushort daQuality)
        {
            return new Quality(daQuality);
        }

        public bool Equals(Quality other) => DaQuality == other.DaQuality;

        public override bool Equals(object obj) => obj is Quality other && Equals(other);

        /// <summary>
        /// Equal qualities share their word and therefore their hash. The ushort widens to int
        /// without loss.
        /// </summary>
        public override int GetHashCode() => DaQuality;

        public static bool operator ==(Quality a, Quality b) => a.Equals(b);

        public static bool operator !=(Quality a, Quality b) => !a.Equals(b);

        /// <summary>
        /// Prints the word in hex with at least two digits, e.g. GoodGeneral as "0xC0" and a word
        /// of 0x1C0 as "0x1C0".
        /// </summary>
        public override string ToString() => "0x" + DaQuality.ToString("X2");
    }

    public sealed class ValueTimestampQuality
    {
        public ValueTimestampQuality(IValue value, Quality quality, DateTime timestamp)
        {
            Value = value;
            Quality = quality;
            Timestamp = timestamp;
        }

        public IValue Value { get; }

        public Quality Quality { get; }

        public DateTime Timestamp { get; }

        /// <summary>
        /// The timestamp uses the round-trip "o" format, so the printed time keeps its fractional
        /// seconds and its kind or offset.
        /// </summary>
        public override string ToString() => Value + " " + Quality + " " + Timestamp.ToString("o");
    }
}
