using System;

namespace TwinCAT.Obreren;

/// <summary>
/// Payload for listing the files and subdirectories of a directory path.
/// </summary>
public sealed class FsoDirInput : IObrerenTransferInput
{
    private readonly string _path;

    public string Path => _path;

    public FsoDirInput(string path)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
    }

    public byte[] Serialize()
    {
        byte[] pathBytes = ObrerenTransferSerializer.EncodeString(_path);
        // Layout: lenString(4) + string
        byte[] result = new byte[4 + pathBytes.Length];
        ObrerenTransferSerializer.WriteUInt32(result, 0, (uint)pathBytes.Length);
        Array.Copy(pathBytes, 0, result, 4, pathBytes.Length);

        return result;
    }
}
