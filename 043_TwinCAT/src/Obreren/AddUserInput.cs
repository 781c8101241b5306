/*
 * Packs a user name, domain and password into one byte buffer through Serialize: a 16-byte header
 * of four 32-bit values (total size, then each encoded string length) followed by the three
 * encoded strings back to back.
 */
using System;

namespace TwinCAT.Obreren;

public sealed class AddUserInput : IObrerenTransferInput
{
    private readonly string _name;
    private readonly string _domain;
    private readonly string _password;

    public string Name => _name;
    public string Domain => _domain;
    public string Password => _password;

    public AddUserInput(string name, string domain, string password)
    {
        // Only the name is required; a null domain or password becomes an empty string, so
        // Serialize never encodes null.
        _name = name ?? throw new ArgumentNullException(nameof(name));
        _domain = domain ?? string.Empty;
        _password = password ?? string.Empty;
    }

    public byte[] Serialize()
    {
        byte[] nameBytes = ObrerenTransferSerializer.EncodeString(_name);
        byte[] domainBytes = ObrerenTransferSerializer.EncodeString(_domain);
        byte[] passwordBytes = ObrerenTransferSerializer.EncodeString(_password);

        // The 16 covers the size field itself plus the three length fields; with encoded lengths
        // 5, 7 and 9 the total is 16 + 21 = 37.
        uint totalSize = (uint)(16 + nameBytes.Length + domainBytes.Length + passwordBytes.Length);
        byte[] result = new byte[totalSize];
        int offset = 0;

        ObrerenTransferSerializer.WriteUInt32(result, offset, totalSize);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)nameBytes.Length);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)domainBytes.Length);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)passwordBytes.Length);
        offset += 4;
        // Strings follow the header in the same order as their length fields, so a reader can
        // split them using those lengths alone.
        Array.Copy(nameBytes, 0, result, offset, nameBytes.Length);
        offset += nameBytes.Length;
        Array.Copy(domainBytes, 0, result, offset, domainBytes.Length);
        offset += domainBytes.Length;
        Array.Copy(passwordBytes, 0, result, offset, passwordBytes.Length);

        return result;
    }
}
