/*
 * Serializes a share name as its encoded length followed by its bytes, with no leading total-size
 * field, unlike the size-prefixed inputs.
 */
using System;

namespace TwinCAT.Obreren;

public sealed class SmbDelShareInput : IObrerenTransferInput
{
    private readonly string _shareName;

    public string ShareName => _shareName;

    public SmbDelShareInput(string shareName)
    {
        _shareName = shareName ?? throw new ArgumentNullException(nameof(shareName));
    }

    public byte[] Serialize()
    {
        byte[] nameBytes = ObrerenTransferSerializer.EncodeString(_shareName);
        // Layout: lenString(4) + string
        byte[] result = new byte[4 + nameBytes.Length];
        // An 8-byte encoded name yields a 12-byte buffer, with the length stored at offset 0.
        ObrerenTransferSerializer.WriteUInt32(result, 0, (uint)nameBytes.Length);
        Array.Copy(nameBytes, 0, result, 4, nameBytes.Length);

        return result;
    }
}
