/*
 * Builds the byte payload for adding one firewall rule from fixed-size fields and four strings.
 * The constructor only stores values and swaps null strings for empty ones. Serialize then writes
 * them little-endian through ObrerenTransferSerializer in this order: a total size, five 32-bit
 * fields, one 16-bit field, the four string lengths, and then the string bytes in the same order.
 */
using System;

namespace TwinCAT.Obreren;

/// <summary>
/// Payload for adding a firewall rule, with the fields of the firewall tables (flags, mask, protocol,
/// action, port range, type and code, hosts and description). Null strings are sent as empty.
/// </summary>
public sealed class FirewallAddRuleInput : IObrerenTransferInput
{
    private readonly ObrerenFirewallFlags _flags;
    private readonly uint _mask;
    private readonly ObrerenFirewallProtocol _protocol;
    private readonly ObrerenFirewallAction _action;
    private readonly ushort _firstPort;
    private readonly ushort _lastPort;
    private readonly ushort _typeCode;
    private readonly string _privateHost;
    private readonly string _publicHost;
    private readonly string _publicHostMask;
    private readonly string _description;

    public ObrerenFirewallFlags Flags => _flags;
    public uint Mask => _mask;
    public ObrerenFirewallProtocol Protocol => _protocol;
    public ObrerenFirewallAction Action => _action;
    public ushort FirstPort => _firstPort;
    public ushort LastPort => _lastPort;
    public ushort TypeCode => _typeCode;
    public string PrivateHost => _privateHost;
    public string PublicHost => _publicHost;
    public string PublicHostMask => _publicHostMask;
    public string Description => _description;

    public FirewallAddRuleInput(ObrerenFirewallFlags flags, uint mask, ObrerenFirewallProtocol protocol, ObrerenFirewallAction action,
        ushort firstPort, ushort lastPort, ushort typeCode, string privateHost, string publicHost, string publicHostMask, string description)
    {
        _flags = flags;
        _mask = mask;
        _protocol = protocol;
        _action = action;
        _firstPort = firstPort;
        _lastPort = lastPort;
        _typeCode = typeCode;
        _privateHost = privateHost ?? string.Empty;
        _publicHost = publicHost ?? string.Empty;
        _publicHostMask = publicHostMask ?? string.Empty;
        _description = description ?? string.Empty;
    }

    public byte[] Serialize()
    {
        // The order of this array fixes both the order of the length fields and the order of the
        // string bytes; the receiver pairs them by position, so the two must stay in step.
        byte[][] strings =
        {
            ObrerenTransferSerializer.EncodeString(_privateHost),
            ObrerenTransferSerializer.EncodeString(_publicHost),
            ObrerenTransferSerializer.EncodeString(_publicHostMask),
            ObrerenTransferSerializer.EncodeString(_description),
        };

        // Layout: totalSize(4) + flags(4) + mask(4) + protocol(4) + action(4) + port range(4, as the
        // firewall table's port area: first port in the low word) + typeCode(2) + lengths(4×4) + strings
        int size = 4 + 4 + 4 + 4 + 4 + 4 + 2 + 4 * strings.Length;
        // The fixed part is 42 bytes; hosts encoded to 9, 9 and 13 bytes with an empty description
        // make 73, which is also the total written first, counting its own 4 bytes.
        foreach (byte[] s in strings)
        {
            size += s.Length;
        }
        byte[] result = new byte[size];
        int offset = 0;

        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)size);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)_flags);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, _mask);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)_protocol);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)_action);
        offset += 4;
        // The shift works on int, and the uint cast keeps all 32 bits; ports 80 to 443 give
        // 0x01BB0050, with 443 in the high word and 80 in the low word.
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)(_firstPort | (_lastPort << 16)));
        offset += 4;
        // This field is only two bytes, so the length fields start at offset 26 rather than on a
        // 4-byte boundary.
        ObrerenTransferSerializer.WriteUInt16(result, offset, _typeCode);
        offset += 2;
        // All four lengths come before any string data, so a reader takes the lengths from offsets
        // 26 to 41 and then slices the strings from offset 42 on.
        foreach (byte[] s in strings)
        {
            ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)s.Length);
            offset += 4;
        }
        foreach (byte[] s in strings)
        {
            Array.Copy(s, 0, result, offset, s.Length);
            offset += s.Length;
        }

        return result;
    }
}
