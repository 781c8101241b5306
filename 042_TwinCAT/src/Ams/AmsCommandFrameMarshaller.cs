/*
 * Converts an AmsCommand to and from bytes: the AMS header through AmsHeaderMarshaller, followed
 * directly by the payload. On reading, the payload length comes from the header's CbData, so the
 * buffer must hold the header plus that many bytes. The pointer overload reads the header first to
 * learn the total length, then wraps that much unmanaged memory in a span and reuses the span
 * overload.
 */
using System;
using System.Buffers.Binary;
using System.ComponentModel;

namespace TwinCAT.Ams
{
    /// <summary>
    /// Marshals an AMS command (AMS header and payload), the payload of an AMS/TCP command frame.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class AmsCommandFrameMarshaller
    {
        public static int MarshalSize(AmsCommand command) => AmsHeader.MarshalSize + command.Data.Length;

        public static byte[] Marshal(AmsCommand command)
        {
            var data = new byte[MarshalSize(command)];
            Marshal(command, data);
            return data;
        }

        public static int Marshal(AmsCommand command, Span<byte> data)
        {
            int offset = AmsHeaderMarshaller.Marshal(data, command.Header);
            // The payload starts right after the header, at the offset the header marshaller
            // returns, so data must be at least MarshalSize(command) long.
            command.Data.Span.CopyTo(data.Slice(offset));
            return offset + command.Data.Length;
        }

        public static int Unmarshal(ReadOnlySpan<byte> data, out AmsCommand command)
        {
            int offset = AmsHeaderMarshaller.Unmarshal(data, out AmsHeader header);
            // Slice throws when fewer than CbData bytes follow the header; the payload is copied
            // so the command does not refer to the caller's buffer.
            var payload = data.Slice(offset, (int)header.CbData).ToArray();
            command = new AmsCommand(header, payload);
            return offset + payload.Length;
        }

        public static unsafe int Unmarshal(nint ptr, out AmsCommand command)
        {
            AmsHeaderMarshaller.Unmarshal(ptr, out AmsHeader header);
            // The header is read twice, once here to size the span and again by the span overload.
            var span = new ReadOnlySpan<byte>((void*)ptr, AmsHeader.MarshalSize + (int)header.CbData);
            return Unmarshal(span, out command);
        }
    }
}
