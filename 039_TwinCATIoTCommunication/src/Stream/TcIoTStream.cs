/*
 * Abstract base for a collection of samples ordered by time and backed by a raw data stream.
 * Start, end and cycle time come from the first, second and last samples. Timestamp lookups use a
 * binary search with a timestamp comparer, so the list must be sorted by ascending timestamp.
 * Values are read either through samples or by seeking directly in StreamData. Dispose clears the
 * samples and releases the stream only on its first call.
 */
using System.Collections;

namespace TwinCAT.IoT.Communication.Stream
{
    public abstract class TcIoTStream : IDisposable
    {
        /// <summary>
        /// Orders samples by Timestamp for the binary search in GetSample(long).
        /// </summary>
        private readonly TcIotStreamSampleComparer streamSampleComparer = new();
        private readonly object objSamples = new();
        /// <summary>
        /// Subclasses can use this field directly, bypassing the lock taken by _StreamSamples.
        /// </summary>
        protected List<TcIoTStreamSample> _Samples = new();
        private bool disposedValue;

        protected List<TcIoTStreamSample> _StreamSamples
        {
            // The lock covers only reading or replacing the reference; work done on the returned
            // list runs outside it.
            get
            {
                lock (objSamples)
                {
                    return _Samples;
                }
            }
            set 
            { 
                lock (objSamples) 
                { 
                    _Samples = value; 
                }
            }
        }

        /// <summary>
        /// All samples.
        /// This is not a list ToList can be used. Also containing List extensions are working.
        /// </summary>
        public virtual IEnumerable<TcIoTStreamSample> StreamSamples
        {
            get
            {
                // The list is fetched once when enumeration starts, and changing it while a caller
                // iterates makes the List enumerator throw.
                foreach (TcIoTStreamSample sample in _StreamSamples)
                {
                    yield return sample;
                }
            }
        }

        /// <summary>
        /// start timestamp (.NET Tickformat)
        /// </summary>
        public virtual long StartTimestamp
        {
            get
            {
                // An empty stream reports 0.
                long value = 0;
                if (_StreamSamples.Count > 0)
                {
                    value = _StreamSamples[0].Timestamp;
                }
                return value;
            }
        }

        /// <summary>
        /// Resulting from start, end and cycletime. If start and end and 9999/0 it could resut otherwise to 1-31.12.9999
        /// if cycletime is not matching. Thats why at EndTimestamp cycle health status is checked and corrected if possible
        /// </summary>
        public virtual long EndTimestamp
        {
            get
            {
                long value = 0;
                if (_StreamSamples.Count > 0)
                {
                    // Walks back from the last sample past timestamps that are negative or outside
                    // 130000000000000000 to 180000000000000000, stopping at index 0. Example: for
                    // samples [T0, T1, 0] the index goes from 2 to 1 and T1 is returned. If every
                    // sample is out of range, the first timestamp is returned unchecked.
                    if (CycleTimeError)
                    {
                        int index = _StreamSamples.Count - 1;
                        while ((_StreamSamples[index].Timestamp < 0 || (_StreamSamples[index].Timestamp < 130000000000000000L) || _StreamSamples[index].Timestamp > 180000000000000000L) 
                            && index > 0)
                        {
                            index--;
                        }
                        value = _StreamSamples[index].Timestamp;
                    }
                    else
                    {
                        value = _StreamSamples[^1].Timestamp;
                    }
                }
                return value; //use last timestamp for endtime -> correct output
            }
        }

