using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TwinCAT.IoT.Communication.DataBase;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// Implementation of the CSV stream sample.
    /// </summary>
    public class TcIoTCsvStream : IDisposable
    {
        /// <summary>
        /// Dispose releases this reader, but no code here ever assigns it.
        /// </summary>
        private StreamReader? dataReader;
        private bool disposedValue;
        private readonly object objSamples = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTCsvStream"/> class.
        /// </summary>
        /// <param name="data">Input data for a stream.</param>
        /// <param name="readOnlyHeader"><c>true</c> indicates to read only the file header, <c>false</c> indicates to read the sample data as well.</param>
        public TcIoTCsvStream(System.IO.Stream data, bool readOnlyHeader)
        {
            this.StreamData = data;
            // -1 means no limit, so every sample is loaded unless only the header was asked for.
            this.ParseCsvData(readOnlyHeader, -1);
        }

        /// <summary>
        /// Gets the underlying stream data.
        /// </summary>
        internal System.IO.Stream StreamData { get; set; }

        /// <summary>
        /// List of stream samples.
        /// </summary>
        protected List<TcIoTCsvStreamSample> _Samples = new();

        /// <summary>
        /// Array of csv samples.
        /// </summary>
        protected List<TcIoTCsvStreamSample> _StreamSamples
        {
            get
            {
                // The lock covers only swapping the list reference. Callers that add to or clear
                // the returned list do so outside the lock.
                lock (this.objSamples)
                {
                    return this._Samples;
                }
            }

            set
            {
                lock (this.objSamples)
                {
                    this._Samples = value;
                }
            }
        }

        /// <summary>
        /// Gets the CSV stream sample header.
        /// </summary>
        /// <returns>IoT stream sample header implementation.</returns>
        public TcIoTCsvStreamHeader Header { get; private set; }

        /// <summary>
        /// Gets the timestamp of the first entry in the sample data.
        /// </summary>
        public long StartTimestamp
        {
            get
            {
                var firstSample = _StreamSamples.FirstOrDefault();
                // 0 stands for no samples loaded. ReadStartTimeStamp uses -1 for the same case.
                return firstSample != null ? firstSample.Timestamp : 0;
            }
        }

        /// <summary>
        /// Gets the timestamp of the last entry in the sample data.
        /// </summary>
        public long EndTimestamp
        {
            get
            {
                var lastSample = _StreamSamples.LastOrDefault();
                return lastSample != null ? lastSample.Timestamp : 0;
            }
        }

        /// <summary>
        /// Gets the underlying data length in bytes.
        /// </summary>
        public long DataLength
        {
            get
            {
                if (StreamData == null)
                {
                    return 0;
                }

                return StreamData.Length;
            }
        }

        /// <summary>
        /// Clears the list of stream samples.
        /// </summary>
        public void ClearSamples()
        {
            this._StreamSamples.Clear();
        }

        /// <summary>
        /// Returns the timestamp of the last sample of a csv file.
        /// </summary>
        /// <returns>timestamp value.</returns>
        public long ReadEndTimeStamp()
        {
            // Reads the whole stream again from the start rather than using the loaded samples, so
            // the cost grows with file size.
            var lastArrayElement = GetCsvStreamSamples().LastOrDefault();
            if (lastArrayElement == null)
            {
                return -1;
            }

            return lastArrayElement.Timestamp;
        }

        /// <summary>
        /// Returns the timestamp of the first sample of a csv file.
        /// </summary>
        /// <returns>timestamp value.</returns>
        public long ReadStartTimeStamp()
        {
            var firstArrayElement = GetCsvStreamSamples().FirstOrDefault();
            if (firstArrayElement == null)
            {
                return -1;
            }

            return firstArrayElement.Timestamp;
        }

        /// <summary>
        /// Reads and sets the sample data within the limits specified.
        /// </summary>
        /// <param name="sampleCount">Amount of samples.</param>
        public void ReadStreamSamples(int sampleCount = -1)
        {
            ParseCsvData(false, sampleCount);
        }

        /// <summary>
        /// Read and set the last sample in the underlying data.
        /// </summary>
        public void ReadStreamLastSample()
        {
            // Last() throws when the file holds no sample lines.
            _StreamSamples.Add(GetCsvStreamSamples().Last());
        }

        /// <summary>
        /// Returns all samples within a certain time range. In contrast to <see cref="TcIoTCsvStream.TrimSamples(System.Collections.Generic.IEnumerable{TcIoTCsvStreamSample}, long,long)"/>,
        /// this method does not return one sample sample less.
        /// </summary>
        /// <param name="StartTime">Start of the time range.</param>
        /// <param name="EndTime">End of the time range.</param>
        /// <param name="startEntry">Optional index table entry.</param>
        /// <returns>Collection of samples within the specified time range.</returns>
        public IEnumerable<TcIoTCsvStreamSample> GetCsvStreamSamples(long StartTime, long EndTime, IndexTableEntry startEntry)
        {
            return TrimSamples(GetCsvStreamSamples(startEntry), StartTime, EndTime);
        }

        /// <summary>
        /// Returns all samples within a certain time range. In contrast to <see cref="TcIoTCsvStream.TrimSamples(System.Collections.Generic.IEnumerable{TcIoTCsvStreamSample}, long,long)"/>,
        /// this method does return one sample sample less.
        /// </summary>
        /// <param name="StartTime">Start of the time range.</param>
        /// <param name="EndTime">End of the time range.</param>
        /// <param name="DownSamplingFactor">Down-Sampling factor</param>
        /// <returns>Collection of samples within the specified time range.</returns>
        public IEnumerable<TcIoTCsvStreamSample> GetCsvStreamSamples(long StartTime, long EndTime, uint DownSamplingFactor)
        {
            // Keeps the 1st, (n+1)th, (2n+1)th sample and so on of the trimmed range; with a
            // factor of 3 the kept indices are 0, 3, 6. A factor of 0 throws DivideByZeroException
            // once enumerated.
            return GetCsvStreamSamples(StartTime, EndTime).Where((x, i) => i % DownSamplingFactor == 0);
        }

        /// <summary>
        /// Returns all samples within a certain time range. In contrast to <see cref="TcIoTCsvStream.TrimSamples(System.Collections.Generic.IEnumerable{TcIoTCsvStreamSample}, long,long)"/>,
        /// this method does return one sample sample less.
        /// </summary>
        /// <param name="DownSamplingFactor">Down-Sampling factor</param>
        /// <returns>Collection of samples within the specified time range.</returns>
        public IEnumerable<TcIoTCsvStreamSample> GetCsvStreamSamples(uint DownSamplingFactor)
        {
            return GetCsvStreamSamples().Where((x, i) => i % DownSamplingFactor == 0);
        }

        /// <summary>
        /// Returns all samples within a certain time range. In contrast to <see cref="TcIoTCsvStream.TrimSamples(IEnumerable{TcIoTCsvStreamSample}, long, long)"/>,
        /// this method does not return one sample sample less.
        /// </summary>
        /// <param name="StartTime">Start of the time range.</param>
        /// <param name="EndTime">End of the time range.</param>
        /// <returns>Collection of samples within the specified time range.</returns>
        public IEnumerable<TcIoTCsvStreamSample> GetCsvStreamSamples(long StartTime, long EndTime)
        {
            return TrimSamples(GetCsvStreamSamples(null), StartTime, EndTime);
        }

        /// <summary>
        /// Returns a new IEnumerable one of the given data, which is trimmed to the given start and end time.
        /// For time ranges, starting after the first or before the last sample, the closest preceding or the following
        /// sample is included to cover the ranges.
        /// </summary>
        /// <param name="Samples">IEnumerable containing the sample data</param>
        /// <param name="StartTime">Time stamp for the first sample.</param>
        /// <param name="EndTime">Time stamp for the last sample.</param>
        /// <returns>IEnumerable with the sample in the specified time range.</returns>
        public IEnumerable<TcIoTCsvStreamSample> TrimSamples(IEnumerable<TcIoTCsvStreamSample> Samples, long StartTime, long EndTime)
        {
            // A known cycle time lets each sample be judged alone. Without it, one sample of
            // look-back is kept so the neighbours just outside the range are still returned.
            if (this.Header.CycleTime != 0)
            {
                return _TrimSamples(Samples, StartTime, EndTime, (uint)this.Header.CycleTime);
            }
            else
            {
                return _TrimSamples(Samples, StartTime, EndTime);
            }
        }

        private IEnumerable<TcIoTCsvStreamSample> _TrimSamples(IEnumerable<TcIoTCsvStreamSample> Samples, long StartTime, long EndTime)
        {
            TcIoTCsvStreamSample? returnValue = null;
            foreach (var sample in Samples)
            {
                // Yields the sample held from the previous pass, so the last sample at or before
                // StartTime is included, but nothing earlier.
                if (returnValue != null && sample.Timestamp > StartTime)
                {
                    yield return returnValue;
                }

                returnValue = sample;
                // The first sample at or past EndTime ends the loop and is still yielded below, so
                // the range is closed on the far side too.
                if (returnValue.Timestamp >= EndTime)
                {
                    break;
                }
            }

            if (returnValue != null)
            {
                yield return returnValue;
            }
        }

        private IEnumerable<TcIoTCsvStreamSample> _TrimSamples(IEnumerable<TcIoTCsvStreamSample> Samples, long StartTime, long EndTime, uint CycleTime)
        {
            foreach (var sample in Samples)
            {
                // Allows one cycle of slack at each end. With a cycle of 10 and a range of 100 to
                // 200, a sample at 91 is kept and one at 210 stops the scan.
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

        /// <summary>
        /// Returns all samples as <see cref="IEnumerable{TcIoTCsvStreamSample}"/> iterator.
        /// </summary>
        /// <returns>Csv stream samples.</returns>
        public IEnumerable<TcIoTCsvStreamSample> GetCsvStreamSamples()
        {
            return GetCsvStreamSamples(null);
        }

        private IEnumerable<TcIoTCsvStreamSample> GetCsvStreamSamples(IndexTableEntry? startEntry)
        {
            if (this.StreamData != null)
            {
                // Reset file pos
                InitSampleStreaming();

                this.StreamData.Seek(0, SeekOrigin.Begin);
                // leaveOpen keeps StreamData usable after this reader is disposed; the iterator
                // disposes it when enumeration ends or stops early.
                using var reader = new StreamReader(StreamData, this.Header.FileEncoding, false, -1, leaveOpen: true);

                if (startEntry == null)
                {
                    // Skip header lines
                    for (int i = 0; i < this.Header.HeadLines; i++)
                    {
                        reader.ReadLine();
                    }
                }
                else
                {
                    // Go to block specific position
                    reader.BaseStream.Seek(startEntry.Position, SeekOrigin.Begin);
                }

                TcIoTCsvStreamSample? returnSample;
                do
                {
                    returnSample = ReadSample(reader);
                    if (returnSample != null)
                    {
                        yield return returnSample;
                    }
                }
                while (returnSample != null);
            }
        }

        /// <summary>
        /// Parses the samples in the file, using index information from a block index
        /// to speed up the search.
        /// </summary>
        /// <param name="startTime">Start time in the time range.</param>
        /// <param name="endTime">End time in the time range.</param>
        /// <param name="indicees">Block index information.</param>
        /// <param name="DownSampledSampleTime">Down-sampled sample time.</param>
        /// <returns>Collection of CSV stream samples.</returns>
        public IEnumerable<TcIoTCsvStreamSample> GetIndexedSamples(long startTime, long endTime, IndexTable indicees, long DownSampledSampleTime)
        {
            if (this.StreamData == null)
            {
                return Enumerable.Empty<TcIoTCsvStreamSample>();
            }

            return _GetIndexedSamples(startTime, endTime, indicees, DownSampledSampleTime);
        }

        private IEnumerable<TcIoTCsvStreamSample> _GetIndexedSamples(long startTime, long endTime, IndexTable indicees, long DownSampledSampleTime)
        {
            // Reset file pos
            InitSampleStreaming();

            // leaveOpen keeps StreamData usable after this reader is disposed.
            using var reader = new StreamReader(this.StreamData, Header.FileEncoding, true, -1, leaveOpen: true);

            var streamLength = this.StreamData.Length;
            foreach (var s in _GetIndexedSamples(reader, streamLength, startTime, endTime, indicees, DownSampledSampleTime))
            {
                if (s == null)
                {
                    break;
                }

                // Lines whose timestamp failed to parse keep Timestamp 0 and are dropped here.
                if (s.Timestamp > 0)
                {
                    yield return s;
                }
            }
        }

        private IEnumerable<TcIoTCsvStreamSample> _GetIndexedSamples(StreamReader reader, long StreamLength, long startTime, long endTime, IndexTable indicees, long DownSampledSampleTime)
        {
            if (TryReadSample(reader, out var currentSample))
            {
                long nextTimeStamp;

                // When the first sample is already inside the range, it is returned and the next
                // target is one down-sampled step later. Otherwise the target is the range start.
                if (currentSample.Timestamp >= startTime)
                {
                    nextTimeStamp = currentSample.Timestamp + DownSampledSampleTime;
                    yield return currentSample;
                }
                else
                {
                    nextTimeStamp = startTime;
                }

                var nextEntry = 0;
                // indicees must hold at least one entry; an empty table throws here.
                var nextEntryTime = indicees[0].Timestamp;
                var nextPosition = reader.BaseStream.Position;

                while (!reader.EndOfStream && nextTimeStamp <= endTime)
                {
                    // A StreamReader buffers ahead, so BaseStream.Position runs ahead of the line
                    // just read. The check compares against where the stream stood after the last
                    // yielded sample.
                    if (nextPosition != reader.BaseStream.Position)
                    {
                        // Go back to old good position.
                        // Might have happened due to some irregularities in the data file.
                        StreamData.Seek(nextPosition, SeekOrigin.Begin);
                    }

                    // Need to search new index entry?
#pragma warning disable SA1129
                    if (nextEntryTime <= nextTimeStamp && nextEntry < indicees.Count)
                    {
                        // Search the most recent index entry, before the current time stamp
                        for (int i = nextEntry + 1; i < indicees.Count; i++)
                        {
                            // Entries must be in ascending timestamp order for this early break to
                            // find the last entry at or before the target.
                            if (indicees[i].Timestamp > nextTimeStamp)
                            {
                                break;
                            }

                            nextEntry = i;
                            nextEntryTime = indicees[i].Timestamp;
                        }

                        // The reader buffer is discarded after seeking StreamData, so reading
                        // continues at the new position.
                        var entry = indicees[nextEntry];

                        // Seek Position of previous entry.
                        StreamData.Seek(entry.Position, SeekOrigin.Begin);
                        reader.DiscardBufferedData();

                        // Read first sample, this one must be before the sample we are looking for,
                        // due to the logic for finding the right index.
                        if (TryReadSample(reader, out var entrySample))
                        {
                            currentSample = entrySample;
                            nextEntry += 1;

                            // Fix next index position.
                            if (nextEntry < indicees.Count)
                            {
                                nextEntryTime = indicees[nextEntry].Timestamp;
                            }
                        }
                    }
#pragma warning restore SA1129

                    // Try read samples until we are going to pass nextSampleStart.
                    // A failed read keeps the previous sample.
                    while (nextTimeStamp > currentSample.Timestamp && !reader.EndOfStream)
                    {
                        if (TryReadSample(reader, out var nextSample))
                        {
                            currentSample = nextSample;
                        }
                    }

                    // Each target yields at most one sample, the first at or after it. For
                    // example, a step of 100 from a start of 1000 takes the first samples at or
                    // after 1000, 1100, 1200 and so on.
                    if (nextTimeStamp <= currentSample.Timestamp)
                    {
                        nextPosition = reader.BaseStream.Position;
                        yield return currentSample;
                        // A step of 0 or less never moves the target forward past endTime, so the
                        // loop only ends at the end of the stream.
                        nextTimeStamp += DownSampledSampleTime;
                    }
                }
            }
        }

        private bool TryReadSample(StreamReader reader, out TcIoTCsvStreamSample? sample)
        {
            sample = null;
            try
            {
                sample = ReadSample(reader);
                return sample != null;
            }
            catch (Exception)
            {
            }

            return false;
        }

        private TcIoTCsvStreamSample? ReadSample(StreamReader reader)
        {
            var line = reader.ReadLine();
            if (line == null)
            {
                return null;
            }

            return new TcIoTCsvStreamSample(line, Header);
        }

        private void InitSampleStreaming()
        {
            this.StreamData.Seek(0, SeekOrigin.Begin);
            // Each call replaces the header and rereads it from the start of the stream.
            if (Header != null)
            {
                Header.Dispose();
            }

            Header = new TcIoTCsvStreamHeader(this.StreamData);
        }

        private void ParseCsvData(bool readOnlyHeader, int sampleCount)
        {
            // An empty stream leaves Header null, so later calls that read Header.CycleTime or the
            // encoding will throw.
            if (StreamData.Length == 0)
            {
                return;
            }

            this.ClearSamples();
            if (readOnlyHeader)
            {
                InitSampleStreaming();
                return;
            }

            if (sampleCount < 0)
            {
                this._StreamSamples.AddRange(GetCsvStreamSamples());
                return;
            }

            this._StreamSamples.AddRange(GetCsvStreamSamples().Take(sampleCount));
        }

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        /// <param name="disposing"><c>True</c> for disposing, <c>false</c> for finalizing.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    if (this.dataReader != null)
                    {
                        this.dataReader.Dispose();
                        this.dataReader = null;
                    }
                }

                this.disposedValue = true;
            }
        }

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
