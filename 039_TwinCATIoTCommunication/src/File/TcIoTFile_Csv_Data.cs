/*
 * Reads a recorded CSV data file through a TcIoTCsvStream, either the header alone, a given number
 * of samples, the first two samples and the last one, or everything. ReadData(bool) is the one
 * place that opens the file and builds the stream. The other read methods call it first when
 * nothing is loaded and then ask the stream for more samples. ReleaseData closes the file and
 * drops the stream, and ReadTimes always ends with it, so a time query leaves the object unloaded.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.File
{
    public class TcIoTFile_Csv_Data : TcIoTFile_Data<TcIoTCsvStream>
    {
        TcIoTCsvStream _Data;
        public override TcIoTCsvStream Data => _Data;
        /// <summary>
        /// These time properties read 0 while no stream is loaded, for example before ReadHeader or
        /// after ReleaseData.
        /// </summary>
        public override long StartTimestamp => (Data == null ? 0 : Data.StartTimestamp);
        public override long EndTimestamp=> (Data == null ? 0 : Data.EndTimestamp);
        public override long CycleTime => (Data == null ? 0 : Data.Header.CycleTime);

        public TcIoTFile_Csv_Data(string path, bool onlyOnDisk = false, uint handle = 0) :
            base(path, handle, onlyOnDisk)
        {
            // The extension check ignores case and runs after the base constructor has already
            // stored Path, FileName and RecordName.
            if (!path.ToUpper().EndsWith(".CSV"))
            {
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// If a stream is already open, samples are requested from it with count -1 and the object
        /// is marked fully loaded; otherwise the file is opened in full-read mode.
        /// </summary>
        public override void ReadData()
        {
            if (Data != null)
            {
                Data.ReadStreamSamples(-1);
                DataAvailable = true;
                return;
            }
            ReadData(false);
        }

        /// <summary>
        /// DataAvailable is not set here, so after a partial read on a header-only open it still
        /// reports false.
        /// </summary>
        public override void ReadData(int sampleCount)
        {
            if (Data == null)
            {
                ReadData(true);
            }

            if (Data != null)
            {
                Data.ReadStreamSamples(sampleCount);

            }
        }

        public override void ReadData(bool onlyHeader)
        {
            // A stream left from an earlier open is closed first. Errors are swallowed so that a
            // stream already closed by ReleaseData, which leaves File set, does not block the
            // reopen.
            if (File != null)
            {
                try
                {
                    File.Close();
                    File.Dispose();
                }
                catch
                {
                }
            }
            try
            {
                // FileShare.ReadWrite lets the file open while another process still has it open
                // for writing.
                File = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
                _Data = new TcIoTCsvStream(File, onlyHeader);
                DataAvailable = !onlyHeader;
            }
            catch (Exception)
            {
                // Any failure while opening or parsing leaves Data null, and the other methods
                // check for that instead of catching exceptions.
                ReleaseData();

            }
        }

        /// <summary>
        /// Reads two samples and then the last one; ReadTimes uses this before reading
        /// StartTimestamp and EndTimestamp when the data is not fully loaded.
        /// </summary>
        public override void Read2AndLast()
        {
            if (Data == null)
            {
                ReadData(true);
            }

            if (Data != null)
            {

                Data.ReadStreamSamples(2);
                Data.ReadStreamLastSample();
            }
        }

        public override void ReadData_Last()
        {
            if (Data == null)
            {
                ReadData(true);
            }

            if (Data != null)
            {
                Data.ReadStreamLastSample();
            }
        }

        public override void ReadHeader()
        {
            ReadData(true);
        }
        public override async Task ReadHeaderAsync()
        {
            await Task.Run(ReadHeader).ConfigureAwait(false);
        }
        

        public override void ReleaseData()
        {
            if (File != null)
            {
                try
                {
                    File.Close();
                    File.Dispose();
                }
                catch
                {
                }
            }
            if (_Data != null)
            {
                _Data.ClearSamples();
                _Data.Dispose();
                _Data = null;
                DataAvailable = false;
            }
        }
        /// <summary>
        /// On a header-only object DataAvailable is false, so Read2AndLast runs and stop stays 0
        /// until the stop &lt;= 0 branch copies EndTimestamp; on a fully loaded object stop is
        /// taken at once. Either way the finally block releases the data, including data loaded
        /// before the call.
        /// </summary>
        public override void ReadTimes(out long start, out long stop, out long cycle)
        {
            try
            {
                start = 0;
                stop = 0;
                cycle = 0;

                if (Data == null)
                {
                    ReadData(true);
                }

                if (Data == null || Data.Header == null)
                {
                    return;
                }
     

                if (!DataAvailable)
                {
                    Read2AndLast();
                }
                else
                {
                    stop = Data.EndTimestamp;
                }
                start = Data.StartTimestamp;
                // The header's cycle time is cast to uint before being widened into the long out
                // parameter.
                cycle = (uint)Data.Header.CycleTime;

                if (stop <= 0)
                {
                    stop = Data.EndTimestamp;
                }
                
            }
            finally
            {
                this.ReleaseData();
            }
        }
        /// <summary>
        /// Returns false unless a header is loaded, so it has to follow ReadHeader rather than
        /// ReadTimes, which releases the stream.
        /// </summary>
        public bool IsVersion(byte Major, byte Minor)
        {
            if (Data == null || Data.Header == null)
                return false;

            return Data.Header.IsVersion( Major,  Minor);
        }
        public bool IsCompatibleVersion(byte Major, byte Minor)
        {
            if (Data == null || Data.Header == null)
                return false;

            
            return Data.Header.IsCompatibleVersion(Major, Minor);
        }
        /// <summary>
        /// The stream is disposed even when disposing is false, and the base then closes File and
        /// raises Disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (_Data != null)
                {
                    _Data.ClearSamples();
                    _Data.Dispose();
                    _Data= null;
                }
                base.Dispose(disposing);
            }
        }
    }

}
