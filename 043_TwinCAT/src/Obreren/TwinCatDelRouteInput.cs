/*
 * Serializes a route name as a 32-bit length followed by the encoded name, with no total-size
 * field.
 */
using System;

namespace TwinCAT.Obreren;

public sealed class TwinCatDelRouteInput : IObrerenTransferInput
{
    private readonly string _name;

    public string Name => _name;

    public TwinCatDelRouteInput(string name)
    {
        _name = name ?? throw new ArgumentNullException(nameof(name));
    }

    public byte[] Serialize()
    {
        byte[] nameBytes = ObrerenTransferSerializer.EncodeString(_name);
        // Layout: lenString(4) + string
        byte[] result = new byte[4 + nameBytes.Length];
        // The string starts at offset 4; a 3-byte encoded name gives a 7-byte buffer.
        ObrerenTransferSerializer.WriteUInt32(result, 0, (uint)nameBytes.Length);
        Array.Copy(nameBytes, 0, result, 4, nameBytes.Length);

        return result;
    }
}
