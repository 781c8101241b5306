/*
 * Reads and writes a binary sample stream made of a header, an optional head timestamp, then
 * samples that each have a fixed-size sample head (optional timestamp, optional 32-bit size) and
 * data bytes; in run-length compressed streams every sample after the first is encoded as 16-bit
 * runs against the previous sample's bytes. Each reader first calls InitSampleStreaming, which
 * rewinds the shared StreamData and rebuilds Header, then walks samples forward, deriving times
 * from the cycle time when samples carry none. ReadIndexTable records samples holding a full copy
 * so later queries can seek to them, and decoded samples can be trimmed, thinned or kept in the
 * in-memory list.
 */
using System;
using System.Collections.Generic;
using System.IO;

using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.Helper;

using System.Linq;

namespace TwinCAT.IoT.Communication.Stream
{
    public class TcIoTBinaryStream : TcIoTStream
    {
        public TcIoTBinaryStream()
        {
            this.StreamData = new System.IO.MemoryStream();
            this.Header = new TcIoTBinaryStreamHeader();
        }

        /// <summary>
        /// If DataLength is 0, ParseBinaryStream returns at once and Header stays null.
        /// </summary>
        public TcIoTBinaryStream(byte[] stream, bool readOnlyHeader = false)
        {
            this.StreamData = new System.IO.MemoryStream();
            this.StreamData.Write(stream, 0, stream.Length);
            this.ParseBinaryStream(readOnlyHeader);
        }

        /// <summary>
        /// With copyStream the source is rewound and copied into a private MemoryStream, which
        /// moves the source's position; otherwise the given stream itself becomes StreamData and
        /// every later read seeks within it.
        /// </summary>
        public TcIoTBinaryStream(System.IO.Stream ms, bool readOnlyHeader=false, bool copyStream=false)
        {
            if(copyStream)
            {
                this.StreamData = new System.IO.MemoryStream();
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                ms.CopyTo(this.StreamData, 32768);
            }
            else
            {
                this.StreamData = ms;
            }
            this.ParseBinaryStream(readOnlyHeader);
        }

        public TcIoTBinaryStream(TcIoTBinaryStreamHeader header) : this(header, null as TcIoTBinaryStreamSample[])
        {
        }

        public TcIoTBinaryStream(TcIoTBinaryStreamHeader header, List<TcIoTBinaryStreamSample> samples) : this(header, samples.ToArray())
        {
        }

        /// <summary>
        /// Writes the header bytes followed by each sample's data bytes as they are, and keeps the
        /// sample objects in the in-memory list; a null array gives a stream holding only the
        /// header.
        /// </summary>
        public TcIoTBinaryStream(TcIoTBinaryStreamHeader header, TcIoTBinaryStreamSample[] samples)
        {
            this.StreamData = new MemoryStream();
            this.Header = header;
            this.StreamData.Write(this.Header.GetRawBytes(), 0, this.Header.GetRawBytes().Length);

            if(samples != null)
            {
                foreach (var sample in samples)
                {
                    this.StreamData.Write(sample.SampleData, 0, sample.SampleData.Length);
                    this._StreamSamples.Add(sample);
                }
            }
        }

        public TcIoTBinaryStreamHeader Header { get; private set; }

        public void UpdateHeader(TcIoTBinaryStreamHeader header)
        {
            this.Header = header;
            UpdateAdditionalHeaderInfo();
        }

        /// <summary>
        /// Rewrites the header in place at offset 0 with the current sample count and start and end
        /// times, then restores the position so an ongoing write continues where it was. The
        /// header's raw bytes must keep their length, or the rewrite runs into the first sample's
        /// bytes.
        /// </summary>
        public void UpdateAdditionalHeaderInfo()
        {
            this.Header.Samples = (uint)this.SampleCount;
            this.Header.AssignTimesFromFiletime(this.StartTimestamp, this.EndTimestamp);

            long pos = this.StreamData.Position;
            this.StreamData.Seek(0, SeekOrigin.Begin);
            this.StreamData.Write(this.Header.GetRawBytes(), 0, this.Header.GetRawBytes().Length);
            this.StreamData.Seek(pos, SeekOrigin.Begin);
        }

        /// <summary>
        /// The copy gets its own MemoryStream, so later reads on either object do not move the
        /// other's position, although this stream is rewound while copying.
        /// </summary>
        public override TcIoTStream Copy()
        {
            return new TcIoTBinaryStream(this.StreamData, false, true);
        }

