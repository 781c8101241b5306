/*
 * Reads and writes one stamp of notification samples: a little-endian 64-bit FILETIME timestamp, a
 * little-endian 32-bit sample count, then that many samples in NotificationDataSample layout. Each
 * method walks an offset through the buffer and returns how many bytes it consumed or wrote, which
 * StampHeaderMarshaller uses to place consecutive stamps.
 */
using System;
using System.Buffers.Binary;

namespace TwinCAT.Ads.Server
{
    internal static class NotificationSamplesMarshaller
    {
        internal static int Unmarshal(ReadOnlyMemory<byte> data, out NotificationSamplesStamp header)
        {
            int offset = 0;
            
            var time = BinaryPrimitives.ReadInt64LittleEndian( data.Slice(offset, 8).Span );
            offset += 8;
            
            var rawSampleCount = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, 4).Span);
            offset += 4;

            // Every sample occupies at least 8 bytes (handle + size)
            if (rawSampleCount > (uint)((data.Length - offset) / 8))
            {
                throw new ArgumentOutOfRangeException(nameof(data), "Sample count exceeds the available notification data.");
            }
            var sampleCount = (int)rawSampleCount;

            NotificationDataSample[] samples = new NotificationDataSample[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                offset += NotificationDataSample.Unmarshal(data.Slice(offset), out samples[i]);
            }
            // FromFileTime gives the time in the local offset; the instant is unchanged.
            header = new NotificationSamplesStamp(DateTimeOffset.FromFileTime(time), samples);
            return offset;
        }

        internal static int GetMarshalSize(NotificationSamplesStamp stamp)
        {
            // Example: samples with 4 and 2 data bytes give 12 + 12 + 10 = 34.
            int result = 12;
            foreach (var item in stamp.NotificationSamples)
            {
                result += item.MarshalSize;
            }
            return result;
        }

        internal static int Marshal(NotificationSamplesStamp stamp, Span<byte> buffer)
        {
            int offset = 0;
            
            // write sequence time
            var sequenceTime = stamp.TimeStamp.ToFileTime();
            // buffer must hold GetMarshalSize(stamp) bytes; ToFileTime throws for timestamps
            // before the FILETIME epoch.
            BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(offset), sequenceTime);
            offset += 8;

            // write sequence samples length
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(offset), (uint)stamp.NotificationSamples.Length);
            offset += 4;

            // write samples
            foreach (var item in stamp.NotificationSamples)
            {
                offset += item.Marshal( buffer.Slice(offset) );
            }
            return offset;
        }
    }
}
