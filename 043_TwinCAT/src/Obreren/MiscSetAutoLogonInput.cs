/*
 * Packs a username, domain, password and auto-logon flag into one buffer: a 16-byte header of
 * total size and three string lengths, one flag byte, then the three encoded strings.
 */
using System;

namespace TwinCAT.Obreren;

public sealed class MiscSetAutoLogonInput : IObrerenTransferInput
{
    private readonly string _username;
    private readonly string _domain;
    private readonly string _password;
    private readonly bool _autoLogon;

    public string Username => _username;
    public string Domain => _domain;
    public string Password => _password;
    public bool AutoLogon => _autoLogon;

    public MiscSetAutoLogonInput(string username, string domain, string password, bool autoLogon)
    {
        // Username is required; domain and password fall back to empty strings when null.
        _username = username ?? throw new ArgumentNullException(nameof(username));
        _domain = domain ?? string.Empty;
        _password = password ?? string.Empty;
        _autoLogon = autoLogon;
    }

    public byte[] Serialize()
    {
        byte[] usernameBytes = ObrerenTransferSerializer.EncodeString(_username);
        byte[] domainBytes = ObrerenTransferSerializer.EncodeString(_domain);
        byte[] passwordBytes = ObrerenTransferSerializer.EncodeString(_password);

        // Layout: totalSize(4) + usernameLen(4) + domainLen(4) + passwordLen(4) + autoLogon(1) + strings
        uint totalSize = (uint)(4 + 4 + 4 + 4 + 1 + usernameBytes.Length + domainBytes.Length + passwordBytes.Length);
        // With encoded lengths 5, 6 and 8 the size is 17 + 19 = 36, where 17 counts four 4-byte
        // fields plus the flag byte.
        byte[] result = new byte[totalSize];
        int offset = 0;

        ObrerenTransferSerializer.WriteUInt32(result, offset, totalSize);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)usernameBytes.Length);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)domainBytes.Length);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)passwordBytes.Length);
        offset += 4;
        // The flag sits at offset 16, between the header and the strings, so the strings begin at
        // offset 17 rather than on a 4-byte boundary.
        result[offset] = _autoLogon ? (byte)1 : (byte)0;
        offset += 1;
        Array.Copy(usernameBytes, 0, result, offset, usernameBytes.Length);
        offset += usernameBytes.Length;
        Array.Copy(domainBytes, 0, result, offset, domainBytes.Length);
        offset += domainBytes.Length;
        Array.Copy(passwordBytes, 0, result, offset, passwordBytes.Length);

        return result;
    }
}
