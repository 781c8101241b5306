using System.Collections.Generic;

namespace TwinCAT.Obreren;

/// <summary>
/// Output of a directory request: count(4), then for each file or subdirectory lenName(4) + name.
/// </summary>
public sealed class FsoDirOutput
{
    private readonly List<FsoDirectoryInfo> _entries = new List<FsoDirectoryInfo>();

    public IReadOnlyList<FsoDirectoryInfo> Entries => _entries;

    public FsoDirOutput(byte[] data)
    {
        uint count = ObrerenTransferSerializer.ReadUInt32(data, 0);
        int offset = 4;
        for (uint i = 0; i < count; i++)
        {
            int length = (int)ObrerenTransferSerializer.ReadUInt32(data, offset);
            offset += 4;
            _entries.Add(new FsoDirectoryInfo(ObrerenTransferSerializer.DecodeString(data, offset, length)));
            offset += length;
        }
    }
}
