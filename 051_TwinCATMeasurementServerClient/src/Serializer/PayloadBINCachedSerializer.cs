/*
 * Turns payload objects into a little-endian byte layout and back by reflection over their
 * PropertyOrder-marked properties. GetFields builds and caches, per type, the ordered list of
 * fields with their fixed-length, encoding and minimum-version attributes; WriteObject and
 * ReadObject walk that list and hand each property to WriteValue or ReadValue, which switch on the
 * property type and recurse for enums, lists, structs and nested payloads. The protocol version
 * passed in decides which fields are left out and, for fixed-length fields, the byte size. Text
 * input is refused, and text output is the Base64 of the bytes.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client.Serializer;

/// <summary>
/// Binary serializer: the properties marked with <see cref="PropertyOrderAttribute"/> (and not with
/// <see cref="BinIgnoreAttribute"/>) in the order of their ids, little endian. Strings and byte arrays
/// carry a 32-bit length unless <see cref="FixedLengthAttribute"/> fixes it, lists a 32-bit count, nested
/// payloads a 32-bit byte length (0xFFFFFFFF for null). The property layout of each type is cached.
/// </summary>
public class PayloadBINCachedSerializer : PayloadSerializer, IPayloadSerializer, IGenericValueParser
{
    /// <summary>
    /// Length marker written for a null nested payload and recognized by ReadValue as null.
    /// </summary>
    private const uint NULL_LENGTH = uint.MaxValue;

    private sealed record Field(PropertyInfo Property, FixedLengthAttribute[] FixedLength, StringEncodingAttribute? Encoding, AdsVersion? MinVersion);

    /// <summary>
    /// Shared across instances and threads; each type's layout is computed on first use and reused.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Field[]> FIELDS = new();

    /// <summary>
    /// Only public instance properties with both accessors, no indexer, a PropertyOrder and no
    /// BinIgnore count; duplicates by name keep the first, and ties in PropertyID keep reflection
    /// order since OrderBy is stable. For KernelObjectIndicationPayload this writes State but not
    /// the ignored ObjectState wrapper.
    /// </summary>
    private static Field[] GetFields(Type type) => FIELDS.GetOrAdd(type, static t => t
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                    && p.GetCustomAttribute<BinIgnoreAttribute>() is null && p.GetCustomAttribute<PropertyOrderAttribute>() is not null)
        .GroupBy(p => p.Name).Select(g => g.First())
        .OrderBy(p => p.GetCustomAttribute<PropertyOrderAttribute>()!.PropertyID)
        .Select(p => new Field(p, p.GetCustomAttributes<FixedLengthAttribute>().ToArray(), p.GetCustomAttribute<StringEncodingAttribute>(),
                               p.GetCustomAttribute<MinProtocolVersionAttribute>()?.Version))
        .ToArray());

    /// <summary>
    /// A field is dropped only when both a protocol version and a minimum version exist and the
    /// minimum is higher, e.g. minimum 2.0 against protocol 1.5; with no protocol version every
    /// field is kept.
    /// </summary>
    private static bool Skipped(Field field, AdsVersion? version) => version is not null && field.MinVersion is not null && field.MinVersion > version;

    public bool CanSerializeText => false;

    public bool CanSerializeBinary => true;

    public T Deserialize<T>(string Text, AdsVersion? ProtocolVersion = null) where T : IPayloadContent
        => throw new NotSupportedException("The binary serializer reads no text.");

    public object Deserialize(Type TargetType, string Text, AdsVersion? ProtocolVersion = null)
        => throw new NotSupportedException("The binary serializer reads no text.");

    public string SerializeToString(IPayloadContent Payload, AdsVersion? ProtcolVersion = null)
        => Convert.ToBase64String(SerializeBinary(Payload, ProtcolVersion));

    public T Deserialize<T>(ReadOnlyMemory<byte> Data, AdsVersion? ProtocolVersion = null) where T : IPayloadContent
        => (T)Deserialize(typeof(T), Data, ProtocolVersion);

    public override object Deserialize(Type TargetType, ReadOnlyMemory<byte> Data, AdsVersion? ProtocolVersion = null)
    {
        // The data is copied into a non-writable stream so the reader can track Position and
        // Length, which ReadObject uses to stop.
        using var reader = new BinaryReader(new MemoryStream(Data.ToArray(), false));
        return ReadObject(reader, TargetType, ProtocolVersion);
    }

    public byte[] SerializeBinary(IPayloadContent Payload, AdsVersion? ProtcolVersion = null)
    {
        using var stream = new MemoryStream();
        // The writer is disposed before ToArray; ToArray still returns the bytes of the closed
        // MemoryStream.
        using (var writer = new BinaryWriter(stream))
        {
            WriteObject(writer, Payload, ProtcolVersion);
        }
        return stream.ToArray();
    }

    #region Write

    private static void WriteObject(BinaryWriter writer, object payload, AdsVersion? version)
    {
        foreach (var field in GetFields(payload.GetType()))
        {
            if (!Skipped(field, version))
                WriteValue(writer, field.Property.PropertyType, field.Property.GetValue(payload), field, version);
        }
    }

    private static void WriteValue(BinaryWriter writer, Type type, object? value, Field? field, AdsVersion? version)
    {
        // Enums are handled through their underlying type: a boxed enum matches none of the
        // numeric cases, falls to the Enum case and is converted and written again, e.g. an enum
        // over ushort takes two bytes.
        if (type.IsEnum) type = Enum.GetUnderlyingType(type);
        switch (value)
        {
            // Fixed-size values are written without a length: bool takes one byte, Guid 16 bytes,
            // and DateTime and TimeSpan 8 bytes each.
            case bool b when type == typeof(bool): writer.Write(b); return;
            case byte v: writer.Write(v); return;
            case sbyte v: writer.Write(v); return;
            case short v: writer.Write(v); return;
            case ushort v: writer.Write(v); return;
            case int v: writer.Write(v); return;
            case uint v: writer.Write(v); return;
            case long v: writer.Write(v); return;
            case ulong v: writer.Write(v); return;
            case float v: writer.Write(v); return;
            case double v: writer.Write(v); return;
            case Guid v: writer.Write(v.ToByteArray()); return;
            case DateTime v: writer.Write(v.ToBinary()); return;
            case TimeSpan v: writer.Write(v.Ticks); return;
            case AmsNetId v: writer.Write(v.ToBytes()); return;
            case Enum e: WriteValue(writer, type, Convert.ChangeType(e, type), field, version); return;
        }
        if (type == typeof(string))
        {
            // A missing string is written as an empty one; without a field, as for list elements,
            // the text is UTF-8 encoded.
            byte[] bytes = field?.Encoding.GetEncoding().GetBytes((string?)value ?? string.Empty) ?? System.Text.Encoding.UTF8.GetBytes((string?)value ?? string.Empty);
            WriteBytes(writer, bytes, field, version);
        }
        else if (type == typeof(byte[]))
        {
            WriteBytes(writer, (byte[]?)value ?? Array.Empty<byte>(), field, version);
        }
        else if (type == typeof(AmsNetId))
        {
            // Reached only when the AmsNetId is null, since a non-null one matched above;
            // AmsNetId.Length zero bytes are written.
            writer.Write(new byte[AmsNetId.Length]);
        }
        else if (value is null && (type.IsArray || typeof(IList).IsAssignableFrom(type)))
        {
            // A null list writes count 0, so it reads back as an empty list rather than null.
            writer.Write(0u);
        }
        else if (value is IList list)
        {
            Type element = ElementType(type);
            // Elements carry no field, so strings and byte arrays inside lists always get a length
            // prefix; e.g. ["a","bc"] gives 02 00 00 00, 01 00 00 00 'a', 02 00 00 00 'b' 'c', 15
            // bytes in all.
            writer.Write((uint)list.Count);
            foreach (var item in list)
                WriteValue(writer, element, item, null, version);
        }
        else if (value is null)
        {
            writer.Write(NULL_LENGTH);
        }
        else if (type.IsValueType && !type.IsPrimitive)
        {
            // Structs are written inline with no length prefix, and ReadValue reads them back the
            // same way.
            WriteObject(writer, value, version);
        }
        else
        {
            // Class payloads are written to a separate buffer first so their byte length can
            // precede them.
            using var inner = new MemoryStream();
            using (var innerWriter = new BinaryWriter(inner))
            {
                WriteObject(innerWriter, value, version);
            }
            // the writer closed the stream: its bytes are still there, its Length is not
            byte[] bytes = inner.ToArray();
            writer.Write((uint)bytes.Length);
            writer.Write(bytes);
        }
    }

    private static void WriteBytes(BinaryWriter writer, byte[] bytes, Field? field, AdsVersion? version)
    {
        // A fixed size of 0 means length-prefixed; without a protocol version the size is looked
        // up for version 255.255.65535.
        uint fixedLength = field is null ? 0 : field.FixedLength.GetFixedByteSize(version ?? new AdsVersion(255, 255, 65535));
        if (fixedLength == 0)
        {
            writer.Write((uint)bytes.Length);
            writer.Write(bytes);
        }
        else
        {
            byte[] fixedBytes = new byte[fixedLength];
            // Longer data is cut and shorter data padded with zeros, e.g. 3 bytes in an 8-byte
            // field become the 3 bytes and 5 zeros.
            Array.Copy(bytes, fixedBytes, Math.Min(bytes.Length, fixedBytes.Length));
            writer.Write(fixedBytes);
        }
    }

    #endregion

    #region Read

    private static object ReadObject(BinaryReader reader, Type type, AdsVersion? version)
    {
        // The instance is created even through a non-public constructor, then filled field by
        // field.
        object target = Activator.CreateInstance(type, true)!;
        foreach (var field in GetFields(type))
        {
            // When the data ends early the remaining properties keep the values set by the
            // constructor, so shorter payloads still read.
            if (reader.BaseStream.Position >= reader.BaseStream.Length)
                break;
            if (!Skipped(field, version))
                field.Property.SetValue(target, ReadValue(reader, field.Property.PropertyType, field, version));
        }
        return target;
    }

    private static object? ReadValue(BinaryReader reader, Type type, Field? field, AdsVersion? version)
    {
        if (type.IsEnum) return Enum.ToObject(type, ReadValue(reader, Enum.GetUnderlyingType(type), field, version)!);
        if (type == typeof(bool)) return reader.ReadBoolean();
        if (type == typeof(byte)) return reader.ReadByte();
        if (type == typeof(sbyte)) return reader.ReadSByte();
        if (type == typeof(short)) return reader.ReadInt16();
        if (type == typeof(ushort)) return reader.ReadUInt16();
        if (type == typeof(int)) return reader.ReadInt32();
        if (type == typeof(uint)) return reader.ReadUInt32();
        if (type == typeof(long)) return reader.ReadInt64();
        if (type == typeof(ulong)) return reader.ReadUInt64();
        if (type == typeof(float)) return reader.ReadSingle();
        if (type == typeof(double)) return reader.ReadDouble();
        if (type == typeof(Guid)) return new Guid(reader.ReadBytes(16));
        if (type == typeof(DateTime)) return DateTime.FromBinary(reader.ReadInt64());
        if (type == typeof(TimeSpan)) return new TimeSpan(reader.ReadInt64());
        if (type == typeof(AmsNetId)) return new AmsNetId(reader.ReadBytes(AmsNetId.Length));
        if (type == typeof(byte[])) return ReadBytes(reader, field, version);
        if (type == typeof(string))
        {
            byte[] bytes = ReadBytes(reader, field, version);
            string text = field?.Encoding.GetEncoding().GetString(bytes) ?? System.Text.Encoding.UTF8.GetString(bytes);
            // Only fixed-length strings lose their trailing NUL padding.
            return field is not null && field.FixedLength.Length > 0 ? text.TrimEnd('\0') : text;
        }
        if (type.IsArray || typeof(IList).IsAssignableFrom(type))
        {
            Type element = ElementType(type);
            uint count = reader.ReadUInt32();
            // Arrays are gathered in a List<object?> and copied into a typed array at the end;
            // other list types are created through their parameterless constructor.
            IList list = type.IsArray ? new List<object?>() : (IList)Activator.CreateInstance(type)!;
            for (uint i = 0; i < count; i++)
                list.Add(ReadValue(reader, element, null, version));
            if (!type.IsArray) return list;
            Array array = Array.CreateInstance(element, list.Count);
            list.CopyTo(array, 0);
            return array;
        }
        if (type.IsValueType)
            return ReadObject(reader, type, version);

        // Other reference types are read as a length and that many bytes; reading them through
        // their own reader confines the nested fields to those bytes, so extra or missing trailing
        // fields don't shift the outer stream.
        uint length = reader.ReadUInt32();
        if (length == NULL_LENGTH)
            return null;
        using var inner = new BinaryReader(new MemoryStream(reader.ReadBytes((int)length), false));
        return ReadObject(inner, type, version);
    }

    private static byte[] ReadBytes(BinaryReader reader, Field? field, AdsVersion? version)
    {
        uint fixedLength = field is null ? 0 : field.FixedLength.GetFixedByteSize(version ?? new AdsVersion(255, 255, 65535));
        // Without a fixed size, a 32-bit length is read first.
        return reader.ReadBytes((int)(fixedLength == 0 ? reader.ReadUInt32() : fixedLength));
    }

    #endregion

    /// <summary>
    /// Arrays give their element type; other lists need IList&lt;T&gt; among their interfaces or as
    /// the type itself, e.g. PayloadCollection&lt;T&gt; via List&lt;T&gt; gives T, and First throws
    /// if none exists.
    /// </summary>
    private static Type ElementType(Type listType)
        => listType.IsArray ? listType.GetElementType()!
         : listType.GetInterfaces().Append(listType).First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>)).GetGenericArguments()[0];
}
