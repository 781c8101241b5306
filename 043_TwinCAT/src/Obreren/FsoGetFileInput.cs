using System;

namespace TwinCAT.Obreren;

/// <summary>
/// Payload for reading a file. The first request sends handle 0; each following one sends the
/// continuation handle of the previous <see cref="FsoGetFileOutput"/> until the file is read.
/// </summary>
public sealed class FsoGetFileInput : IObrerenTransferInput
{
    private readonly string _path;
    private readonly uint _handle;

    public string Path => _path;
    public uint Handle => _handle;

    public FsoGetFileInput(string path, uint handle)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        _handle = handle;
    }

    public byte[] Serialize()
    {
        byte[] pathBytes = ObrerenTransferSerializer.EncodeString(_path);

        // Layout: totalSize(4) + handle(4) + lenPath(4) + path
        uint totalSize = (uint)(4 + 4 + 4 + pathBytes.Length);
        byte[] result = new byte[totalSize];
        ObrerenTransferSerializer.WriteUInt32(result, 0, totalSize);
        ObrerenTransferSerializer.WriteUInt32(result, 4, _handle);
        ObrerenTransferSerializer.WriteUInt32(result, 8, (uint)pathBytes.Length);
        Array.Copy(pathBytes, 0, result, 12, pathBytes.Length);

        return result;
    }
}
