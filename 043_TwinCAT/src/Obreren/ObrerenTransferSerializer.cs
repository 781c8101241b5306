using System;
using System.Buffers.Binary;
using TwinCAT.TypeSystem;

namespace TwinCAT.Obreren;

/// <summary>
/// Encodes the fields of OBREREN transfer payloads: little-endian integers and strings of one byte a
/// character, without terminator (their lengths stand in separate fields).
/// </summary>
public static class ObrerenTransferSerializer
{
    public static byte[] EncodeString(string value) => StringMarshaler.DefaultEncoding.GetBytes(value ?? string.Empty);

    public static string DecodeString(byte[] data, int offset, int length) => StringMarshaler.DefaultEncoding.GetString(data, offset, length);

    public static void WriteUInt32(byte[] buffer, int offset, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset), value);

    public static void WriteUInt16(byte[] buffer, int offset, ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(offset), value);

    public static uint ReadUInt32(byte[] buffer, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset));
}
