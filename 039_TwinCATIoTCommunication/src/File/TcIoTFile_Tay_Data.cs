/*
 * Reads recorded binary stream files with the .tay extension through a read-only stream over a
 * shared FileStream. Opening always goes through ReadData(bool), which closes any previous file,
 * opens a new one and parses either only the header or the data. The other read methods load the
 * header on demand, then pull all samples, a given number, the first two or the last one.
 * ReadTimes combines these to find start, stop and cycle time and releases the file afterwards.
 * ReleaseData and Dispose clear the samples and drop the stream.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.Communication.Helper;

namespace TwinCAT.IoT.Communication.File
{
    public class TcIoTFile_Tay_Data : TcIoTFile_Data<TcIoTBinaryStream>
    {
        private TcIoTBinaryStream _Data;

        public TcIoTFile_Tay_Data(string path, bool onlyOnDisk = false, uint handle = 0)
            : base(path, handle, onlyOnDisk)
        {
            // The extension check ignores case, so "run.TAY" and "run.tay" are both accepted;
            // anything else throws.
            if (!path.ToUpper().EndsWith(".TAY"))
                throw new ArgumentException();
        }

        public override TcIoTBinaryStream Data => this._Data;

        #region Timing

        /// <summary>
        /// Timing values read 0 until a stream has been loaded.
        /// </summary>
        public override long StartTimestamp => Data == null ? 0 : Data.StartTimestamp;

        public override long EndTimestamp => Data == null ? 0 : Data.EndTimestamp;

        public override long CycleTime => Data != null ? Data.Header.CycleTime : 0;

        #endregion Timing

        /// <summary>
        /// With a stream already open, -1 reads every remaining sample; otherwise the file is
        /// reopened and parsed in full.
        /// </summary>
        public override void ReadData()
        {
            if (Data != null)
            {
                Data.ReadStreamSamples(-1);
                DataAvailable = true;
            }
            else
                ReadData(false);
        }

        public override void ReadData(int sampleCount)
        {
            if (Data == null)
                ReadData(true);

            if (Data != null)
                Data.ReadStreamSamples(sampleCount);
        }

        public override void ReadData(bool onlyHeader)
        {
            if (File != null)
            {
                try
                {
                    File.Close();
                    File.Dispose();
                }
                catch { }
            }
            try
            {
                // FileShare.ReadWrite lets the file be opened while another process still has it
                // open for writing; the buffer is 64 KiB.
                File = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, (int)(64.0 * 1024));
                _Data = new TcIoTBinaryStreamReadOnly(File, onlyHeader);
                DataAvailable = !onlyHeader;
            }
            catch (Exception)
            {
                // Any failure to open or parse leaves no stream loaded, so the Data == null checks
                // elsewhere treat the file as unreadable.
                ReleaseData();
            }
        }

        public override void Read2AndLast()
        {
            if (Data == null)
                ReadData(true);

            if (Data != null)
            {
                Data.ReadStreamSamples(2);
                Data.ReadStreamLastSample();
            }
        }

        public override void ReadData_Last()
        {
            if (Data == null)
                ReadData(true);

            if (Data != null)
                Data.ReadStreamLastSample();
        }

        public override void ReadHeader() => ReadData(true);

        public override async Task ReadHeaderAsync() => await Task.Run(ReadHeader).ConfigureAwait(false);

        public override void ReleaseData()
        {
            if (File != null)
            {
                try
                {
                    File.Close();
                    File.Dispose();
                }
                catch { }
            }

            if (Data != null)
            {
                _Data.ClearSamples();
                _Data.Dispose();
                _Data = null;

                DataAvailable = false;
            }
        }

        /// <summary>
        /// The finally block releases the file and samples on every path, so Data is null after
        /// this call.
        /// </summary>
        public override void ReadTimes(out long start, out long stop, out long cycle)
        {
            try
            {
                start = 0;
                stop = 0;
                cycle = 0;

                if (Data == null)
                    ReadData(true);

                if (Data == null || Data.Header == null)
                    return;

                #region Files <= V1.1

                // Headers reported compatible with version 1.1 carry start and stop times. When
                // also compatible with 1.2, a nonzero nanosecond cycle time is preferred and
                // divided by 100 into 100 ns units, e.g. 1,000,000 ns becomes 10,000.
                if (IsCompatibleVersion(1, 1))
                {
                    start = Data.Header.StreamStartTime;
                    stop = Data.Header.StreamStopTime;
                    // Check for Version 1.2
                    if (IsCompatibleVersion(1, 2) && Data.Header.CycleTimeNs > 0)
                        cycle = Data.Header.CycleTimeNs / 100;
                    else
                        cycle = Data.Header.CycleTime;

                    // A zero start or stop in the header forces a full read so the times come from
                    // the samples themselves.
                    if (start == 0 || stop == 0)
                    {
                        ReadData();

                        start = Data.StartTimestamp;
                        stop = Data.EndTimestamp;
                        cycle = Data.CycleTime;

                        return;
                    }
                    // Times flagged by IsDcTime are converted with TimeHelper.DcTimeToFileTime
                    // into file time.
                    if (Data.Header.IsDcTime())
                    {
                        start = TimeHelper.DcTimeToFileTime(start);
                        stop = TimeHelper.DcTimeToFileTime(stop);
                    }
                }

                #endregion Files <= V1.1

                #region Files with no start and stop times in header

                else
                {
                    stop = 0;
                    // Without loaded samples, fixed-size uncompressed samples lacking a head
                    // timestamp are resolved from the first two and the last sample. Otherwise the
                    // end time is read from the stream directly, and two samples supply the start
                    // and cycle.
                    if (!DataAvailable)
                    {
                        // no head timestamp in data
                        if (!Data.Header.IsCompressed() && !Data.Header.DynamicSampleSize() && !Data.Header.HasFlag(AnalyticsHeaderFlags.HeadTimeStamp))
                        {
                            Read2AndLast();
                        }
                        else
                        {
                            stop = ReadEndTimeStamp();
                            ReadData(2);
                        }
                    }
                    else
                        stop = Data.EndTimestamp;
                    start = Data.StartTimestamp;
                    cycle = Data.CycleTime;

                    // A missing end time falls back to the stream's own end timestamp;
                    // ReadEndTimeStamp gives -1 when no stream is loaded.
                    if (stop <= 0) stop = Data.EndTimestamp;
                }

                #endregion Files with no start and stop times in header
            }
            finally
            {
                ReleaseData();
            }
        }

        public bool IsVersion(byte Major, byte Minor) => Data == null || Data.Header == null ? false : Data.Header.IsVersion(Major, Minor);

        public bool IsCompatibleVersion(byte Major, byte Minor) => Data == null || Data.Header == null ? false : Data.Header.IsCompatibleVersion(Major, Minor);

        private long ReadEndTimeStamp() => Data == null ? -1 : Data.ReadEndTimeStamp();

        #region IDisposable Support

        /// <summary>
        /// Guarded by disposedValue so the samples and stream are released only once before the
        /// base class disposes the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (_Data != null)
                {
                    _Data.ClearSamples();
                    _Data.Dispose();
                    _Data = null;
                }

                base.Dispose(disposing);
            }
        }

        #endregion IDisposable Support
    }
}
