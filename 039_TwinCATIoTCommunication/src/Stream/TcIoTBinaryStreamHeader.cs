using System;
using System.IO;
using TwinCAT.IoT.Communication.Helper;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// Header of a binary analytics stream (.tay data): version, sample layout flags, sample size,
    /// cycle time, symbol layout and the stream's sample count and times. Samples follow it; with
    /// <see cref="AnalyticsHeaderFlags.HeadTimeStamp"/> the time of the first sample comes first.
    /// Layout (little-endian, <see cref="HeadSize"/> bytes): major and minor version (byte each),
    /// head size (UInt16), flags, data size, cycle time (100 ns), cycle time (ns), samples (UInt32
    /// each), stream start and stop time (Int64 each, DC time with the DCTime flag), layout (Guid),
    /// 8 bytes reserved.
    /// </summary>
    public class TcIoTBinaryStreamHeader : IDisposable
    {
        /// <summary>
        /// Compression of the samples after the first; bits 4 to 6 of the header flags.
        /// </summary>
        public enum AnalyticsCompressionMethod
        {
            Analytics_Compression_None = 0,
            Analytics_Compression_RL = 1
        }

        /// <summary>
        /// Timestamp flags of the stream; bits 0 to 3 of the header flags.
        /// </summary>
        [Flags]
        public enum AnalyticsStreamHeaderFlags : byte
        {
            None = 0,
            HeadTimeStamp = 0x1,
            SampleTimeStamp = 0x2,
            DCTime = 0x4
        }

        private const ushort DefaultHeadSize = 64;

        public TcIoTBinaryStreamHeader()
            : this(1, 1, 0, AnalyticsHeaderFlags.None, 0, Guid.Empty, 0)
        {
        }

        public TcIoTBinaryStreamHeader(byte fileMarker, byte version, uint dataSize, AnalyticsCompressionMethod compression,
            AnalyticsStreamHeaderFlags dtTag, uint cycleTime, Guid ams, long streamStartTime = 0)
            : this(fileMarker, version, dataSize, compression.ToCompleteFlags(dtTag), cycleTime, ams, streamStartTime)
        {
        }

        public TcIoTBinaryStreamHeader(byte majorVersion, byte minorVersion, uint dataSize, AnalyticsHeaderFlags flags,
            uint cycleTime, Guid layout, long streamStartTime)
        {
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
            HeadSize = DefaultHeadSize;
            Flags = flags;
            DataSize = dataSize;
            CycleTime = cycleTime;
            GUID = layout;
            StreamStartTime = streamStartTime;
        }

        /// <summary>
        /// A copy of <paramref name="header"/> under another version.
        /// </summary>
        public TcIoTBinaryStreamHeader(byte majorVersion, byte minorVersion, TcIoTBinaryStreamHeader header)
        {
            header.CopyTo(this);
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
        }

        public TcIoTBinaryStreamHeader(byte[] data)
            : this(new MemoryStream(data, false))
        {
        }

        /// <summary>
        /// Reads the header at the position of <paramref name="stream"/> and leaves it after the header.
        /// </summary>
        /// <exception cref="InvalidDataException">The stream holds no complete header.</exception>
        public TcIoTBinaryStreamHeader(System.IO.Stream stream)
        {
            byte[] head = new byte[4];
            if (stream.ReadIntoNoThrow(head, 0, 4) < 4)
            {
                throw new InvalidDataException("The stream holds no binary stream header.");
            }
            ushort headSize = BitConverter.ToUInt16(head, 2);
            if (headSize < DefaultHeadSize)
            {
                throw new InvalidDataException($"Invalid header size {headSize}.");
            }
            byte[] bytes = new byte[headSize];
            Array.Copy(head, bytes, 4);
            stream.ReadInto(bytes, 4, headSize - 4);

            using (var reader = new BinaryReader(new MemoryStream(bytes)))
            {
                MajorVersion = reader.ReadByte();
                MinorVersion = reader.ReadByte();
                HeadSize = reader.ReadUInt16();
                Flags = (AnalyticsHeaderFlags)reader.ReadUInt32();
                DataSize = reader.ReadUInt32();
                CycleTime = reader.ReadUInt32();
                CycleTimeNs = reader.ReadUInt32();
                Samples = reader.ReadUInt32();
                StreamStartTime = reader.ReadInt64();
                StreamStopTime = reader.ReadInt64();
                GUID = new Guid(reader.ReadBytes(16));
            }
        }

        public byte MajorVersion { get; set; }
        public byte MinorVersion { get; set; }

        /// <summary>
        /// Byte length of the header; the first sample starts there.
        /// </summary>
        public ushort HeadSize { get; private set; }

        public AnalyticsHeaderFlags Flags { get; set; }

        /// <summary>
        /// Byte size of the sample data
        /// </summary>
        public uint DataSize { get; set; }

        /// <summary>
        /// Cycle time in 100 ns ticks
        /// </summary>
        public uint CycleTime { get; set; }

        /// <summary>
        /// Cycle time in ns (version 1.2 on)
        /// </summary>
        public uint CycleTimeNs { get; set; }

        public uint Samples { get; set; }

        /// <summary>
        /// Time of the first sample, as DC time with the DCTime flag, else as file time (version 1.1 on)
        /// </summary>
        public long StreamStartTime { get; set; }

        public long StreamStopTime { get; set; }

        /// <summary>
        /// Layout (hash) of the symbols that describe the samples
        /// </summary>
        public Guid GUID { get; set; }

        public AnalyticsCompressionMethod CompressionMethod
        {
            get => Flags.ToCompression();
            set => Flags = (Flags & ~AnalyticsHeaderFlags.Compression_All) | value.ToCompleteFlags();
        }

        /// <summary>
        /// Bytes before each sample's data: its timestamp and its data size, as the flags say.
        /// </summary>
        public uint SampleHeadSize => (TimestampAsSampleHeader() ? 8u : 0u) + (DynamicSampleSize() ? 4u : 0u);

        public bool HasFlag(AnalyticsHeaderFlags flag) => (Flags & flag) == flag;

        public void AddFlag(AnalyticsHeaderFlags flag) => Flags |= flag;

        public bool IsDcTime() => HasFlag(AnalyticsHeaderFlags.DCTime);

        public bool TimestampAsSampleHeader() => HasFlag(AnalyticsHeaderFlags.SampleTimeStamp);

        public bool DynamicSampleSize() => HasFlag(AnalyticsHeaderFlags.SampleHeaderDataSize);

        public bool IsCompressed() => CompressionMethod != AnalyticsCompressionMethod.Analytics_Compression_None;

        public bool IsVersion(byte major, byte minor) => MajorVersion == major && MinorVersion == minor;

        /// <summary>
        /// Same major version and at least that minor version
        /// </summary>
        public bool IsCompatibleVersion(byte major, byte minor) => MajorVersion == major && MinorVersion >= minor;

        /// <summary>
        /// A version this header layout describes: 1.0 to 1.2
        /// </summary>
        public bool IsKnownVersion() => MajorVersion == 1 && MinorVersion <= 2;

        public bool IsCompressedAndVersion(byte major, byte minor) => IsCompressed() && IsVersion(major, minor);

        /// <summary>
        /// Sets the stream times from file times, converted to DC times with the DCTime flag.
        /// </summary>
        public void AssignTimesFromFiletime(long startTime, long stopTime)
        {
            StreamStartTime = IsDcTime() ? TimeHelper.FileTimeToDcTime(startTime) : startTime;
            StreamStopTime = IsDcTime() ? TimeHelper.FileTimeToDcTime(stopTime) : stopTime;
        }

        public byte[] GetRawBytes()
        {
            byte[] bytes = new byte[HeadSize];
            using (var writer = new BinaryWriter(new MemoryStream(bytes)))
            {
                writer.Write(MajorVersion);
                writer.Write(MinorVersion);
                writer.Write(HeadSize);
                writer.Write((uint)Flags);
                writer.Write(DataSize);
                writer.Write(CycleTime);
                writer.Write(CycleTimeNs);
                writer.Write(Samples);
                writer.Write(StreamStartTime);
                writer.Write(StreamStopTime);
                writer.Write(GUID.ToByteArray());
            }
            return bytes;
        }

        public void WriteToStream(System.IO.Stream stream)
        {
            byte[] bytes = GetRawBytes();
            stream.Write(bytes, 0, bytes.Length);
        }

        public TcIoTBinaryStreamHeader Clone()
        {
            var header = new TcIoTBinaryStreamHeader();
            CopyTo(header);
            return header;
        }

        private void CopyTo(TcIoTBinaryStreamHeader header)
        {
            header.MajorVersion = MajorVersion;
            header.MinorVersion = MinorVersion;
            header.HeadSize = HeadSize;
            header.Flags = Flags;
            header.DataSize = DataSize;
            header.CycleTime = CycleTime;
            header.CycleTimeNs = CycleTimeNs;
            header.Samples = Samples;
            header.StreamStartTime = StreamStartTime;
            header.StreamStopTime = StreamStopTime;
            header.GUID = GUID;
        }

        public void Dispose()
        {
        }
    }
}
