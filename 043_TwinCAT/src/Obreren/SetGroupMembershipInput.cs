/*
 * Encodes a user-to-group membership setting: a 16-byte header of total size and the user, group
 * and domain name lengths, one byte for the membership flag, then the three encoded names.
 */
using System;

namespace TwinCAT.Obreren;

public sealed class SetGroupMembershipInput : IObrerenTransferInput
{
    private readonly string _userName;
    private readonly string _groupName;
    private readonly string _domainName;
    private readonly bool _isMemberOfGroup;

    public string UserName => _userName;
    public string GroupName => _groupName;
    public string DomainName => _domainName;
    public bool IsMemberOfGroup => _isMemberOfGroup;

    public SetGroupMembershipInput(string userName, string groupName, string domainName, bool isMemberOfGroup)
    {
        // User and group names are required; only the domain may be null, in which case it becomes
        // an empty string.
        _userName = userName ?? throw new ArgumentNullException(nameof(userName));
        _groupName = groupName ?? throw new ArgumentNullException(nameof(groupName));
        _domainName = domainName ?? string.Empty;
        _isMemberOfGroup = isMemberOfGroup;
    }

    public byte[] Serialize()
    {
        byte[] userNameBytes = ObrerenTransferSerializer.EncodeString(_userName);
        byte[] groupNameBytes = ObrerenTransferSerializer.EncodeString(_groupName);
        byte[] domainNameBytes = ObrerenTransferSerializer.EncodeString(_domainName);

        // Layout: totalSize(4) + lengths(3×4) + bool(1) + strings
        uint totalSize = (uint)(4 + 4 + 4 + 4 + 1 + userNameBytes.Length + groupNameBytes.Length + domainNameBytes.Length);
        // For encoded lengths 4, 6 and 2 the total is 17 + 12 = 29, where 17 counts the four
        // 32-bit header fields and the flag byte.
        byte[] result = new byte[totalSize];
        int offset = 0;

        ObrerenTransferSerializer.WriteUInt32(result, offset, totalSize);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)userNameBytes.Length);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)groupNameBytes.Length);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)domainNameBytes.Length);
        offset += 4;
        // True writes 1 and false writes 0; this byte at offset 16 moves the strings to start at
        // offset 17.
        result[offset] = _isMemberOfGroup ? (byte)1 : (byte)0;
        offset += 1;
        Array.Copy(userNameBytes, 0, result, offset, userNameBytes.Length);
        offset += userNameBytes.Length;
        Array.Copy(groupNameBytes, 0, result, offset, groupNameBytes.Length);
        offset += groupNameBytes.Length;
        // Domain bytes come last, after the group name, matching the order of the length fields.
        Array.Copy(domainNameBytes, 0, result, offset, domainNameBytes.Length);

        return result;
    }
}
