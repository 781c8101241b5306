using System;

namespace TwinCAT.Obreren;

/// <summary>
/// Payload for writing a part of a file. The first request sends handle 0; each following one sends
/// the continuation handle of the previous <see cref="FsoWriteFileOutput"/>.
/// </summary>
public sealed class FsoWriteFileInput : IObrerenTransferInput
{
    private readonly string _path;
    private readonly uint _handle;
    private readonly byte[] _data;

    public string Path => _path;
    public uint Handle => _handle;
    public byte[] Data => _data;

    public FsoWriteFileInput(string path, uint handle, byte[] data)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        _handle = handle;
        _data = data ?? Array.Empty<byte>();
    }

    public byte[] Serialize()
    {
        byte[] pathBytes = ObrerenTransferSerializer.EncodeString(_path);

        // Layout: totalSize(4) + handle(4) + lenPath(4) + lenData(4) + path + data
        uint totalSize = (uint)(4 + 4 + 4 + 4 + pathBytes.Length + _data.Length);
        byte[] result = new byte[totalSize];
        ObrerenTransferSerializer.WriteUInt32(result, 0, totalSize);
        ObrerenTransferSerializer.WriteUInt32(result, 4, _handle);
        ObrerenTransferSerializer.WriteUInt32(result, 8, (uint)pathBytes.Length);
        ObrerenTransferSerializer.WriteUInt32(result, 12, (uint)_data.Length);
        Array.Copy(pathBytes, 0, result, 16, pathBytes.Length);
        Array.Copy(_data, 0, result, 16 + pathBytes.Length, _data.Length);

        return result;
    }
}
