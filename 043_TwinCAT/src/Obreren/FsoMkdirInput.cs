/*
 * Serializes a create-directory request as a 4-byte little-endian length followed by the encoded
 * path; a null path throws in the constructor.
 */
using System;

namespace TwinCAT.Obreren;

/// <summary>
/// Payload for creating a directory.
/// </summary>
public sealed class FsoMkdirInput : IObrerenTransferInput
{
    private readonly string _path;

    public string Path => _path;

    public FsoMkdirInput(string path)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
    }

    public byte[] Serialize()
    {
        byte[] pathBytes = ObrerenTransferSerializer.EncodeString(_path);
        // Layout: lenString(4) + string
        byte[] result = new byte[4 + pathBytes.Length];
        // The length counts encoded bytes, not characters, so it is taken from pathBytes.
        ObrerenTransferSerializer.WriteUInt32(result, 0, (uint)pathBytes.Length);
        Array.Copy(pathBytes, 0, result, 4, pathBytes.Length);

        return result;
    }
}
