/*
 * Converts managed values to and from the byte layout of a data type by walking the type tree
 * recursively. Strings go through StringMarshaler in fixed length zero terminated mode. Arrays are
 * handled element by element and structs member by member at their byte offsets. Aliases use their
 * base type, and everything else goes through the type's managed primitive in little endian. The
 * public symbol-level methods check or slice to the symbol's ByteSize and then call the internal
 * type-level methods, which SymbolRpcMarshaler also calls directly. A string's encoding comes from
 * the string type first, then (when reading) from the caller, then from the constructor's default.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// Marshals managed values to the raw (PLC) layout of a symbol's data type and back:
    /// primitives (converted to the type's managed type), enums (as their base type), strings,
    /// arrays (from any enumerable, read back as object[]) and structs (members from the value's
    /// properties or fields of the same name, or from a dictionary; read back as a dictionary).
    /// </summary>
    public class SymbolicAnyTypeMarshaler
    {
        private readonly Encoding _defaultEncoding;

        public SymbolicAnyTypeMarshaler(Encoding defaultEncoding)
        {
            // A null encoding falls back to StringMarshaler.DefaultEncoding.
            _defaultEncoding = defaultEncoding ?? StringMarshaler.DefaultEncoding;
        }

        /// <summary>Marshals <paramref name="value"/> as value of <paramref name="symbol"/>; false if it doesn't fit the type or the span.</summary>
        public bool TryMarshal(IAttributedInstance symbol, object? value, Span<byte> destination, out int size)
        {
            // size is set before the length check, so a caller learns the needed size even on
            // failure: ByteSize 8 with a 6 byte span returns false and size 8.
            size = symbol.ByteSize;
            if (destination.Length < size)
            {
                return false;
            }
            return TryMarshal(symbol.DataType, value, destination.Slice(0, size));
        }

        /// <summary>Reads the value of <paramref name="symbol"/> from <paramref name="source"/>; returns the count of bytes read.</summary>
        public int Unmarshal(IAttributedInstance symbol, ReadOnlySpan<byte> source, Encoding? encoding, out object? value)
        {
            // The slice throws ArgumentOutOfRangeException when source is shorter than the
            // symbol's ByteSize.
            value = Unmarshal(symbol.DataType, source.Slice(0, symbol.ByteSize), encoding);
            return symbol.ByteSize;
        }

        internal bool TryMarshal(IDataType type, object? value, Span<byte> destination)
        {
            // Clearing first means struct members missing from the value, array elements beyond
            // the given ones and any padding all end up as zeros. A failure partway through still
            // leaves the earlier parts written.
            destination.Clear();
            switch (type)
            {
                case IStringType stringType:
                    // A null value is written as an empty string.
                    new StringMarshaler(stringType.Encoding ?? _defaultEncoding, StringConvertMode.FixedLengthZeroTerminated).Marshal(stringType, value?.ToString() ?? string.Empty, destination);
                    return true;
                case IArrayType arrayType:
                    {
                        // Strings are rejected even though they are enumerable, so text is never
                        // spread char by char across an array.
                        if (value is null || value is string || value is not IEnumerable enumerable)
                        {
                            return false;
                        }
                        var elements = enumerable.Cast<object?>().ToList();
                        var elementSize = arrayType.ElementType.ByteSize;
                        // Fewer values than elements is allowed and more is not. For example, 3
                        // values into an array of 10 write elements 0 to 2 and leave 3 to 9
                        // zeroed.
                        if (elements.Count > arrayType.Dimensions.ElementCount)
                        {
                            return false;
                        }
                        for (int i = 0; i < elements.Count; i++)
                        {
                            // Element i sits at i * elementSize, so multi-dimensional arrays are
                            // filled flat in ElementCount order.
                            if (!TryMarshal(arrayType.ElementType, elements[i], destination.Slice(i * elementSize, elementSize)))
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                case IStructType structType:
                    {
                        if (value is null)
                        {
                            return false;
                        }
                        foreach (var member in structType.AllMembers)
                        {
                            // A member the value does not provide is skipped and stays zero. Only
                            // a member that is present but cannot be converted fails the whole
                            // struct.
                            if (TryGetMemberValue(value, member.InstanceName, out var memberValue)
                                && !TryMarshal(member.DataType, memberValue, destination.Slice(member.ByteOffset, member.ByteSize)))
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                // An alias without a base type falls through to the primitive path below.
                case IAliasType aliasType when aliasType.BaseType is not null:
                    return TryMarshal(aliasType.BaseType, value, destination);
                default:
                    // A managed type is only known for DataType instances, so any other unhandled
                    // type fails.
                    return (type as DataType)?.ManagedType is Type managed && TryWritePrimitive(managed, value, destination);
            }
        }

        internal object? Unmarshal(IDataType type, ReadOnlySpan<byte> source, Encoding? encoding)
        {
            switch (type)
            {
                case IStringType stringType:
                    // When reading, the caller's encoding sits between the string type's own
                    // encoding and the default.
                    new StringMarshaler(stringType.Encoding ?? encoding ?? _defaultEncoding, StringConvertMode.FixedLengthZeroTerminated).Unmarshal(stringType, source, out var text);
                    return text;
                case IArrayType arrayType:
                    {
                        var elementSize = arrayType.ElementType.ByteSize;
                        // Every element is always read, and the result is an object[] of length
                        // ElementCount no matter how many were written.
                        var elements = new object?[arrayType.Dimensions.ElementCount];
                        for (int i = 0; i < elements.Length; i++)
                        {
                            elements[i] = Unmarshal(arrayType.ElementType, source.Slice(i * elementSize, elementSize), encoding);
                        }
                        return elements;
                    }
                case IStructType structType:
                    {
                        // Keys ignore case, so the result can be fed back into TryMarshal. If two
                        // members share a name, the later one overwrites the earlier.
                        var members = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                        foreach (var member in structType.AllMembers)
                        {
                            members[member.InstanceName] = Unmarshal(member.DataType, source.Slice(member.ByteOffset, member.ByteSize), encoding);
                        }
                        return members;
                    }
                case IAliasType aliasType when aliasType.BaseType is not null:
                    {
                        var baseValue = Unmarshal(aliasType.BaseType, source, encoding);
                        var managed = (type as DataType)?.ManagedType;
                        // The base value is converted to the alias's own managed type when one is
                        // known. Convert.ChangeType throws if it cannot convert.
                        return managed is not null && baseValue is not null ? Convert.ChangeType(baseValue, managed, CultureInfo.InvariantCulture) : baseValue;
                    }
                default:
                    // A type without a managed type comes back as a copy of its raw bytes.
                    return (type as DataType)?.ManagedType is Type primitive ? ReadPrimitive(primitive, source) : source.ToArray();
            }
        }

        private static bool TryGetMemberValue(object value, string name, out object? memberValue)
        {
            memberValue = null;
            if (value is IDictionary<string, object?> dictionary)
            {
                // Dictionary keys are matched ignoring case, and the first matching key in
                // enumeration order wins.
                var key = dictionary.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                return key is not null && dictionary.TryGetValue(key, out memberValue);
            }
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            var property = value.GetType().GetProperty(name, flags);
            // Indexed properties are passed over, and then a public field of the same name is
            // tried.
            if (property is not null && property.GetIndexParameters().Length == 0)
            {
                memberValue = property.GetValue(value);
                return true;
            }
            var field = value.GetType().GetField(name, flags);
            if (field is not null)
            {
                memberValue = field.GetValue(value);
                return true;
            }
            return false;
        }

        private static bool TryWritePrimitive(Type managed, object? value, Span<byte> destination)
        {
            // Strings are rejected so that text like "12" is not parsed into a number. Null is
            // rejected, which makes the enclosing member or element fail.
            if (value is null || value is string)
            {
                return false;
            }
            object converted;
            try
            {
                // ChangeType checks the range and rounds to even: 300 into a byte throws
                // OverflowException and gives false, and 2.5 into an int becomes 2.
                converted = Convert.ChangeType(value, managed, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is OverflowException || ex is FormatException)
            {
                return false;
            }
            // The write methods below throw if the destination is shorter than the primitive.
            switch (converted)
            {
                case bool b: destination[0] = b ? (byte)1 : (byte)0; return true;
                case byte u8: destination[0] = u8; return true;
                // unchecked keeps the bit pattern, so -1 is written as 0xFF.
                case sbyte i8: destination[0] = unchecked((byte)i8); return true;
                case short i16: BinaryPrimitives.WriteInt16LittleEndian(destination, i16); return true;
                case ushort u16: BinaryPrimitives.WriteUInt16LittleEndian(destination, u16); return true;
                case int i32: BinaryPrimitives.WriteInt32LittleEndian(destination, i32); return true;
                case uint u32: BinaryPrimitives.WriteUInt32LittleEndian(destination, u32); return true;
                case long i64: BinaryPrimitives.WriteInt64LittleEndian(destination, i64); return true;
                case ulong u64: BinaryPrimitives.WriteUInt64LittleEndian(destination, u64); return true;
                case float f32: BinaryPrimitives.WriteSingleLittleEndian(destination, f32); return true;
                case double f64: BinaryPrimitives.WriteDoubleLittleEndian(destination, f64); return true;
                // Converted types outside this list, such as decimal, char or DateTime, are not
                // written.
                default: return false;
            }
        }

        private static object ReadPrimitive(Type managed, ReadOnlySpan<byte> source)
        {
            // GetTypeCode reports an enum as its underlying integer code, so enum-typed values
            // come back as plain integers.
            switch (Type.GetTypeCode(managed))
            {
                // Any nonzero byte reads as true.
                case TypeCode.Boolean: return source[0] != 0;
                case TypeCode.Byte: return source[0];
                case TypeCode.SByte: return unchecked((sbyte)source[0]);
                case TypeCode.Int16: return BinaryPrimitives.ReadInt16LittleEndian(source);
                case TypeCode.UInt16: return BinaryPrimitives.ReadUInt16LittleEndian(source);
                case TypeCode.Int32: return BinaryPrimitives.ReadInt32LittleEndian(source);
                case TypeCode.UInt32: return BinaryPrimitives.ReadUInt32LittleEndian(source);
                case TypeCode.Int64: return BinaryPrimitives.ReadInt64LittleEndian(source);
                case TypeCode.UInt64: return BinaryPrimitives.ReadUInt64LittleEndian(source);
                case TypeCode.Single: return BinaryPrimitives.ReadSingleLittleEndian(source);
                case TypeCode.Double: return BinaryPrimitives.ReadDoubleLittleEndian(source);
                default: return source.ToArray();
            }
        }
    }
}
