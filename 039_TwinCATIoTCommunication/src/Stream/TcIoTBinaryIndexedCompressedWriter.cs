using System;
using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.Helper;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// 
    /// </summary>
    public class TcIoTBinaryIndexedCompressedWriter : TcIoTBinaryCompressedStreamWriter
    {
        /// <summary>
        /// Every n-th sample counted from zero is stored whole, so the very first diffed sample
        /// (index 0 is the reference) follows this schedule.
        /// </summary>
        private int _UncompressedShift;

        /// <summary>
        /// 
        /// </summary>
        public TcIoTBinaryIndexedCompressedWriter(TcIoTBinaryStreamHeader.AnalyticsCompressionMethod method, int minEntryLength, int UncompressedShift, TcIoTBinaryStream stream) : base(method, minEntryLength, stream)
        {
            this.UncompressedShift = UncompressedShift;
        }

        /// <summary>
        /// 
        /// </summary>
        public TcIoTBinaryIndexedCompressedWriter(TcIoTBinaryStreamHeader.AnalyticsCompressionMethod method, int minEntryLength, int UncompressedShift) : base(method, minEntryLength)
        {
            this.UncompressedShift = UncompressedShift;
        }

        /// <summary>
        /// Every n-th sample is written uncompressed, the samples in between are written compressed.
        /// On values less then 1 the complete stream will be compressed. 
        /// On a value of 1 each sample will be written uncompressed.
        /// </summary>
        public int UncompressedShift
        {
            get
            {
                return this._UncompressedShift;
            }
            private set
            {
                // Zero and negative values all mean "never write index samples" and are stored as
                // -1.
                if (value < 1)
                {
                    // -1 disables the uncompressed samples completely.
                    value = -1;
                }
                this._UncompressedShift = value;
            }
        }

        /// <summary>
        /// Writes all samples in a buffer to a stream and returns the associated index table
        /// </summary>
        public override IndexTable Flush(System.IO.Stream Stream, TcIoTBinaryStreamHeader Header)
        {
            bool TimestampAsSampleHeader = Header.TimestampAsSampleHeader();
            bool DynamicSampleSize = Header.DynamicSampleSize();
            bool IsDCTime = Header.IsDcTime();

            var entryList = new IndexTable();

            foreach (ITcIoTWriteSample item in this._SampleList)
            {
                // Taken before the header is written, so an index entry points at the sample's
                // timestamp or size prefix and not at its payload.
                var streamPosition = Stream.Position;
                if (TimestampAsSampleHeader)
                {
                    Stream.WriteFileTimestampe(item.Timestamp, IsDCTime);
                }
                if (DynamicSampleSize)
                {
                    Stream.WriteDataSize(item);
                }
                // Only samples whose Write returns true are listed in the index table, which
                // allows random access from those positions.
                if (item.Write(Stream))
                {
                    entryList.Add(new IndexTableEntry(item.Timestamp, streamPosition));
                };
            }
            this._SampleList.Clear();

            return entryList;
        }

        /// <summary>
        /// 
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            // Without this reset the next sample after Reset would take a different place in the
            // n-th sample schedule.
            this.writtenSamples = 0;
        }

        private long writtenSamples = 0;

        /// <summary>
        /// 
        /// </summary>
        protected override void CreateBinaryStreamSampleEntry(long timestamp, byte[] sampleData)
        {
            base.CreateBinaryStreamSampleEntry(timestamp, sampleData);
            // Counted after the base call, so the first sample has index 0 and the sample after it
            // is checked against index 1 and so on. Skipped length-mismatched samples are counted
            // too.
            writtenSamples++;
        }

        private protected override ITcIoTBinaryStreamSampleEntryList CreateEntryList(long timestamp, byte[] sampleData, out long size)
        {
            if (UseCompression(writtenSamples))
            {
                return base.CreateEntryList(timestamp, sampleData, out size);
            }

            // A full sample is stored; it also becomes the reference, so the following samples are
            // diffed against it.
            var copy = new byte[sampleData.Length];
            Array.Copy(sampleData, copy, sampleData.Length);
            this.LastWrittenSamples = copy;
            // The payload plus 2 bytes per index sample, e.g. 100 data bytes count as 102.
            size = copy.Length + 2;

            return new TcIoTBinaryStreamIndexSampleEntryList(copy,timestamp);
        }

        /// <summary>
        /// Compressed API: Uncompressed sample count can not be greater than short.MaxValue.
        /// So in this case we write a uncompessed index entry. Also these samples can be wirtten uncompressed,
        /// in order to make random access to the stream via index table.
        /// </summary>
        private bool UseCompression(long SampleIndex)
        {
            // The left check runs first so the modulo never runs with a negative shift. A shift of
            // 1 makes every sample uncompressed.
            return (this.UncompressedShift < 0 || SampleIndex % this.UncompressedShift != 0);
        }
    }
}
