/*
 * Builds and reads AMS/TCP frames, each a 6 byte header from TcpHeaderMarshaller followed by its
 * payload. For an AMS command the payload size comes from AmsCommandFrameMarshaller before
 * anything is written, because the header carries it. Reading runs the other way: the header's
 * length field cuts the payload out of the span, and its flags pick the frame class.
 */
using System;
using System.Buffers.Binary;
using System.ComponentModel;

namespace TwinCAT.Ams
{
    /// <summary>
    /// Marshals AMS/TCP frames: the 6 byte header and the payload.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class TcpFrameMarshaller
    {
        private sealed class UnknownTcpFrame : TcpFrame
        {
            public UnknownTcpFrame(ReadOnlySpan<byte> buffer) : base(buffer)
            {
            }
        }

        /// <summary>
        /// The header comes from the frame's own flags and DataSize, and the payload is copied
        /// right behind it; the return is header size plus payload size.
        /// </summary>
        public static int Marshal(TcpFrame frame, Span<byte> data)
        {
            int offset = TcpHeaderMarshaller.Marshal(new TcpHeader(frame.Flags, frame.DataSize), data);
            frame.Data.CopyTo(data.Slice(offset));
            return offset + frame.DataSize;
        }

        public static int MarshalSize(AmsCommand command) => TcpHeader.MarshalSize + AmsCommandFrameMarshaller.MarshalSize(command);

        /// <summary>Marshals the command as AMS/TCP command frame.</summary>
        public static byte[] Marshal(AmsCommand command)
        {
            var data = new byte[MarshalSize(command)];
            Marshal(command, data);
            return data;
        }

        public static int Marshal(AmsCommand command, Span<byte> data)
        {
            int size = AmsCommandFrameMarshaller.MarshalSize(command);
            int offset = TcpHeaderMarshaller.Marshal(new TcpHeader(AmsTcpHeaderFlags.Command, size), data);
            return offset + AmsCommandFrameMarshaller.Marshal(command, data.Slice(offset));
        }

        /// <summary>Reads a whole frame (header included) and creates the frame class its flags stand for.</summary>
        public static int Unmarshal(ReadOnlySpan<byte> data, out TcpFrame frame)
        {
            TcpHeaderMarshaller.Unmarshal(data, out var header);
            // Throws unless the span holds the whole payload the header claims, so the caller must
            // pass a complete frame; with a length of 32 the payload is bytes 6 to 37 and 38 is
            // returned.
            var payload = data.Slice(TcpHeader.MarshalSize, (int)header.cbSize);
            // Unknown flags give a frame built over the whole input, header included, not just the
            // payload.
            frame = header.bClose switch
            {
                AmsTcpHeaderFlags.Command => new TcpAmsCommandFrame(header, payload),
                AmsTcpHeaderFlags.PortConnect => new TcpPortConnectRequestFrame(header, payload),
                AmsTcpHeaderFlags.PortClose => new TcpPortCloseRequestFrame(header, payload),
                AmsTcpHeaderFlags.GetLocalNetId => new TcpGetNetIdRequestFrame(header, payload),
                AmsTcpHeaderFlags.GetRuntimeType => new TcpGetRuntimeTypeRequestFrame(header, payload),
                AmsTcpHeaderFlags.RouterNotification => new TcpRouterNotificationFrame(header, payload),
                _ => new UnknownTcpFrame(data),
            };
            // The returned count lets a caller step on to the next frame in a buffer.
            return TcpHeader.MarshalSize + (int)header.cbSize;
        }
    }
}
