/*
 * Reads a recorded JSON data file through a TcIoTJsonStream, which is built with the symbol
 * information passed at construction. It follows the CSV reader's pattern: ReadData(bool) opens
 * the file and builds the stream, the other reads load on demand and add samples, and ReadTimes
 * always releases everything at the end. Unlike the CSV reader, the header-only flag changes only
 * DataAvailable, no cycle time is read, and the version checks do not look at the file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.File
{

    public class TcIoTFile_Json_Data : TcIoTFile_Data<TcIoTJsonStream>
    {
        /// <summary>
        /// Kept for every later open, because each stream is built from its SymbolInfo.
        /// </summary>
        TcIoTFile_Symbols SymbolInfo;
        TcIoTJsonStream _Data;
        public override TcIoTJsonStream Data => _Data;

        public override long StartTimestamp => (Data == null ? 0 : Data.StartTimestamp);
        public override long EndTimestamp => (Data == null ? 0 : Data.EndTimestamp);
        /// <summary>
        /// No cycle time is kept for JSON: this property is 0, while ReadTimes reports -1.
        /// </summary>
        public override long CycleTime => 0;


            public TcIoTFile_Json_Data(string path, TcIoTFile_Symbols symInfo, bool onlyOnDisk = false, uint handle = 0) :
            base(path, handle, onlyOnDisk)
        {
            SymbolInfo = symInfo;
            // The symbol holder is stored before the case-insensitive extension check, and a null
            // one only fails later, when the file is opened.
            if (!path.ToUpper().EndsWith(".JSON"))
            {
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// With a stream already open, samples are requested with count -1 and the object is marked
        /// fully loaded.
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
                File = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
                // onlyHeader is not passed to the stream, so header-only and full opens build it
                // the same way and differ only in DataAvailable. A null symbol holder throws here
                // and ends in ReleaseData, which leaves Data null.
                _Data = new TcIoTJsonStream(File, SymbolInfo.SymbolInfo);
                DataAvailable = !onlyHeader;
            }
            catch (Exception)
            {
                ReleaseData();

            }
        }

        /// <summary>
        /// Reads two samples and then the last one; ReadTimes relies on this when the data is not
        /// fully loaded.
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
            if (this.File != null)
            {
                try
                {
                    this.File.Close();
                    this.File.Dispose();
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
        /// Same flow as the CSV version, but only Data is null-checked, cycle is fixed at -1, and
        /// the finally block releases the data in every case.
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
                if (Data == null)
                {
                    return;
                }

                if (!DataAvailable)
                {
                    this.Read2AndLast();
                }
                else
                {
                    stop = Data.EndTimestamp;
                }
                start = Data.StartTimestamp;
                cycle = -1;
                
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
        /// Both version checks return true whether or not a file is loaded.
        /// </summary>
        public bool IsVersion(byte Major, byte Minor)
        {
            return true;
        }
        public bool IsCompatibleVersion(byte Major, byte Minor)
        {
            return true;
        }
        /// <summary>
        /// Disposes the stream whatever the value of disposing, then lets the base close File and
        /// raise Disposed.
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
    }

}
