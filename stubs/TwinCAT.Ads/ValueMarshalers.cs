// Stand-in for the value marshalers of the maker's ADS library (not served): called members only, written from the callers.
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace TwinCAT.TypeSystem
{
    /// <summary>A value cannot be marshaled to or from its ADS bytes.</summary>
    public class MarshalException : Exception
    {
        public MarshalException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Marshals primitive values (numbers, bool, enums: their ADS bytes, little endian), strings (zero terminated, in
    /// the marshaler's encoding) and one-dimensional arrays of them; sizes of strings and arrays come from the value.
    /// </summary>
    public class PrimitiveTypeMarshaler
    {
        public PrimitiveTypeMarshaler(Encoding? encoding)
        {
            Encoding = encoding ?? StringMarshaler.DefaultEncoding;
        }

        public static PrimitiveTypeMarshaler Default { get; } = new PrimitiveTypeMarshaler(null);

        public Encoding Encoding { get; }

        /// <summary>The bytes of a type of fixed size.</summary>
        public int MarshalSize(Type type)
        {
            if (type.IsEnum)
            {
                type = Enum.GetUnderlyingType(type);
            }
            return Type.GetTypeCode(type) switch
            {
                TypeCode.Boolean or TypeCode.Byte or TypeCode.SByte => 1,
                TypeCode.Int16 or TypeCode.UInt16 => 2,
                TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Single => 4,
                TypeCode.Int64 or TypeCode.UInt64 or TypeCode.Double => 8,
                _ => throw new MarshalException($"Type '{type}' has no fixed ADS size!"),
            };
        }

        /// <summary>The bytes of a value (strings with their terminator).</summary>
        public int MarshalSize(object value) => value switch
        {
            string s => Encoding.GetByteCount(s) + Encoding.GetByteCount("\0"),
            Array a => a.Length == 0 ? 0 : a.Length * MarshalSize(a.GetValue(0)!),
            _ => MarshalSize(value.GetType()),
        };

        public int Marshal(object value, Span<byte> destination)
        {
            switch (value)
            {
                case string s:
                    return new StringMarshaler(Encoding, StringConvertMode.ZeroTerminated).Marshal(s, destination);
                case Array a:
                    var offset = 0;
                    foreach (var element in a)
                    {
                        offset += Marshal(element!, destination.Slice(offset));
                    }
                    return offset;
            }
            var type = value.GetType().IsEnum ? Enum.GetUnderlyingType(value.GetType()) : value.GetType();
            var v = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            byte[] bytes = v switch
            {
                bool b => new[] { (byte)(b ? 1 : 0) },
                byte b => new[] { b },
                sbyte b => new[] { unchecked((byte)b) },
                short n => BitConverter.GetBytes(n),
                ushort n => BitConverter.GetBytes(n),
                int n => BitConverter.GetBytes(n),
                uint n => BitConverter.GetBytes(n),
                long n => BitConverter.GetBytes(n),
                ulong n => BitConverter.GetBytes(n),
                float n => BitConverter.GetBytes(n),
                double n => BitConverter.GetBytes(n),
                _ => throw new MarshalException($"Cannot marshal value type '{value.GetType()}'!"),
            };
            bytes.CopyTo(destination);
            return bytes.Length;
        }

        public int Unmarshal(ReadOnlySpan<byte> source, out string value)
            => new StringMarshaler(Encoding, StringConvertMode.ZeroTerminated).Unmarshal(source, out value);

        /// <summary>
        /// Reads a value of the type: strings up to their terminator, arrays (byte arrays included) from all the bytes.
        /// </summary>
        public int Unmarshal(Type type, ReadOnlySpan<byte> source, out object value)
        {
            if (type == typeof(string))
            {
                var read = Unmarshal(source, out string text);
                value = text;
                return read;
            }
            if (type.IsArray)
            {
                var elementType = type.GetElementType()!;
                var elementSize = MarshalSize(elementType);
                var array = Array.CreateInstance(elementType, source.Length / elementSize);
                for (int i = 0; i < array.Length; i++)
                {
                    Unmarshal(elementType, source.Slice(i * elementSize, elementSize), out var element);
                    array.SetValue(element, i);
                }
                value = array;
                return array.Length * elementSize;
            }
            var size = MarshalSize(type);
            if (source.Length < size)
            {
                throw new MarshalException($"'{source.Length}' bytes are too few for type '{type}'!");
            }
            var plain = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
            var bytes = source.Slice(0, size);
            object v = Type.GetTypeCode(plain) switch
            {
                TypeCode.Boolean => bytes[0] != 0,
                TypeCode.Byte => bytes[0],
                TypeCode.SByte => unchecked((sbyte)bytes[0]),
                TypeCode.Int16 => BinaryPrimitives.ReadInt16LittleEndian(bytes),
                TypeCode.UInt16 => BinaryPrimitives.ReadUInt16LittleEndian(bytes),
                TypeCode.Int32 => BinaryPrimitives.ReadInt32LittleEndian(bytes),
                TypeCode.UInt32 => BinaryPrimitives.ReadUInt32LittleEndian(bytes),
                TypeCode.Int64 => BinaryPrimitives.ReadInt64LittleEndian(bytes),
                TypeCode.UInt64 => BinaryPrimitives.ReadUInt64LittleEndian(bytes),
                TypeCode.Single => BitConverter.ToSingle(bytes.ToArray(), 0),
                _ => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(bytes)),
            };
            value = type.IsEnum ? Enum.ToObject(type, v) : v;
            return size;
        }

        /// <summary>Converts a value to the type (numbers, strings, enums), false if it does not fit.</summary>
        public static bool TryConvert(object value, Type type, IFormatProvider? provider, out object? result)
        {
            try
            {
                result = type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type, provider ?? CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException or ArgumentException)
            {
                result = null;
                return false;
            }
        }
    }

    /// <summary>
    /// Marshals values of any type the <see cref="PrimitiveTypeMarshaler"/> knows, with the lengths of strings
    /// (characters) and arrays (elements) given as arguments where no value is there to tell them.
    /// </summary>
    public class AnyTypeMarshaler
    {
        private static PrimitiveTypeMarshaler For(Encoding? encoding) => new PrimitiveTypeMarshaler(encoding);

        /// <summary>The bytes of a type; <paramref name="args"/>[0] is the string length or the element count.</summary>
        public int MarshalSize(Type type, int[]? args, Encoding? encoding)
        {
            var marshaler = For(encoding);
            if (type == typeof(string))
            {
                return (Length(args, type) + 1) * marshaler.Encoding.GetByteCount("\0");
            }
            if (type.IsArray)
            {
                return Length(args, type) * marshaler.MarshalSize(type.GetElementType()!);
            }
            return marshaler.MarshalSize(type);
        }

        public int MarshalValueSize(object value, int[]? args, Encoding? encoding)
            => value is string || value is Array ? MarshalSize(value.GetType(), args, encoding) : For(encoding).MarshalSize(value);

        public int Unmarshal(Type type, int[]? args, ReadOnlySpan<byte> source, Encoding? encoding, out object value)
            => For(encoding).Unmarshal(type, source.Slice(0, Math.Min(source.Length, MarshalSize(type, args, encoding))), out value);

        private static int Length(int[]? args, Type type)
            => args is { Length: > 0 } ? args[0] : throw new MarshalException($"Type '{type}' needs its length as argument!");
    }
}
