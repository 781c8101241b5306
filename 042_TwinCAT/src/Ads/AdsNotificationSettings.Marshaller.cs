/*
 * Writes notification settings as a fixed little-endian record of four 32-bit integers: data
 * length, mode, scaled max delay and cycle time. The extended form follows them with two zero
 * 64-bit values. Both Marshal overloads emit the same bytes, one into a span and one through a
 * BinaryWriter, and return MarshalSize for the chosen form.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TwinCAT.Ads;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class NotificationSettingsMarshaller
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static int MarshalSize(bool extended)
    {
        // 16 bytes for the four int fields; extended adds 16 for the two zeroed ulongs, giving 32.
        int size = 16;
        if (extended)
        {
            size += 16;
        }
        return size;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static int Marshal(NotificationSettings settings, int dataLength, Span<byte> data, bool extended)
    {
        if (settings == null)
        {
            throw new ArgumentNullException("settings");
        }
        int cycleTime = settings.CycleTime;
        // Only the two in-context modes pass CycleTime through unchanged; every other mode scales
        // it, so a CycleTime of 100 is written as 1000000.
        if (settings.NotificationMode != AdsTransMode.CyclicInContext && settings.NotificationMode != AdsTransMode.OnChangeInContext)
        {
            cycleTime *= 10000;
        }
        // Slice throws if data is shorter than MarshalSize(extended), so the caller must size the
        // span first.
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(0, 4), dataLength);
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(4, 4), (int)settings.NotificationMode);
        // MaxDelay is scaled for every mode; because the product is an int, values above 214748
        // exceed its range.
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(8, 4), settings.MaxDelay * 10000);
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(12, 4), cycleTime);
        if (extended)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(data.Slice(16, 8), 0uL);
            BinaryPrimitives.WriteUInt64LittleEndian(data.Slice(24, 8), 0uL);
        }
        return MarshalSize(extended);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static int Marshal(NotificationSettings settings, int dataLength, BinaryWriter writer, bool extended)
    {
        if (settings == null)
        {
            throw new ArgumentNullException("settings");
        }
        if (writer == null)
        {
            throw new ArgumentNullException("writer");
        }
        int cycleTime = settings.CycleTime;
        if (settings.NotificationMode != AdsTransMode.CyclicInContext && settings.NotificationMode != AdsTransMode.OnChangeInContext)
        {
            cycleTime *= 10000;
        }
        // BinaryWriter writes ints and ulongs little-endian, so this matches the span overload
        // byte for byte.
        writer.Write(dataLength);
        writer.Write((int)settings.NotificationMode);
        writer.Write(settings.MaxDelay * 10000);
        writer.Write(cycleTime);
        if (extended)
        {
            writer.Write(0uL);
            writer.Write(0uL);
        }
        return MarshalSize(extended);
    }
}
