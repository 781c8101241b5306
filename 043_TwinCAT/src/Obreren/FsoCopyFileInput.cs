/*
 * Serializes a copy or move request for one file. Both paths are encoded, and the payload carries
 * a total size, both lengths, a one-byte move flag, and then the source and target bytes.
 */
using System;

namespace TwinCAT.Obreren;

/// <summary>
/// Payload for copying a file to a target path, or moving it when <see cref="Move"/> is set.
/// </summary>
public sealed class FsoCopyFileInput : IObrerenTransferInput
{
    private readonly string _source;
    private readonly string _target;
    private readonly bool _move;

    public string Source => _source;
    public string Target => _target;
    public bool Move => _move;

    public FsoCopyFileInput(string source, string target, bool move)
    {
        // Null paths throw here, so Serialize never has to handle one.
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _move = move;
    }

    public byte[] Serialize()
    {
        byte[] sourceBytes = ObrerenTransferSerializer.EncodeString(_source);
        byte[] targetBytes = ObrerenTransferSerializer.EncodeString(_target);

        // Layout: totalSize(4) + lengths(2×4) + move(1) + strings
        uint totalSize = (uint)(4 + 4 + 4 + 1 + sourceBytes.Length + targetBytes.Length);
        // The fixed part is 13 bytes; a source encoded to 5 bytes and a target encoded to 7 give
        // 25, the same value written as the first field.
        byte[] result = new byte[totalSize];
        int offset = 0;

        ObrerenTransferSerializer.WriteUInt32(result, offset, totalSize);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)sourceBytes.Length);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)targetBytes.Length);
        offset += 4;
        // The flag byte sits at offset 12, so the source starts at 13 and the target at 13 plus
        // the source length.
        result[offset] = _move ? (byte)1 : (byte)0;
        offset += 1;
        Array.Copy(sourceBytes, 0, result, offset, sourceBytes.Length);
        offset += sourceBytes.Length;
        Array.Copy(targetBytes, 0, result, offset, targetBytes.Length);

        return result;
    }
}
