/*
 * Packs a sequence of notification stamps into one contiguous buffer and splits such a buffer back
 * into stamps, one after another, each through NotificationSamplesMarshaller.
 */
using System;
using System.Buffers.Binary;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// Utility class for marshalling and unmarshalling Stamp headers.
    /// </summary>
    internal class StampHeaderMarshaller
    {
        internal static byte[] Marshal(NotificationSamplesStamp[] stampHeaders)
        {
            // Sizes are summed first so the result array is allocated once at the exact length and
            // every stamp fits.
            var length = 0;
            foreach (var item in stampHeaders)
            {
                length += NotificationSamplesMarshaller.GetMarshalSize(item);
            }
            var result = new byte[length];
            var offset = 0;
            foreach (var item in stampHeaders)
            {
                offset += NotificationSamplesMarshaller.Marshal(item, result.AsSpan(offset));
            }
            return result;
        }

        internal static NotificationSamplesStamp[] Unmarshal(ReadOnlyMemory<byte> buffer, uint numStampHeaders)
        {
            // Every stamp occupies at least 12 bytes (timestamp + sample count)
            if (numStampHeaders > (uint)(buffer.Length / 12))
            {
                throw new ArgumentOutOfRangeException(nameof(numStampHeaders), "Stamp count exceeds the available notification data.");
            }
            NotificationSamplesStamp[] array = new NotificationSamplesStamp[numStampHeaders];
            var offset = 0;
            for (int i = 0; i < numStampHeaders; i++)
            {
                // Each stamp begins where the previous one ended; bytes after the last stamp are
                // ignored and the consumed length is not returned.
                offset += NotificationSamplesMarshaller.Unmarshal(buffer.Slice(offset), out array[i]);
            }
            return array;
        }
    }
}
