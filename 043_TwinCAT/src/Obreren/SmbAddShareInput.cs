/*
 * Packs a share name and a path into a buffer that starts with its total size and the two encoded
 * lengths, then holds the two strings.
 */
using System;

namespace TwinCAT.Obreren;

public sealed class SmbAddShareInput : IObrerenTransferInput
{
    private readonly string _name;
    private readonly string _path;

    public string Name => _name;
    public string Path => _path;

    public SmbAddShareInput(string name, string path)
    {
        // Both name and path are required; neither has a default.
        _name = name ?? throw new ArgumentNullException(nameof(name));
        _path = path ?? throw new ArgumentNullException(nameof(path));
    }

    public byte[] Serialize()
    {
        byte[] nameBytes = ObrerenTransferSerializer.EncodeString(_name);
        byte[] pathBytes = ObrerenTransferSerializer.EncodeString(_path);

        // Layout: totalSize(4) + lenName(4) + lenPath(4) + strings
        uint totalSize = (uint)(4 + 4 + 4 + nameBytes.Length + pathBytes.Length);
        // A 5-byte name and a 12-byte path make 12 + 17 = 29 bytes.
        byte[] result = new byte[totalSize];
        int offset = 0;

        ObrerenTransferSerializer.WriteUInt32(result, offset, totalSize);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)nameBytes.Length);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)pathBytes.Length);
        offset += 4;
        // Name bytes begin at offset 12, right after the three header fields.
        Array.Copy(nameBytes, 0, result, offset, nameBytes.Length);
        offset += nameBytes.Length;
        Array.Copy(pathBytes, 0, result, offset, pathBytes.Length);

        return result;
    }
}