        /// <summary>
        /// Walks every sample without decoding its data and returns the last timestamp reached; a
        /// read failure ends the walk with the time gathered so far, and -1 means there is no
        /// stream.
        /// </summary>
        internal long ReadEndTimeStamp()
        {
            if( this.StreamData != null)
            {
                this.InitSampleStreaming();

                SampleTime lastTimeStamp = this.ReadHeadTimestamp();
                long baseStreamLength = this.StreamData.Length;
                
                bool init = true;
                while (this.StreamData.Position < baseStreamLength)
                {
                    try
                    {
                        if(init == false)
                        {
                            // Samples without their own timestamp are placed one cycle after the
                            // previous one; the first sample uses the head timestamp unchanged.
                            lastTimeStamp= lastTimeStamp.AddFileBase(this.Header.CycleTime, this.Header.IsDcTime());
                        }
                        bool hit = false;
                        lastTimeStamp = ReadTimestampOfSample(baseStreamLength, lastTimeStamp, init, out hit);
                        init = false;
                    }
                    catch(Exception)
                    {
                        break;
                    }
                }

                return lastTimeStamp.GetTime(this.Header.IsDcTime());
            }

            return -1;
        }

        /// <summary>
        /// Builds the seek table used by GetIndexedSamples and the startEntry overload: one entry
        /// per sample whose run-length data contains a 0 entry (a full copy), pairing its timestamp
        /// with the offset where its sample head begins.
        /// </summary>
        internal IndexTable ReadIndexTable()
        {
            IndexTable Result = new IndexTable();

            if (this.StreamData != null)
            {
                this.InitSampleStreaming();
                
                SampleTime lastTimeStamp = this.ReadHeadTimestamp();
                long StreamLength = this.StreamData.Length;
                long lastPosition = this.StreamData.Position;
                bool init = true;
                while (this.StreamData.Position < StreamLength)
                {
                    try
                    {
                        if(init == false)
                        {
                            lastTimeStamp = lastTimeStamp.AddFileBase(this.Header.CycleTime, this.Header.IsDcTime());
                        }
                        bool IsSupportSample = false;
                        lastTimeStamp = ReadTimestampOfSample(StreamLength, lastTimeStamp, init, out IsSupportSample);
                        if (IsSupportSample)
                        {
                            Result.Add(new IndexTableEntry(lastTimeStamp.GetTime(this.Header.IsDcTime()), lastPosition));
                        }
                        // Taken after the read, so it is where the next sample's head begins,
                        // which is what its entry must point to.
                        lastPosition = this.StreamData.Position;
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }

            return Result;
        }

        public IEnumerable<TcIoTBinaryStreamSample> GetBinaryStreamSamples(long StartTime, long EndTime, IndexTableEntry startEntry, QueryFlags flags = QueryFlags.None)
        {
            return TrimSamples(GetBinaryStreamSamples(startEntry, flags), StartTime, EndTime);
        }

        /// <summary>
        /// Keeps samples 0, n, 2n and so on of the trimmed sequence, so a factor of 3 keeps the
        /// 1st, 4th and 7th. A factor of 0 makes the modulo throw once enumerated.
        /// </summary>
        public IEnumerable<TcIoTBinaryStreamSample> GetBinaryStreamSamples(long StartTime, long EndTime, uint DownSamplingFactor, QueryFlags flags = QueryFlags.None)
        {
            return GetBinaryStreamSamples(StartTime, EndTime, flags).Where((x, i) => (i % DownSamplingFactor) == 0);
        }

        public IEnumerable<TcIoTBinaryStreamSample> GetBinaryStreamSamples(uint DownSamplingFactor, QueryFlags flags = QueryFlags.None)
        {
            return GetBinaryStreamSamples(null, flags).Where((x, i) => (i % DownSamplingFactor) == 0);
        }


        public IEnumerable<TcIoTBinaryStreamSample> GetBinaryStreamSamples(long StartTime, long EndTime, QueryFlags flags = QueryFlags.None)
        {
            return TrimSamples(GetBinaryStreamSamples(null, flags), StartTime, EndTime);
        }

        /// <summary>
        /// Uses CycleTime when set, otherwise CycleTimeNs / 100, so 1,000,000 becomes 10,000; a
        /// CycleTimeNs below 100 gives 0, which trims to the exact window. With neither set, the
        /// window is widened by one neighbouring sample instead.
        /// </summary>
        public IEnumerable<TcIoTBinaryStreamSample> TrimSamples(IEnumerable<TcIoTBinaryStreamSample> Samples, long StartTime, long EndTime)
        {
            if(this.Header.CycleTime != 0u)
            {
                return this._TrimSamples(Samples, StartTime, EndTime, this.Header.CycleTime);
            }
            if(this.Header.CycleTimeNs != 0)
            {
                return this._TrimSamples(Samples, StartTime, EndTime, this.Header.CycleTimeNs / 100);
            }
            return this._TrimSamples(Samples, StartTime, EndTime);
        }

        /// <summary>
        /// Holds each sample back one step so the last sample at or before StartTime is kept, and
        /// stops after the first one at or past EndTime. With timestamps 10, 20, 30, 40, StartTime
        /// 25 and EndTime 35 the result is 20, 30, 40; if every sample is before StartTime only the
        /// last one is returned.
        /// </summary>
        private IEnumerable<TcIoTBinaryStreamSample> _TrimSamples(IEnumerable<TcIoTBinaryStreamSample> Samples, long StartTime, long EndTime)       
        {
            TcIoTBinaryStreamSample? returnSample = null;
            foreach (var sample in Samples)
            {
                if (returnSample != null && sample.Timestamp > StartTime)
                {
                    yield return returnSample;
                }

                returnSample = sample;

                if(returnSample.Timestamp >= EndTime)
                {
                    break;
                }
            }
            if (returnSample != null)
            {
                yield return returnSample;
            }
        }

        /// <summary>
        /// Keeps each sample whose cycle overlaps the window. With CycleTime 10, StartTime 25 and
        /// EndTime 35, samples 10 to 50 yield 20, 30 and 40: 10 ends at 20 before the start, and 50
        /// starts at 40 past the end, which stops the loop.
        /// </summary>
        private IEnumerable<TcIoTBinaryStreamSample> _TrimSamples(IEnumerable<TcIoTBinaryStreamSample> Samples, long StartTime, long EndTime, long CycleTime)
        {
            foreach (var sample in Samples)
            {
                if (sample.Timestamp - CycleTime >= EndTime)
                {
                    break;
                }
                if (sample.Timestamp + CycleTime > StartTime)
                {
                    yield return sample;
                }
            }
        }

        public IEnumerable<TcIoTBinaryStreamSample> GetBinaryStreamSamples(QueryFlags flags = QueryFlags.None)
        {
            return GetBinaryStreamSamples(null, flags);
        }

        /// <summary>
        /// An iterator, so nothing is read and the header check does not throw until enumeration
        /// starts; each enumeration rewinds the stream and decodes from the first sample.
        /// </summary>
        IEnumerable<TcIoTBinaryStreamSample> GetBinaryStreamSamples(IndexTableEntry startEntry, QueryFlags flags)
        {
            if (this.StreamData != null)
            {
                this.InitSampleStreaming();

                if (this.Header == null || this.Header.HeadSize == 0 || this.Header.DataSize == 0)
                {
                    throw new Exception("No valid Header. Can't read Data");
                }

                TcIoTBinaryStreamSample returnSample = null;
                SampleTime lastTimeStamp = this.ReadHeadTimestamp();
                
                long lastPosition = this.StreamData.Position;
                long baseStreamLength = this.StreamData.Length;

                while (lastPosition< baseStreamLength)
                {
                    // The jump happens only after the first sample has been read and yielded, so
                    // that sample always comes first and is the base the indexed sample is decoded
                    // against; the index timestamp replaces the running one.
                    if(startEntry != null && returnSample != null)
                    {
                        lastPosition = startEntry.Position;
                        lastTimeStamp = new SampleTime(startEntry.Timestamp, this.Header.IsDcTime());
                        startEntry = null;
                    }
                    // Null means the read failed or ran past the data, which ends the sequence
                    // without an error.
                    returnSample = this.ReadSample(baseStreamLength, ref lastPosition, lastTimeStamp, returnSample, flags);
                    if (returnSample == null)
                    {
                        break;
                    }
                    // Only matters when samples carry no timestamp of their own, where it becomes
                    // the next sample's time.
                    lastTimeStamp = lastTimeStamp.AddFileBase(this.Header.CycleTime, this.Header.IsDcTime());
                    yield return returnSample;                   
                }
            }
        }

        /// <summary>
        /// Seeks back to where the previous sample ended, because the stream is shared and a caller
        /// may have used it between two yielded samples.
        /// </summary>
        private TcIoTBinaryStreamSample ReadSample(long StreamLength, ref long lastPosition, SampleTime prevTimestamp, TcIoTBinaryStreamSample previousSample, QueryFlags flags)
        {
            TcIoTBinaryStreamSample returnSample;
            try
            {
                if (this.StreamData.Position != lastPosition)
                {
                    this.StreamData.Seek(lastPosition, SeekOrigin.Begin);
                }
                
                returnSample = this.ReadSample(StreamLength, prevTimestamp, previousSample, flags);
                lastPosition = this.StreamData.Position;
            }
            catch (Exception)
            {
                return null;
            }
            return returnSample;
        }

        /// <summary>
        /// The null check runs eagerly; the walk itself is deferred until enumeration.
        /// </summary>
        public IEnumerable<TcIoTBinaryStreamSample> GetIndexedSamples(long startTime, long endTime, IndexTable indicees, long DownSampledSampleTime)
        {
            if(this.StreamData == null)
            {
                return Enumerable.Empty<TcIoTBinaryStreamSample>();
            }
            return this._GetIndexedSamples(startTime, endTime, indicees, DownSampledSampleTime);
        }

        private IEnumerable<TcIoTBinaryStreamSample> _GetIndexedSamples(long startTime, long endTime, IndexTable indicees, long DownSampledSampleTime)
        {
            // Init for ReadSample
            this.InitSampleStreaming();

            long baseStreamLength = this.StreamData.Length;
            foreach (var item in this._GetIndexedSamples(baseStreamLength, startTime, endTime, indicees, DownSampledSampleTime))
            {
                if (item == null)
                {
                    break;
                }
                // Samples with a timestamp of zero or less are dropped.
                if (item.Timestamp > 0)
                {
                    yield return item;
                }
            }

            yield break;
        }

        /// <summary>
        /// Thins by time: yields the first sample at or after startTime, then advances the target
        /// by DownSampledSampleTime and yields the first sample at or after each target until it
        /// passes endTime. When the next index entry is not after the target, it seeks straight
        /// there instead of decoding every sample between. DownSampledSampleTime must be positive,
        /// otherwise the same sample is yielded again without end.
        /// </summary>
        private IEnumerable<TcIoTBinaryStreamSample> _GetIndexedSamples(long StreamLength, long startTime, long endTime, IndexTable indicees, long DownSampledSampleTime)
        {
            // init current sample
            SampleTime currentTimestamp = this.ReadHeadTimestamp();
            TcIoTBinaryStreamSample currentSample = this.TryReadSample(StreamLength, currentTimestamp, null);
            if (currentSample == null)
            {
                yield break;
            }
            currentTimestamp = new SampleTime(currentSample.Timestamp, false);

            // Check for 'startTime' and return first sample
            long nextTimeStamp;
            if (currentSample.Timestamp >= startTime)
            {
                yield return currentSample;
                nextTimeStamp = currentSample.Timestamp + DownSampledSampleTime;
            }
            else
            {       // If start time is smaller than the first sample: use for later comparison
                nextTimeStamp = startTime;
            }

            // Init for reading relardless whether we jump or not
            int nextEntry = 0;
            // Entry 0 is read unconditionally, so the index table must hold at least one entry,
            // and entries must be in ascending time for the search below to stop at the right one.
            long nextEntryTime = indicees[0].Timestamp;

            long nextPosition = this.StreamData.Position;
            while (this.StreamData.Position < StreamLength && nextTimeStamp <= endTime)
            {
                // Reset to last position for reading continuity
                if(nextPosition != this.StreamData.Position)
                {
                    // Returns to the end of the last yielded sample, since the caller may have
                    // moved the shared stream while the iterator was suspended.
                    this.StreamData.Seek(nextPosition, SeekOrigin.Begin);
                }
                
                // if index file entry is valid to jump
                if(nextEntryTime <= nextTimeStamp && nextEntry < indicees.Count)
                {
                    // It will only be one jump to added samples and all samples to jump over
                    for (int i = nextEntry + 1; i < indicees.Count; i++)
                    {
                        if (indicees[i].Timestamp > nextTimeStamp)
                        {
                            break;
                        }
                        nextEntry = i;
                        nextEntryTime = indicees[i].Timestamp;
                    }

                    // Seeks to the latest entry not after the target and decodes it against the
                    // current sample; the increment below keeps the same entry from being used
                    // again. With entries at 1000, 1500, 2000 and target 1400, entry 1000 is used
                    // and 1500 becomes the next candidate.
                    IndexTableEntry Entry = indicees[nextEntry];
                    this.StreamData.Seek(Entry.Position, SeekOrigin.Begin);
                    currentSample = this.TryReadSample(StreamLength, new SampleTime(Entry.Timestamp, this.Header.IsDcTime()), currentSample);
                    if (currentSample == null)
                    {
                        yield break;
                    }
                    currentTimestamp = new SampleTime(currentSample.Timestamp, false);

                    if (++nextEntry < indicees.Count)
                    {
                        nextEntryTime = indicees[nextEntry].Timestamp;
                    }
                }

                // Decodes forward one sample at a time until one reaches the target or the data
                // ends.
                while (nextTimeStamp > currentSample.Timestamp && this.StreamData.Position < StreamLength)
                {
                    currentSample = this.TryReadSample(StreamLength, currentTimestamp, currentSample);
                    if (currentSample == null)
                    {
                        yield break;
                    }
                    currentTimestamp = new SampleTime(currentSample.Timestamp, false);
                }

                // If the data ended before the target was reached nothing is yielded, and the
                // outer loop stops because the position is at the end.
                if (nextTimeStamp <= currentSample.Timestamp)
                {
                    nextPosition = this.StreamData.Position;

                    yield return currentSample;
                    nextTimeStamp += DownSampledSampleTime;
                }
            }
        }

        /// <summary>
        /// Always reads with QueryFlags.None, so each sample gets its own byte array, and turns any
        /// read error into null.
        /// </summary>
        private TcIoTBinaryStreamSample TryReadSample(long StreamLength, SampleTime prevTimestamp, TcIoTBinaryStreamSample previousSample)
        {
            try
            {
                return this.ReadSample(StreamLength, prevTimestamp, previousSample, QueryFlags.None);
            }
            catch (Exception)
            {
                return null;
            }
        }

        TcIoTBinaryStreamSample ReadSample(long baseStreamLength, SampleTime prevTimestamp, TcIoTBinaryStreamSample previousSample, QueryFlags flags)
        {
            SampleTime currentTimestamp = this.ReadSampleData(baseStreamLength, prevTimestamp, previousSample, flags, out byte[] data);
            return new TcIoTBinaryStreamSample(currentTimestamp.FileTime, currentTimestamp.DcTime, data, null);
        }

        /// <summary>
        /// With the per-sample timestamp flag the time is read from the stream; otherwise the
        /// caller's derived time is used as is.
        /// </summary>
        SampleTime ReadSampleTimestamp(SampleTime lastTimeStamp)
        {
            if (this.Header.HasFlag(AnalyticsHeaderFlags.SampleTimeStamp))
            {
                return this.StreamData.ReadSampleTime(this.Header.IsDcTime());
            }
            return lastTimeStamp;
        }

        SampleTime ReadHeadTimestamp()
        {
            if (this.Header.HasFlag(AnalyticsHeaderFlags.HeadTimeStamp))
            {
                return this.StreamData.ReadSampleTime(this.Header.IsDcTime());
            }
            // Without a head timestamp the walk starts from a default SampleTime.
            return default(SampleTime);
        }

        uint ReadSampleDatasize()
        {
            if (this.Header.DynamicSampleSize())
            {
                return this.StreamData.ReadUInt32();
            }
            return this.Header.DataSize;
        }

        SampleTime ReadSampleData(long baseStreamLength, SampleTime prevTimestamp, TcIoTBinaryStreamSample previousSample, QueryFlags flags, out byte[] data)
        {
            long pos = this.StreamData.Position;
            
            SampleTime currentTimeStamp = this.ReadSampleTimestamp(prevTimestamp);
            
            uint dataSize = this.ReadSampleDatasize();            
            // Skips whatever part of the fixed sample head the timestamp and size fields did not
            // consume; for a 16-byte head of which 12 bytes were read, 4 are skipped.
            long sampleHeadTimeSize = this.Header.SampleHeadSize - (this.StreamData.Position - pos);
            if(sampleHeadTimeSize != 0)
            {
                this.StreamData.Seek(sampleHeadTimeSize, SeekOrigin.Current);
            }

            // The first sample is always stored raw, so compression is assumed only when a
            // previous sample exists.
            this.CheckSampleDataSize(baseStreamLength, dataSize, previousSample != null && this.Header.IsCompressed());

            if (previousSample == null)
            {
                data = this.StreamData.ReadBytes((int)dataSize);
                return currentTimeStamp;
            }

            // use memory stream data bytes
            if (flags.ReuseMemory())
            {
                // With ReuseMemory the previous sample's array is written over when the size
                // matches, so a sample already returned has its bytes changed; callers must copy
                // its data before reading the next one.
                if(previousSample.SampleData.Length == dataSize)
                {
                    data = previousSample.SampleData;
                }
                else
                {
                    data = new byte[dataSize];
                    Array.Copy(previousSample.SampleData, data, Math.Min(previousSample.SampleData.Length, data.Length));
                }
            }
            else
            {
                // Starts from a copy of the previous bytes because positive runs leave bytes
                // unchanged; a larger size leaves the tail zero until data is read into it.
                data = new byte[dataSize];
                Array.Copy(previousSample.SampleData, data, Math.Min(previousSample.SampleData.Length, data.Length));
            }

            // Uncompressed stream
            if (this.Header.IsCompressed() == false)
            {
                this.StreamData.ReadInto(data, 0, (int)dataSize);
                return currentTimeStamp;
            }

            // Compressed Stream
            if (this.Header.CompressionMethod == TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL)
            {
                // Other compression methods leave data as the copy of the previous sample.
                this.ReadCompressedValue(baseStreamLength, data, dataSize);
            }
            return currentTimeStamp;
        }

        /// <summary>
        /// Rejects a size that cannot be cast to int or that the remaining bytes cannot hold; with
        /// 10 bytes left the limit is 10 raw and 5 × 32768 = 163840 compressed.
        /// </summary>
        private void CheckSampleDataSize(long baseStreamLength, uint dataSize, bool compressed)
        {
            long remaining = Math.Max(0L, baseStreamLength - this.StreamData.Position);
            // each 2 byte run length entry covers at most 32768 bytes of sample data
            long maxSize = compressed ? (remaining / 2) * (-(long)short.MinValue) : remaining;
            if (dataSize > int.MaxValue || dataSize > maxSize)
            {
                throw new InvalidDataException("Sample data size exceeds the stream length.");
            }
        }

        /// <summary>
        /// Decodes 16-bit entries: 0 means the whole sample follows raw, a negative n means -n
        /// literal bytes follow, and a positive value keeps that many bytes from the previous
        /// sample. For size 8, entries +3, -2 with two bytes, then +3 keep bytes 0 to 2, read 3 and
        /// 4, and keep 5 to 7. If the stream ends early the rest stays as copied.
        /// </summary>
        void ReadCompressedValue(long baseStreamLength, byte[] data, uint dataSize)
        {
            int pos = 0;
            while (pos != dataSize && this.StreamData.Position < baseStreamLength)
            {
                var rl = this.StreamData.ReadInt16();
                if(rl == 0)
                {
                    this.StreamData.ReadInto(data, 0, (int)dataSize);
                    return;
                }
                // Computed as int, so -32768 becomes 32768 without overflowing.
                int run = rl < 0 ? -rl : rl;
                if (run > dataSize - pos)
                {
                    throw new InvalidDataException("Run length exceeds the sample data size.");
                }
                if (rl < 0)
                {
                    this.StreamData.ReadInto(data, pos, run);
                }

                pos += run;
            }
        }

        /// <summary>
        /// Same layout walk as ReadSampleData but it only skips data: the first sample is skipped
        /// as raw, and a 0 entry marks a sample holding a full copy, reported through
        /// IsSupportSample.
        /// </summary>
        SampleTime ReadTimestampOfSample(long baseStreamLength, SampleTime headTimestamp, bool first, out bool IsSupportSample)
        {
            IsSupportSample = false;
            long pos = this.StreamData.Position;

            SampleTime currentTimestamp = this.ReadSampleTimestamp(headTimestamp);
            
            uint dataSize = this.ReadSampleDatasize();
            long sampleHeadTimeSize = this.Header.SampleHeadSize - (this.StreamData.Position - pos);
            if (sampleHeadTimeSize != 0)
            {
                this.StreamData.Seek(sampleHeadTimeSize, SeekOrigin.Current);
            }

            if (this.Header.IsCompressed() == false || first)
            {
                this.StreamData.Seek(dataSize, SeekOrigin.Current);
                return currentTimestamp;
            }

            // Compressed Stream
            if (this.Header.CompressionMethod == TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL)
            {
                uint dataPos = 0;
                while (dataPos != dataSize && this.StreamData.Position < baseStreamLength)
                {
                    int rl = this.StreamData.ReadInt16();
                    if (rl == 0)
                    {
                        // Check for compression end
                        IsSupportSample = true;
                        this.StreamData.Seek(dataSize, SeekOrigin.Current);
                        break;
                    }
                    else if (rl < 0)
                    {
                        // The value is negated in place as an int, so a run of -32768 becomes
                        // positive.
                        rl *= -1;
                        this.StreamData.Seek(rl, SeekOrigin.Current);
                    }
                    dataPos += (uint)rl;
                }
            }
            return currentTimestamp;
        }

        /// <summary>
        /// Rewinds and rebuilds Header from the stream bytes, disposing the previous one, so each
        /// walk starts from offset 0 with a header matching the data; a header set through
        /// UpdateHeader is replaced here.
        /// </summary>
        void InitSampleStreaming()
        {
            this.StreamData.Seek(0, SeekOrigin.Begin);

            if (this.Header != null)
            {
                this.Header.Dispose();
            }

            this.Header = new TcIoTBinaryStreamHeader(this.StreamData);
        }

        public IEnumerable<TcIoTStreamSample> GetSamples(long from, long to)
        {
            // Works on the in-memory list only, filled by ParseBinaryStream or the constructors;
            // both bounds are inclusive.
            return _StreamSamples.Where((s) => s.Timestamp >= from && s.Timestamp <= to).OrderBy(s => s.Timestamp);
        }

        public IEnumerable<TcIoTStreamSample> GetNthSamples(long from, long to, int nTh)
        {
            // The index counts positions in the whole list, not within the range, so nTh 2 keeps
            // even list positions that fall in the range; nTh 0 throws once enumerated.
            return _StreamSamples.Where((s,index) => s.Timestamp >= from && s.Timestamp <= to && index % nTh == 0).OrderBy(s => s.Timestamp);
        }

        public void ReadStreamSamples(int sampleCount = -1)
        {
            this.ParseBinaryStream(false, sampleCount);
        }

        /// <summary>
        /// Reads only the final fixed-size record by seeking back one sample head plus one data
        /// block from the end, and appends it to the in-memory list; any read error leaves the list
        /// unchanged.
        /// </summary>
        public void ReadStreamLastSample()
        {
            // only possible if samples have a fixed size
            if (!this.Header.IsCompressed() && !this.Header.DynamicSampleSize())
            {
                try
                {
                    this.StreamData.Seek((this.Header.DataSize + this.Header.SampleHeadSize) * -1, SeekOrigin.End);
                    var timestamp = this.StreamData.ReadSampleTime(this.Header.IsDcTime());
                    var sample = this.StreamData.ReadBytes((int)this.Header.DataSize);
                    this._StreamSamples.Add(new TcIoTBinaryStreamSample(timestamp.FileTime, timestamp.DcTime, sample, null));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// With onlyHeader just the header is parsed; otherwise the in-memory list is cleared and
        /// refilled with all decoded samples, or only the first sampleCount when it is 0 or more.
        /// </summary>
        protected void ParseBinaryStream(bool onlyHeader, int sampleCount = -1)
        {
            if (this.DataLength == 0)
                return;

            if (onlyHeader)
            {
                this.InitSampleStreaming();
            }
            else
            {
                this.ClearSamples();
                if (sampleCount < 0)
                {
                    this._StreamSamples.AddRange(this.GetBinaryStreamSamples());
                }
                else
                {
                    this._StreamSamples.AddRange(this.GetBinaryStreamSamples().Take(sampleCount));
                }
            }
        }

        /// <summary>
        /// Keeps Header from being disposed twice; base.Dispose still runs on every call.
        /// </summary>
        private bool disposedValue;

        protected override void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    this.Header?.Dispose();
                }
                this.disposedValue = true;
            }
            base.Dispose(disposing);
        }
    }
}
