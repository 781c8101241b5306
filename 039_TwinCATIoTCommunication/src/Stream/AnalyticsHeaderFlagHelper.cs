/*
 * Packs and unpacks one combined flags value, with the stream header flags in bits 0 to 3 and the
 * compression method in bits 4 to 6, so each helper masks and shifts only its own field. For
 * example, compression 1 with flags 0b0101 combine to 0x15, and ToCompression on 0x15 gives back
 * 1.
 */
namespace TwinCAT.IoT.Communication.Stream
{
    public static class AnalyticsHeaderFlagHelper
    {
        public static AnalyticsHeaderFlags ToCompleteFlags(this TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags flags)
        {
#pragma warning disable 0612
            // Bits 4 to 7 are masked off, so header flags never spill into the compression field.
            return (AnalyticsHeaderFlags)((byte)flags & 0b00001111u);
#pragma warning restore
        }

        public static TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags ToStreamHeaderFlags(this AnalyticsHeaderFlags flags)
        {
#pragma warning disable 0612
            return (TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags)((uint)flags & 0b00001111u);
#pragma warning restore
        }

        public static AnalyticsHeaderFlags ToCompleteFlags(this TcIoTBinaryStreamHeader.AnalyticsCompressionMethod flags)
        {
#pragma warning disable 0612
            return (AnalyticsHeaderFlags)(((int)flags & 0b00000111) << 4);
#pragma warning restore 
        }
        public static TcIoTBinaryStreamHeader.AnalyticsCompressionMethod ToCompression(this AnalyticsHeaderFlags flags)
        {
#pragma warning disable 0612
            // Bit 7 and the low nibble are ignored, so a combined value of 0x2F yields method 2.
            return (TcIoTBinaryStreamHeader.AnalyticsCompressionMethod)(((uint)flags & 0b01110000) >> 4);
#pragma warning restore
        }

        public static AnalyticsHeaderFlags ToCompleteFlags(this TcIoTBinaryStreamHeader.AnalyticsCompressionMethod compression, TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags flags)
        {
            return compression.ToCompleteFlags() | flags.ToCompleteFlags();
        }
    }
}