        /// <summary>
        /// Cycle time of the stream
        /// </summary>
        public virtual long CycleTime
        {
            get
            {
                // Only the first two samples are used. Example: timestamps 1000 and 11000 give
                // 10000, whatever the spacing of later samples.
                if (_StreamSamples.Count > 1)
                {
                    return _StreamSamples[1].Timestamp - _StreamSamples[0].Timestamp;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Stream Sample count
        /// </summary>
        public virtual int SampleCount => _StreamSamples.Count;

        /// <summary>
        /// Bytes of Measurement Stream
        /// </summary>
        public virtual long DataLength => StreamData.Length;

        /// <summary>
        /// These flags are set only inside the assembly, and CycleTimeError changes how
        /// EndTimestamp is chosen.
        /// </summary>
        public virtual bool CycleTimeError { get; internal set; }
        public virtual bool SampleDataSizeError { get; internal set; }
        public virtual bool SampleDataStructureError { get; internal set; }

        internal virtual System.IO.Stream StreamData { get; set; } = null!;

        /// <summary>
        /// Get sample at index
        /// </summary>
        /// <param name="index"></param>
        /// <returns>
        /// returns TcBinaryStreamSample (has all members of TcBinaryStreamSample) or TcMultipleDataEntriesPerSample
        /// (has all members of TcBinaryStreamSample and additional array of entries(symbol info(db, thread, symbolpath), stream data, datatype, mappingname))
        /// </returns>
        public virtual TcIoTStreamSample? GetSample(int index)
        {
            // Indexes at or past Count give null.
            if (index < _StreamSamples.Count)
            {
                return _StreamSamples[index];
            }
            else
            {
                return null;
            }
        }

        public virtual TcIoTStreamSample? GetSample(long timestamp)
        {
            // The search sample carries only a timestamp, so a hit needs an exact match.
            // BinarySearch returns a negative value when nothing matches, which yields null. If
            // timestamps repeat, any matching index may be found.
            TcIotSearchStreamSample searchSample = new(timestamp);
            int index = _StreamSamples.BinarySearch(searchSample, streamSampleComparer);
            if (index >= 0)
            {
                return GetSample(index);
            }
            else
            {
                return null;
            }
        }
        public virtual int GetIndexOfSample(TcIoTStreamSample sample)
        {
            // A disposed stream has a null list, so this guards against that and against an empty
            // list.
            if (_StreamSamples != null && _StreamSamples.Count > 0)
            {
                return _StreamSamples.IndexOf(sample);
            }
            else
            {
                return -1;
            }
        }
        public virtual TcIoTStreamSample? LastSample 
        {
            get 
            {
                if (_StreamSamples != null && _StreamSamples.Count > 0)
                {
                    return _StreamSamples.Last();
                }
                else
                {
                    return null;
                }
            }
        }

        public virtual byte[]? GetValue(long timestamp, uint offset, int length)
        {
            // All GetValue overloads return null or default when no sample has exactly this
            // timestamp. For value types the default, such as 0, cannot be told apart from a real
            // value.
            TcIoTStreamSample? sample = GetSample(timestamp);
            return sample == null ? null : sample.GetValue(offset, length);
        }

        public virtual byte[]? GetValue(long timestamp, TcIoTSymbol sym)
        {
            TcIoTStreamSample? sample = GetSample(timestamp);
            return sample == null ? null : sample.GetValue(sym);
        }

        public virtual T? GetValue<T>(long timestamp, TcIoTSymbol sym)
        {
            TcIoTStreamSample? sample = GetSample(timestamp);
            return sample == null ? default : sample.GetValue<T>(sym);
        }

        public virtual T? GetValue<T>(long timestamp, uint offset, int length)
        {
            TcIoTStreamSample? sample = GetSample(timestamp);
            return sample == null ? default : sample.GetValue<T>(offset, length);
        }

        public virtual byte[] Read(long offset, int length)
        {
            // Seeks to an absolute offset, which moves StreamData's position. Stream.Read may fill
            // fewer bytes than requested, and any unread tail of the buffer stays zero.
            byte[] buffer = new byte[length];
            StreamData.Seek(offset, SeekOrigin.Begin);
            StreamData.Read(buffer, 0, length);
            return buffer;
        }

        /// <summary>
        /// A copy of the stream with its own data.
        /// </summary>
        public abstract TcIoTStream Copy();

        public virtual void ClearSamples()
        {
            // Empties the list in place, so anyone holding the same list reference sees it empty.
            _StreamSamples.Clear();
        }

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue turns later calls into no-ops.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Samples are cleared before the reference is nulled. Afterwards, members that
                    // touch _StreamSamples.Count or StreamData throw a NullReferenceException.
                    ClearSamples();
                    _StreamSamples = null!;

                    if (StreamData != null)
                    {
                        StreamData.Close();
                        StreamData.Dispose();
                    }
                    StreamData = null!;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }
    }

    public class TcIotStreamSampleComparer : IComparer<TcIoTStreamSample>
    {
        /// <summary>
        /// Null samples sort before any non-null sample, and two nulls are equal. Otherwise the
        /// order is by Timestamp alone.
        /// </summary>
        public int Compare(TcIoTStreamSample? x, TcIoTStreamSample? y)
        {
            if (x == null)
            {
                if (y == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else if (y == null)
            {
                return 1;
            }
            return x.Timestamp.CompareTo(y.Timestamp);
        }
    }
}
