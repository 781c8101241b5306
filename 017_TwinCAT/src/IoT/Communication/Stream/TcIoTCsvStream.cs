using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using TwinCAT.IoT.Communication.DataBase;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// TcIoTCsvStream is an implementation of reading TwinCAT-IoT CSV data formatted streams in form of <see cref="FileStream"/>s and 
    /// <see cref="MemoryStream">MemoryStreams</see>
    /// </summary>
    public class TcIoTCsvStream : IDisposable
    {
        #region FIELDS:
        private StreamReader dataReader = null;
        private object objSamples = new object();
        #endregion

        #region PROPERTIES:
        internal System.IO.Stream StreamData { get; set; }

        protected List<TcIoTCsvStreamSample> _Samples = new List<TcIoTCsvStreamSample>();
        /// <summary>
        /// Every read and write of the sample list takes objSamples, but the lock only covers
        /// swapping the reference; callers such as ClearSamples then use the returned list outside
        /// the lock.
        /// </summary>
        protected List<TcIoTCsvStreamSample> _StreamSamples { get { lock (objSamples) return _Samples; } set { lock (objSamples) _Samples = value; } }

        public TcIoTCsvStreamHeader Header { get; private set; }
        /// <summary>
        /// Returns 0, not -1 as ReadStartTimeStamp does, when no samples are loaded, so an empty
        /// buffer and an empty stream can be told apart.
        /// </summary>
        public long StartTimestamp { get { return _StreamSamples.FirstOrDefault() is TcIoTCsvStreamSample sample ? sample.Timestamp : 0; } }
        public long EndTimestamp { get { return _StreamSamples.LastOrDefault() is TcIoTCsvStreamSample sample ? sample.Timestamp : 0; } }
        public long DataLength { get { return StreamData == null ? 0 : StreamData.Length; } }
        #endregion

        #region CTOR:

        /// <summary>
        /// TcIoTCsvStream constructor
        /// </summary>
        /// <param name="data"></param>
        /// <param name="readOnlyHeader"></param>
        public TcIoTCsvStream(System.IO.Stream data, bool readOnlyHeader)
        {
            StreamData = data;
            // A sample count of -1 means all samples are loaded unless readOnlyHeader is set.
            ParseCsvData(readOnlyHeader, -1);
        }
        #endregion

        #region METHODS:

        public void ClearSamples()
        {
            _StreamSamples.Clear();
        }

        /// <summary>
        /// Reads the last sample in the data stream to determine the end timestamp of the TcIoT CSV Data stream
        /// </summary>
        /// <returns></returns>
        public long ReadEndTimeStamp()
        {
            // Enumerates the whole stream to reach the last line, so the cost grows with file
            // size; -1 means the stream holds no data samples.
            return GetCsvStreamSamples().LastOrDefault() is TcIoTCsvStreamSample sample ? sample.Timestamp : -1;
        }

        /// <summary>
        /// Reads the first sample in the data stream to determine the start timestamp of the TcIoT CSV Data stream
        /// </summary>
        /// <returns></returns>
        public long ReadStartTimeStamp()
        {
            return GetCsvStreamSamples().FirstOrDefault() is TcIoTCsvStreamSample sample ? sample.Timestamp : -1;
        }

        /// <summary>
        /// Reads samples from the data stream
        /// </summary>
        /// <param name="sampleCount">(Optional) sample count, to be read from the data stream, defaults to all samples read in case this is set to less than 0.</param>
        public void ReadStreamSamples(int sampleCount = -1)
        {
            ParseCsvData(false, sampleCount);
        }

        /// <summary>
        /// Read the last sample from the data stream
        /// </summary>
        public void ReadStreamLastSample()
        {
            // Throws InvalidOperationException when the stream has no samples, because Last is
            // used rather than LastOrDefault.
            _StreamSamples.Add(GetCsvStreamSamples().Last());
        }

        /// <summary>
        /// Method to read TcIoT CSV Samples from the TcIoTCsvStream according to a specific time range, starting at an index entry.
        /// </summary>
        /// <param name="StartTime">Starttime of the first read sample</param>
        /// <param name="EndTime">EndTime of the last read time</param>
        /// <param name="startEntry">The starting index entry</param>
        public IEnumerable<TcIoTCsvStreamSample> GetCsvStreamSamples(long StartTime, long EndTime, IndexTableEntry startEntry) 
            => TrimSamples(GetCsvStreamSamples(startEntry), StartTime, EndTime);

        /// <summary>
        /// Method to read TcIoT CSV Samples from the TcIoTCsvStream according to a specific time range and downsampling factor.
        /// </summary>
        /// <param name="StartTime">Starttime of the first read sample</param>
        /// <param name="EndTime">EndTime of the last read time</param>
        /// <param name="DownSamplingFactor">Factor used for down sampling</param>
        public IEnumerable<TcIoTCsvStreamSample> GetCsvStreamSamples(long StartTime, long EndTime, uint DownSamplingFactor) 
            => GetCsvStreamSamples(StartTime, EndTime).Where((x, i) => i % DownSamplingFactor == 0);

        /// <summary>
        /// Method to read TcIoT CSV Samples from the TcIoTCsvStream according to a downsampling factor.
        /// </summary>
        /// <param name="DownSamplingFactor">Factor used for down sampling</param>
        public IEnumerable<TcIoTCsvStreamSample> GetCsvStreamSamples(uint DownSamplingFactor) 
            => GetCsvStreamSamples().Where((x, i) => i % DownSamplingFactor == 0);

        /// <summary>
        /// Method to read TcIoT CSV Samples from the TcIoTCsvStream according to a specific time range.
        /// </summary>
        /// <param name="StartTime">Starttime of the first read sample</param>
        /// <param name="EndTime">EndTime of the last read time</param>
        public IEnumerable<TcIoTCsvStreamSample> GetCsvStreamSamples(long StartTime, long EndTime) 
            => TrimSamples(GetCsvStreamSamples(null), StartTime, EndTime);

        /// <summary>
        /// Method to trim samples according to their start and end times
        /// </summary>
        /// <param name="Samples">Samples to be trimmed</param>
        /// <param name="StartTime">Starttime of the first read sample</param>
        /// <param name="EndTime">EndTime of the last read time</param>
        public IEnumerable<TcIoTCsvStreamSample> TrimSamples(IEnumerable<TcIoTCsvStreamSample> Samples, long StartTime, long EndTime) 
            => Header.CycleTime != 0 ? _TrimSamples(Samples, StartTime, EndTime, (uint)Header.CycleTime) : _TrimSamples(Samples, StartTime, EndTime);

        /// <summary>
        /// Yields the last sample at or before StartTime and stops after the first sample at or
        /// after EndTime, so the range is bracketed by one sample on each side. For samples at 10,
        /// 20, 30, 40 and a range of 25 to 35, the samples 20, 30 and 40 are returned.
        /// </summary>
        private IEnumerable<TcIoTCsvStreamSample> _TrimSamples(IEnumerable<TcIoTCsvStreamSample> Samples, long StartTime, long EndTime)
        {
            TcIoTCsvStreamSample lastSample = null;
            foreach (var sample in Samples)
            {
                // A sample is only emitted once its successor proves it lies past StartTime or is
                // the last one before it.
                if (lastSample != null && sample.Timestamp > StartTime)
                    yield return lastSample;
                lastSample = sample;
                if(lastSample.Timestamp >= EndTime)
                    break;
            }
            // Emits the final held sample even when every sample is before StartTime, so a
            // non-empty input never gives an empty result.
            if(lastSample != null)
                yield return lastSample;
        }

        /// <summary>
        /// With a cycle time of 5 and a range of 100 to 200, samples from 96 up to 204 are kept:
        /// stop once Timestamp - 5 &gt;= 200 and keep once Timestamp + 5 &gt; 100.
        /// </summary>
        private IEnumerable<TcIoTCsvStreamSample> _TrimSamples(IEnumerable<TcIoTCsvStreamSample> Samples, long StartTime, long EndTime, uint CycleTime)
        {
            foreach (var sample in Samples)
            {
                if(sample.Timestamp - CycleTime >= EndTime)
                    break;
                if (sample.Timestamp + CycleTime > StartTime)
                    yield return sample;
            }
        }

        /// <summary>
        /// Method to read TcIoT CSV Samples from the TcIoTCsvStream
        /// </summary>
        public IEnumerable<TcIoTCsvStreamSample> GetCsvStreamSamples()
            => GetCsvStreamSamples(null);

        /// <summary>
        /// Method to read TcIoT CSV Samples from the TcIoTCsvStream
        /// </summary>
        /// <param name="startEntry">The starting index entry</param>
        private IEnumerable<TcIoTCsvStreamSample> GetCsvStreamSamples(IndexTableEntry startEntry)
        {
            if (StreamData != null)
            {
                // Re-reads the header on every enumeration, so Header reflects the current stream
                // content and seeks back to position 0.
                InitSampleStreaming();
                StreamData.Seek(0, SeekOrigin.Begin);
                // leaveOpen is true so disposing this reader does not close StreamData; the buffer
                // size of -1 selects the default.
                using (var reader = new StreamReader(StreamData, Header.FileEncoding, false, -1, true))
                {
                    if (startEntry == null)
                    {
                        for (int i = 0; i < Header.HeadLines; i++)
                            reader.ReadLine();
                    }
                    else
                    {
                        // Seeking the base stream works here only because the reader has not
                        // buffered anything yet; a seek after reading would leave stale buffered
                        // data.
                        reader.BaseStream.Seek(startEntry.Position, SeekOrigin.Begin);
                    }
                    TcIoTCsvStreamSample returnSample;
                    // Ends at the first null line; a line that fails to parse still gives a
                    // sample, with Timestamp 0 when the time column is unreadable.
                    do
                    {
                        returnSample = ReadSample(reader);
                        if(returnSample != null)
                            yield return returnSample;
                    } while (returnSample != null);
                }
            }
        }

        public IEnumerable<TcIoTCsvStreamSample> GetIndexedSamples(long startTime, long endTime, IndexTable indicees, long DownSampledSampleTime)
        {
            if (StreamData == null)
                return Enumerable.Empty<TcIoTCsvStreamSample>();

            return _GetIndexedSamples(startTime, endTime, indicees, DownSampledSampleTime);
        }

        private IEnumerable<TcIoTCsvStreamSample> _GetIndexedSamples(long startTime, long endTime, IndexTable indicees, long DownSampledSampleTime)
        {
            InitSampleStreaming();
            using (var reader = new StreamReader(StreamData, Header.FileEncoding, true, -1, true))
            {
                long StreamLength = StreamData.Length;
                foreach (var sample in _GetIndexedSamples(reader, StreamLength, startTime, endTime, indicees, DownSampledSampleTime))
                {
                    if (sample == null)
                        break;

                    // Samples whose timestamp could not be parsed carry 0 and are dropped here.
                    if(sample.Timestamp > 0)
                        yield return sample;
                }
            }
        }

        /// <summary>
        /// Walks forward in steps of DownSampledSampleTime, yielding the first sample at or after
        /// each target time. The index table lets it skip ahead to the last entry not later than
        /// the target instead of reading every line. For targets 0, 10, 20 and samples every 3, the
        /// samples at 0, 12 and 21 are returned.
        /// </summary>
        private IEnumerable<TcIoTCsvStreamSample> _GetIndexedSamples(StreamReader reader, long StreamLength, long startTime, long endTime, IndexTable indicees, long DownSampledSampleTime)
        {
            if (TryReadSample(reader, out TcIoTCsvStreamSample currentSample))
            {
                long nextTimeStamp;
                if (currentSample.Timestamp >= startTime)
                {
                    yield return currentSample;
                    nextTimeStamp = currentSample.Timestamp + DownSampledSampleTime;
                }
                else
                {
                    nextTimeStamp = startTime;
                }

                int nextEntry = 0;
                // Requires indicees to hold at least one entry; an empty table throws here.
                long nextEntryTime = indicees[0].Timestamp;
                long nextPosition = reader.BaseStream.Position;

                //Read all samples until stream end is reached
                while ((reader.BaseStream.Position < StreamLength || !reader.EndOfStream) && (nextTimeStamp <= endTime))
                {
                    if (nextPosition != reader.BaseStream.Position)
                    {
                        StreamData.Seek(nextPosition, SeekOrigin.Begin);
                    }

                    // Jumps only when the next index entry is not later than the target, choosing
                    // the latest such entry so the linear scan after it is as short as possible.
                    if (nextEntryTime <= nextTimeStamp && nextEntry < indicees.Count)
                    {
                        for (int i = nextEntry + 1; i < indicees.Count; i++)
                        {
                            if (indicees[i].Timestamp > nextTimeStamp)
                                break;
                            nextEntry = i;
                            nextEntryTime = indicees[i].Timestamp;
                        }

                        IndexTableEntry indexEntry = indicees[nextEntry];
                        StreamData.Seek(indexEntry.Position, SeekOrigin.Begin);
                        reader.DiscardBufferedData();

                        // After the jump the following entry becomes the next candidate; once the
                        // table is exhausted, no further jumps are made.
                        if (TryReadSample(reader, out TcIoTCsvStreamSample entrySample))
                            currentSample = entrySample;
                        if (++nextEntry < indicees.Count)
                            nextEntryTime = indicees[nextEntry].Timestamp;
                    }

                    // A failed read keeps the previous sample, so unreadable lines are skipped.
                    while (nextTimeStamp > currentSample.Timestamp && (reader.BaseStream.Position < StreamLength || !reader.EndOfStream))
                    {
                        if (TryReadSample(reader, out TcIoTCsvStreamSample nextSample))
                            currentSample = nextSample;
                    }

                    if (nextTimeStamp <= currentSample.Timestamp)
                    {
                        // The position is saved before yielding so that a seek done while the
                        // caller runs can be restored at the top of the loop.
                        nextPosition = reader.BaseStream.Position;
                        yield return currentSample;
                        // A DownSampledSampleTime of 0 or less never advances the target past
                        // endTime, so the loop only ends at the end of the stream.
                        nextTimeStamp += DownSampledSampleTime;
                    }
                }
            }
        }

        /// <summary>
        /// Tries to read a sample from the underlying csv data stream.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="sample"></param>
        /// <returns></returns>
        private bool TryReadSample(StreamReader reader, out TcIoTCsvStreamSample sample)
        {
            sample = null;
            try
            {
                // Any parse error is swallowed and reported as false, with sample left null.
                sample = ReadSample(reader);
                return sample != null;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Reads a sample from the underlying csv data stream.
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        private TcIoTCsvStreamSample ReadSample(StreamReader reader)
        {
            string line = reader.ReadLine();
            return line == null ? null : new TcIoTCsvStreamSample(line, Header);
        }

        /// <summary>
        /// Initializes the sample streaming
        /// </summary>
        private void InitSampleStreaming()
        {
            StreamData.Seek(0, SeekOrigin.Begin);
            // The previous header is replaced rather than reused, so its settings never outlive a
            // change in the stream.
            Header?.Dispose();
            Header = new TcIoTCsvStreamHeader(StreamData);
        }

        /// <summary>
        /// Parses the TcIoT CSV Sample data stream
        /// </summary>
        /// <param name="readOnlyHeader">read only header data flag</param>
        /// <param name="sampleCount">sample count <see cref="ReadStreamSamples(int)"/></param>
        private void ParseCsvData(bool readOnlyHeader, int sampleCount)
        {
            // An empty stream leaves Header null, so any later method that reads Header throws.
            if (StreamData.Length == 0)
                return;

            ClearSamples();

            if (readOnlyHeader)
            {
                InitSampleStreaming();
                return;
            }
            else if (sampleCount < 0)
                _StreamSamples.AddRange(GetCsvStreamSamples());
            else
                _StreamSamples.AddRange(GetCsvStreamSamples().Take(sampleCount));
        }
        #endregion

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Only dataReader is released; StreamData belongs to the caller and is never closed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (dataReader != null)
                    {
                        dataReader.Dispose();
                        dataReader = null;
                    }
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
