/*
 * Serializes a user's name, domain, current password and new password into a buffer with a 20-byte
 * header (total size and four string lengths) followed by the four encoded strings.
 */
using System;

namespace TwinCAT.Obreren;

public sealed class SetPasswordSecureInput : IObrerenTransferInput
{
    private readonly string _name;
    private readonly string _domain;
    private readonly string _password;
    private readonly string _newPassword;

    public string Name => _name;
    public string Domain => _domain;
    public string Password => _password;
    public string NewPassword => _newPassword;

    public SetPasswordSecureInput(string name, string domain, string password, string newPassword)
    {
        // Name and new password are required, while a null domain or current password becomes an
        // empty string.
        _name = name ?? throw new ArgumentNullException(nameof(name));
        _domain = domain ?? string.Empty;
        _password = password ?? string.Empty;
        _newPassword = newPassword ?? throw new ArgumentNullException(nameof(newPassword));
    }

    public byte[] Serialize()
    {
        byte[] nameBytes = ObrerenTransferSerializer.EncodeString(_name);
        byte[] domainBytes = ObrerenTransferSerializer.EncodeString(_domain);
        byte[] passwordBytes = ObrerenTransferSerializer.EncodeString(_password);
        byte[] newPasswordBytes = ObrerenTransferSerializer.EncodeString(_newPassword);

        // 20 is five 4-byte header fields; encoded lengths 4, 5, 8 and 10 give 20 + 27 = 47.
        uint totalSize = (uint)(20 + nameBytes.Length + domainBytes.Length + passwordBytes.Length + newPasswordBytes.Length);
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
        // The new password length is the fifth header field, written at offset 16 after the
        // current password length.
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)newPasswordBytes.Length);
        offset += 4;
        Array.Copy(nameBytes, 0, result, offset, nameBytes.Length);
        offset += nameBytes.Length;
        Array.Copy(domainBytes, 0, result, offset, domainBytes.Length);
        offset += domainBytes.Length;
        Array.Copy(passwordBytes, 0, result, offset, passwordBytes.Length);
        offset += passwordBytes.Length;
        // The new password is copied last, so it ends exactly at the end of the buffer.
        Array.Copy(newPasswordBytes, 0, result, offset, newPasswordBytes.Length);

        return result;
    }
}
