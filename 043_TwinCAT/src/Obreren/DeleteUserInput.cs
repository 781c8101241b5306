/*
 * Serializes a user name and an optional domain into a buffer whose first 32-bit field is its own
 * total length, followed by the two string lengths and then the strings.
 */
using System;

namespace TwinCAT.Obreren;

public sealed class DeleteUserInput : IObrerenTransferInput
{
    private readonly string _name;
    private readonly string _domain;

    public string Name => _name;
    public string Domain => _domain;

    public DeleteUserInput(string name, string domain)
    {
        _name = name ?? throw new ArgumentNullException(nameof(name));
        // A null domain is stored as an empty string.
        _domain = domain ?? string.Empty;
    }

    public byte[] Serialize()
    {
        byte[] nameBytes = ObrerenTransferSerializer.EncodeString(_name);
        byte[] domainBytes = ObrerenTransferSerializer.EncodeString(_domain);

        // 12 is the three 4-byte header fields; a 4-byte name and a 3-byte domain give 19.
        uint totalSize = (uint)(12 + nameBytes.Length + domainBytes.Length);
        byte[] result = new byte[totalSize];
        int offset = 0;

        ObrerenTransferSerializer.WriteUInt32(result, offset, totalSize);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)nameBytes.Length);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)domainBytes.Length);
        offset += 4;
        Array.Copy(nameBytes, 0, result, offset, nameBytes.Length);
        offset += nameBytes.Length;
        Array.Copy(domainBytes, 0, result, offset, domainBytes.Length);

        return result;
    }
}
