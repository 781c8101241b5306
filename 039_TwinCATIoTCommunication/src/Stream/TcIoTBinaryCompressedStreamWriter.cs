using System;
using System.Collections.Generic;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// 
    /// </summary>
    public class TcIoTBinaryCompressedStreamWriter : TcIoTBinaryStreamWriter
    {
        /// <summary>
        /// Describes one run of bytes in a sample: either a run unchanged since the previous sample
        /// (compressed) or a run of bytes that must be written out (uncompressed).
        /// </summary>
        private struct WriteEntry
        {
            internal readonly bool IsCompressed;
            internal readonly short Length;

            /// <summary>
            /// Narrows to short without a check; callers keep lengths below short.MaxValue so the
            /// cast never wraps.
            /// </summary>
            public WriteEntry(bool isCompressed, int length)
                : this(isCompressed, (short)length)
            { }

            public WriteEntry(bool isCompressed, short length)
            {
                this.IsCompressed = isCompressed;
                this.Length = length;
            }
        }

        private long entryCount;

        /// <summary>
        /// Shortest run of unchanged bytes that is worth a compressed entry; shorter runs are
        /// folded into the surrounding uncompressed run.
        /// </summary>
        private int _MinEntryLength;

        /// <summary>
        /// 
        /// </summary>
        protected byte[] LastWrittenSamples;

        /// <summary>
        /// 
        /// </summary>
        public TcIoTBinaryCompressedStreamWriter(TcIoTBinaryStreamHeader.AnalyticsCompressionMethod compression, int minEntryLength)
        {
            this.Compression = compression;
            this.MinEntryLength = minEntryLength;
        }

        /// <summary>
        /// 
        /// </summary>
        public TcIoTBinaryCompressedStreamWriter(TcIoTBinaryStreamHeader.AnalyticsCompressionMethod compression, int minEntryLength, TcIoTBinaryStream stream)
            : this(compression, minEntryLength)
        {
            // Replays every sample of the given stream through this writer, so the first one
            // becomes the uncompressed reference and the rest are diffed against it.
            for (int i = 0; i < stream.SampleCount; i++)
            {
                this.Write((TcIoTBinaryStreamSample)stream.GetSample(i));
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public TcIoTBinaryStreamHeader.AnalyticsCompressionMethod Compression { get; }

        /// <summary>
        /// 
        /// </summary>
        public int MinEntryLength
        {
            get
            {
                return this._MinEntryLength;
            }
            private set
            {
                // Out-of-range values silently fall back to 8 instead of throwing, because an
                // entry length has to fit in a short.
                if (value < 0 || value > short.MaxValue)
                {
                    value = 8;
                }
                this._MinEntryLength = value;
            }
        }

        /// <summary>
        /// Counts every Write call, including the first sample and any samples skipped for a length
        /// mismatch, so it can exceed the number of entry lists.
        /// </summary>
        private int TotalCount = 0;
        private int _AvgEntryCountPerSample = 0;

        /// <summary>
        /// Get the avergae number of entries to write one sample.
        /// </summary>
        public override int AvgEntryCountPerSample
        {
            get
            {
                return this._AvgEntryCountPerSample;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public override void Write(TcIoTStreamSample sample)
        {
            TotalCount++;
            this.CreateBinaryStreamSampleEntry(sample.Timestamp, sample.SampleData);
        }

        /// <summary>
        /// 
        /// </summary>
        public override void Write(byte[] rawSampleBytes)
        {
            TotalCount++;
            // The first 8 bytes are taken as the timestamp and the rest as sample data; an array
            // shorter than 8 bytes throws.
            long timestamp = BitConverter.ToInt64(rawSampleBytes, 0);
            Byte[] data = new Byte[rawSampleBytes.Length - 8];
            System.Array.Copy(rawSampleBytes, 8, data, 0, data.Length);
            this.CreateBinaryStreamSampleEntry(timestamp, data);
        }

        /// <summary>
        /// 
        /// </summary>
        public override void Write(long timestamp, byte[] sampleData)
        {
            TotalCount++;
            CreateBinaryStreamSampleEntry(timestamp, sampleData);
        }

        /// <summary>
        /// 
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            // Without a reference sample, the next sample written is stored in full again.
            this.LastWrittenSamples = null;
        }

        /// <summary>
        /// Creates an StreamSampleEntryList out of the given sample and add it to the TcIoTBinaryStreamSampleEntryData list.
        /// </summary>
        protected virtual void CreateBinaryStreamSampleEntry(long timestamp, byte[] sampleData)
        {
            this.SetFirstLastTimeStamp(timestamp);
            // The first sample has no predecessor to diff against, so it is stored whole and also
            // kept as the reference.
            if (this.LastWrittenSamples == null)
            {
                this.LastWrittenSamples = new byte[sampleData.Length];
                Array.Copy(sampleData, LastWrittenSamples, sampleData.Length);
                base.Write(timestamp, sampleData);
                return;
            }
            else if (sampleData.Length == this.LastWrittenSamples.Length)
            {
                ITcIoTBinaryStreamSampleEntryList entry = this.CreateEntryList(timestamp, sampleData, out long size);
                this.TotalDataSize += size;
                this.AppendEntryList(entry);
            }
        }

        /// <summary>
        /// Size adds up each entry's ByteSize, while offset advances by the number of sample bytes
        /// each entry covers, so the two can differ.
        /// </summary>
        private protected virtual ITcIoTBinaryStreamSampleEntryList CreateEntryList(long timestamp, byte[] sampleData, out long size)
        {
            // Create a copy of the raw sample for lastWrittenSamples, so it would not change later by external logic.
            byte[] copy = new byte[sampleData.Length];
            Array.Copy(sampleData, copy, sampleData.Length);

            TcIoTBinaryStreamSampleEntryList entryList = new TcIoTBinaryStreamSampleEntryList();
            entryList.Timestamp = timestamp;
            entryList.SampleDataSize = sampleData.Length;
            entryList.Data = copy;

            int offset = 0;
            size = 0;

            foreach (var entry in CalculateEntryLength(this.LastWrittenSamples, sampleData))
            {
                var tmp = CreateSampleEntry(entry, offset);
                size += tmp.ByteSize;
                offset += tmp.Size;
                entryList.Add(tmp);
            }
            // Set the latest version of the sample data for comparison with the next sample data.
            LastWrittenSamples = copy;
            return entryList;
        }

        private ITcIoTBinaryStreamSampleEntry CreateSampleEntry(WriteEntry entry, int offset)
        {
            if (entry.IsCompressed)
            {
                return new TcIotBinaryCompressedStreamSampleEntry(entry.Length);
            }
            else
            {
                return new TcIoTBinaryUncompressedStreamSampleEntry(entry.Length, offset);
            }
        }

        private protected void AppendEntryList(ITcIoTBinaryStreamSampleEntryList entries)
        {
            this.entryCount += entries.Count;
            if (TotalCount == 0)
            {
                // With TotalCount above zero the average is entryCount / TotalCount rounded, e.g.
                // 7 entries over 2 samples = 3.5, rounded to 4 (to even).
                this._AvgEntryCountPerSample = entries.Count;
            }
            else
            {
                this._AvgEntryCountPerSample = (int)Math.Round(entryCount / (float)this.TotalCount, 0);
            }
            this._SampleList.Add(entries);
        }

        /// <summary>
        /// Splits the sample into alternating runs. Example with MinEntryLength 8: 10 equal bytes,
        /// then 1 changed byte, gives compressed 10, then uncompressed 1. With 3 equal bytes and 1
        /// changed byte, this instead gives a single uncompressed 4.
        /// </summary>
        private IEnumerable<WriteEntry> CalculateEntryLength(byte[] lastData, byte[] newData)
        {
            int oldValue = 0;
            int newValue = 0;
            // 32766 is the largest run put into a single entry; longer runs are split into several
            // entries.
            short maxEntryLength = short.MaxValue - 1; // The first two bits are resevred for creating compressed and uncompressed entries.

            // Iterate over byte array and check difference
            for (int i = 0; i < newData.Length; i++)
            {
                if (lastData[i] == newData[i])
                {
                    // If the values are the same - increase the old value counter.
                    if (++oldValue >= maxEntryLength)
                    {
                        if (newValue > 0)
                        {
                            yield return new WriteEntry(false, newValue);
                        }
                        newValue = 0;
                        yield return new WriteEntry(true, maxEntryLength);
                        // Any bytes left over after a full-size compressed entry carry into the
                        // next run.
                        oldValue -= maxEntryLength;
                    }
                    continue;
                }
                else
                {
                    // Values are different
                    if (oldValue >= MinEntryLength)
                    {
                        // If the last number of equal values exceeded the threshold.
                        // Write the number of uncompressed values and after that write the number of compressed values.
                        if (newValue > 0)
                        {
                            yield return new WriteEntry(false, newValue);
                        }
                        newValue = 0;
                        yield return new WriteEntry(true, oldValue);
                    }
                    else
                    {
                        // The number of equal values was not exceeded.
                        // Add them to the value counter for different values.
                        newValue += oldValue;
                    }
                    oldValue = 0; // Values are different, reset the counter;
                    if (++newValue >= maxEntryLength)
                    {
                        // Check if the new value counter exceeds the max-value. If so write it.
                        yield return new WriteEntry(false, maxEntryLength);
                        newValue -= maxEntryLength;
                    }

                }
            }
            // Trailing equal bytes are only flushed here, since the loop only emits them once a
            // changed byte appears.
            if (oldValue >= MinEntryLength)
            {
                // If the last match was equivalent to 'Same value'. Write the uncompressed count and write the compressed entry.
                // If this is the last sample, we need to handle this here.
                if (newValue > 0)
                {
                    yield return new WriteEntry(false, newValue);
                }
                yield return new WriteEntry(true, oldValue);
            }
            else
            {
                // If not, we just increase the entry counter for uncompressed values.
                newValue += oldValue;

                if (newValue >= maxEntryLength)
                {
                    yield return new WriteEntry(false, maxEntryLength);
                    newValue -= maxEntryLength;
                }
                // Write the last entry
                yield return new WriteEntry(false, newValue);
            }
        }
    }
}
