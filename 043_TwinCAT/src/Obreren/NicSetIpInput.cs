/*
 * Serializes an IP address, subnet and gateway, each kept as a string, into a buffer headed by its
 * total size and the three encoded lengths, followed by the strings in the same order.
 */
using System;

namespace TwinCAT.Obreren;

public sealed class NicSetIpInput : IObrerenTransferInput
{
    private readonly string _ip;
    private readonly string _subnet;
    private readonly string _gateway;

    public string IP => _ip;
    public string Subnet => _subnet;
    public string Gateway => _gateway;

    public NicSetIpInput(string ip, string subnet, string gateway)
    {
        // All three values are required; none defaults to an empty string, and no address format
        // check is made here.
        _ip = ip ?? throw new ArgumentNullException(nameof(ip));
        _subnet = subnet ?? throw new ArgumentNullException(nameof(subnet));
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
    }

    public byte[] Serialize()
    {
        byte[] ipBytes = ObrerenTransferSerializer.EncodeString(_ip);
        byte[] subnetBytes = ObrerenTransferSerializer.EncodeString(_subnet);
        byte[] gatewayBytes = ObrerenTransferSerializer.EncodeString(_gateway);

        // Layout: totalSize(4) + lenIP(4) + lenSubnet(4) + lenGw(4) + strings
        uint totalSize = (uint)(4 + 4 + 4 + 4 + ipBytes.Length + subnetBytes.Length + gatewayBytes.Length);
        // The header is 16 bytes; encoded lengths of 11, 13 and 9 make a 49-byte buffer.
        byte[] result = new byte[totalSize];
        int offset = 0;

        ObrerenTransferSerializer.WriteUInt32(result, offset, totalSize);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)ipBytes.Length);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)subnetBytes.Length);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)gatewayBytes.Length);
        offset += 4;
        // Strings start at offset 16 and follow one another without padding, so each is located
        // only through the lengths written above.
        Array.Copy(ipBytes, 0, result, offset, ipBytes.Length);
        offset += ipBytes.Length;
        Array.Copy(subnetBytes, 0, result, offset, subnetBytes.Length);
        offset += subnetBytes.Length;
        Array.Copy(gatewayBytes, 0, result, offset, gatewayBytes.Length);

        return result;
    }
}
