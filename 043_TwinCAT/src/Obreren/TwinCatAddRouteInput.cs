/*
 * Serializes route parameters (flags, timeout, transport, a 6-byte NetId, a name and an address)
 * into a 28-byte fixed header followed by the encoded name and address.
 */
using System;

namespace TwinCAT.Obreren;

public sealed class TwinCatAddRouteInput : IObrerenTransferInput
{
    private readonly uint _flags;
    private readonly uint _timeout;
    private readonly ushort _transport;
    private readonly byte[] _netId;
    private readonly string _name;
    private readonly string _address;

    public uint Flags => _flags;
    public uint Timeout => _timeout;
    public ushort Transport => _transport;
    public byte[] NetId => _netId;
    public string Name => _name;
    public string Address => _address;

    public TwinCatAddRouteInput(
        uint flags, uint timeout, ushort transport,
        byte[] netId, string name, string address)
    {
        // The 6-byte check matches the fixed 6-byte slot that Serialize copies the NetId into.
        if (netId == null || netId.Length != 6)
            throw new ArgumentException("NetId must be exactly 6 bytes.", nameof(netId));

        _flags = flags;
        _timeout = timeout;
        _transport = transport;
        // The caller's array is stored without copying, so changes made to it after construction
        // show up in NetId and in later Serialize output.
        _netId = netId;
        _name = name ?? throw new ArgumentNullException(nameof(name));
        _address = address ?? throw new ArgumentNullException(nameof(address));
    }

    public byte[] Serialize()
    {
        byte[] nameBytes = ObrerenTransferSerializer.EncodeString(_name);
        byte[] addressBytes = ObrerenTransferSerializer.EncodeString(_address);

        // Layout: totalSize(4) + flags(4) + timeout(4) + transport(2) + netId(6) + lenName(4) + lenAddress(4) + strings
        uint totalSize = (uint)(4 + 4 + 4 + 2 + 6 + 4 + 4 + nameBytes.Length + addressBytes.Length);
        // The fixed part is 28 bytes; a 7-byte name and a 9-byte address give 44 in total.
        byte[] result = new byte[totalSize];
        int offset = 0;

        ObrerenTransferSerializer.WriteUInt32(result, offset, totalSize);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, _flags);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, _timeout);
        offset += 4;
        // The 16-bit transport places the NetId at offset 14 and the two string lengths at offsets
        // 20 and 24, with strings from 28.
        ObrerenTransferSerializer.WriteUInt16(result, offset, _transport);
        offset += 2;
        Array.Copy(_netId, 0, result, offset, 6);
        offset += 6;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)nameBytes.Length);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)addressBytes.Length);
        offset += 4;
        Array.Copy(nameBytes, 0, result, offset, nameBytes.Length);
        offset += nameBytes.Length;
        Array.Copy(addressBytes, 0, result, offset, addressBytes.Length);

        return result;
    }
}
