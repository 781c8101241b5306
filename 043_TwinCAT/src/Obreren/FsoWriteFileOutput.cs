namespace TwinCAT.Obreren;

/// <summary>
/// Output of a write file request: the continuation handle (4 bytes) for the next part.
/// </summary>
public sealed class FsoWriteFileOutput
{
    private readonly uint _handle;

    public uint Handle => _handle;

    public FsoWriteFileOutput(byte[] data)
    {
        _handle = ObrerenTransferSerializer.ReadUInt32(data, 0);
    }
}
