/*
 * Produces a layout of three 32-bit fields, holding the total size, the group name length and the
 * domain name length, followed by both encoded strings in that order.
 */
using System;

namespace TwinCAT.Obreren;

public sealed class DeleteGroupInput : IObrerenTransferInput
{
    private readonly string _groupName;
    private readonly string _domainName;

    public string GroupName => _groupName;
    public string DomainName => _domainName;

    public DeleteGroupInput(string groupName, string domainName)
    {
        // The group name must be non-null; the domain defaults to an empty string, so Serialize
        // never receives null.
        _groupName = groupName ?? throw new ArgumentNullException(nameof(groupName));
        _domainName = domainName ?? string.Empty;
    }

    public byte[] Serialize()
    {
        byte[] groupNameBytes = ObrerenTransferSerializer.EncodeString(_groupName);
        byte[] domainNameBytes = ObrerenTransferSerializer.EncodeString(_domainName);

        // Layout: totalSize(4) + lengths(2×4) + strings
        uint totalSize = (uint)(4 + 4 + 4 + groupNameBytes.Length + domainNameBytes.Length);
        byte[] result = new byte[totalSize];
        int offset = 0;

        ObrerenTransferSerializer.WriteUInt32(result, offset, totalSize);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)groupNameBytes.Length);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)domainNameBytes.Length);
        offset += 4;
        // String data starts at offset 12, right after the three header fields, and the domain
        // bytes start right after the group name bytes.
        Array.Copy(groupNameBytes, 0, result, offset, groupNameBytes.Length);
        offset += groupNameBytes.Length;
        Array.Copy(domainNameBytes, 0, result, offset, domainNameBytes.Length);

        return result;
    }
}
