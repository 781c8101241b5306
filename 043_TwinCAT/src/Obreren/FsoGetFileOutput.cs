using System;

namespace TwinCAT.Obreren;

/// <summary>
/// Output of a get file request: the continuation handle (4 bytes, 0 once the file is read) and the
/// data read.
/// </summary>
public sealed class FsoGetFileOutput
{
    private readonly uint _handle;
    private readonly byte[] _data;

    public uint Handle => _handle;
    public byte[] Data => _data;

    public FsoGetFileOutput(byte[] data)
    {
        _handle = ObrerenTransferSerializer.ReadUInt32(data, 0);
        _data = data.AsSpan(4).ToArray();
    }
}
