/*
 * Decodes a log notification from a little-endian block and returns the bytes consumed. The layout
 * is an 8-byte file time, 4-byte flags, a 4-byte server port, a 16-byte device name field, a
 * 4-byte message length and then the message.
 */
using System;
using System.Buffers.Binary;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads
{
    public class AdsLogNotificationMarshaler
    {
        public int Unmarshal(ReadOnlySpan<byte> data, out AdsLogNotification logObject)
        {
            var stringMarshaler = StringMarshaler.Default;
            logObject = default;
            int offset = 0;

            // A span shorter than a fixed field makes BinaryPrimitives throw
            // ArgumentOutOfRangeException.
            var ft = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset));
            logObject.TimeStamp = DateTimeOffset.FromFileTime(ft);
            offset += sizeof(long);
            logObject.MessageFlags = (LogMessageTypeFlags)BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset));
            offset += sizeof(uint);
            logObject.ServerPort = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset));
            offset += sizeof(uint);
            stringMarshaler.Unmarshal(data.Slice(offset, 16), out logObject.DeviceName);
            offset += 16;
            int messageLength = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset));
            offset += sizeof(int);
            // A length reaching past the block is clamped to what remains: with 60 bytes and a
            // length of 40, 36 + 40 > 60, so only the last 24 bytes are read.
            if (offset + messageLength > data.Length)
            {
                offset +=
                    stringMarshaler.Unmarshal(data.Slice(offset), out logObject.Message);
            }
            else
            {
                offset +=
                    stringMarshaler.Unmarshal(data.Slice(offset, messageLength), out logObject.Message);
            }

            return offset;
        }
    }
}
