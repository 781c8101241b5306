using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.Helper;

namespace TwinCAT.IoT.Communication.Stream
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// 
    /// </summary>
    public class TcIoTBinaryStreamWriter : ITcIotBinaryStreamWriter, IDisposable
    {
        /// <summary>
        /// 
        /// </summary>
        private protected List<ITcIoTWriteSample> _SampleList = new List<ITcIoTWriteSample>();


        /// <summary>
        /// 
        /// </summary>
        public int SampleCount
        {
            get
            {
                return this._SampleList.Count;
            }
        }

        /// <summary>
        /// Gets the total number of bytes required to store this stream content
        /// </summary>
        public long TotalDataSize { get; protected set; }

        /// <summary>
        /// Gets the timestamp of the first sample in this stream
        /// </summary>
        public long FirstTimestamp { get; protected set; }

        /// <summary>
        /// Gets the timestamp of the last sample in this stream
        /// </summary>
        public long LastTimestamp { get; protected set; }


        /// <summary>
        /// Get the avergae number of entries to write one sample.
        /// </summary>
        public virtual int AvgEntryCountPerSample
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public virtual void Write(TcIoTStreamSample sample)
        {
            // The sample is copied so that later changes by the caller do not affect the buffered
            // data.
            this._Write(sample.Copy());
        }

        /// <summary>
        /// 
        /// </summary>
        public virtual void Write(byte[] sampleRawBytes)
        {
            this._Write(new TcIoTBinaryStreamSample(sampleRawBytes));
        }

        /// <summary>
        /// 
        /// </summary>
        public virtual void Write(Int64 timestamp, Byte[] sampleData)
        {
            this._Write(new TcIoTBinaryStreamSample(timestamp, sampleData));
        }


        /// <summary>
        /// 
        /// </summary>
        protected virtual void _Write(TcIoTStreamSample sample)
        {
            // The cast throws if the sample does not implement ITcIoTWriteSample.
            this._SampleList.Add(sample);
            this.TotalDataSize += sample.SampleDataSize;
            this.SetFirstLastTimeStamp(sample.Timestamp);
        }


        /// <summary>
        /// 
        /// </summary>
        protected virtual void SetFirstLastTimeStamp(Int64 timestamp)
        {
            this.LastTimestamp = timestamp;
            // Zero means "not set yet", so a genuine timestamp of 0 is overwritten by the next
            // timestamp.
            if (this.FirstTimestamp == 0)
            {
                this.FirstTimestamp = timestamp;
            }
        }


        /// <summary>
        /// Writes all samples in a buffer to a stream and returns the associated index table
        /// </summary>
        public virtual IndexTable Flush(System.IO.Stream Stream, TcIoTBinaryStreamHeader Header)
        {
            bool TimestampAsSampleHeader = Header.TimestampAsSampleHeader();
            bool DynamicSampleSize = Header.DynamicSampleSize();
            bool IsDCTime = Header.IsDcTime();

            foreach (ITcIoTWriteSample item in this._SampleList)
            {
                if (TimestampAsSampleHeader)
                {
                    Stream.WriteFileTimestampe(item.Timestamp, IsDCTime);
                }
                if (DynamicSampleSize)
                {
                    Stream.WriteDataSize(item);
                }
                item.Write(Stream);
            }
            this._SampleList.Clear();

            // This writer never creates index entries, so the table it returns is always empty.
            return new IndexTable();
        }


        /// <summary>
        /// 
        /// </summary>
        public virtual void Reset()
        {
            this.TotalDataSize = 0;
            this.LastTimestamp = 0;
            this.FirstTimestamp = 0;
        }


        /// <summary>
        /// 
        /// </summary>
        public virtual void Close()
        {
            try
            {
                // Any exception from clearing is swallowed, so Close and Dispose never throw here.
                this._SampleList.Clear();
            }
            catch { }
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// 
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.Close();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

    }
}
