/*
 * Value type pairing an AdsState with a 16-bit device state, readable from a 4-byte little-endian
 * buffer. The device state is stored unsigned but exposed as short, so the property and the short
 * constructor convert by reinterpreting bits. Equality compares both fields, and the hash XORs
 * their hashes.
 */
using System.Buffers.Binary;
using System.Diagnostics;

namespace TwinCAT.Ads;

[DebuggerDisplay("DeviceState:{deviceState},AdsState:{adsState}")]
public struct StateInfo : IEquatable<StateInfo>
{
    internal AdsState adsState;

    internal ushort deviceState;

    /// <summary>
    /// Gets an empty <see cref="T:TwinCAT.Ads.StateInfo" />.
    /// </summary>
    public static StateInfo Empty
    {
        get
        {
            StateInfo result = default(StateInfo);
            result.adsState = AdsState.Invalid;
            result.deviceState = 0;
            return result;
        }
    }

    public AdsState AdsState
    {
        get
        {
            return adsState;
        }
        set
        {
            adsState = value;
        }
    }

    /// <summary>
    /// Bits are reinterpreted: a stored 65535 reads as -1, and setting -1 stores 65535.
    /// </summary>
    public short DeviceState
    {
        get
        {
            return (short)deviceState;
        }
        set
        {
            deviceState = (ushort)value;
        }
    }

    public StateInfo(AdsState adsState, short deviceState)
    {
        this.adsState = adsState;
        this.deviceState = (ushort)deviceState;
    }

    public StateInfo(AdsState adsState, ushort deviceState)
    {
        this.adsState = adsState;
        this.deviceState = deviceState;
    }

    /// <summary>
    /// Needs at least 4 bytes, or Slice throws. Bytes 0-1 hold the ADS state as a signed 16-bit
    /// value and bytes 2-3 the device state.
    /// </summary>
    public StateInfo(ReadOnlySpan<byte> data)
    {
        adsState = (AdsState)BinaryPrimitives.ReadInt16LittleEndian(data.Slice(0, 2));
        deviceState = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(2, 2));
    }

    public override bool Equals(object? ob)
    {
        // Any object that is not a StateInfo, including null, compares unequal.
        if (ob is StateInfo)
        {
            return Equals((StateInfo)ob);
        }
        return false;
    }

    public static bool operator ==(StateInfo a, StateInfo b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(StateInfo a, StateInfo b)
    {
        return !a.Equals(b);
    }

    public bool Equals(StateInfo info)
    {
        if (adsState == info.adsState)
        {
            return deviceState == info.deviceState;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // Equal values always hash alike, since both compared fields feed the XOR.
        return adsState.GetHashCode() ^ deviceState.GetHashCode();
    }
}
