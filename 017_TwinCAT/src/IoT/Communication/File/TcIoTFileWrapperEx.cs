/*
 * Wraps a recorded data file on disk so it can be opened, read in part or in full, and released
 * again. The generic base holds the path, the handle, the record name taken from the file name and
 * the open FileStream, and subclasses supply the format-specific reading. The CSV variant opens
 * the file and builds a CSV stream over it. Each of its read methods first loads only the header
 * when no stream exists, then asks the stream for all, some, the first two or the last samples. A
 * settings class carries reading and processing defaults, and an enum chooses between Tay and Csv
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TwinCAT.IoT.Communication.File
{
#nullable enable
    public class TcIoTFileSettingsEx
    {
        /// <summary>
        /// A new settings object reads data and creates record info, processes immediately, has no
        /// file list, no global margin or base types path, and targets Tay files.
        /// </summary>
        public TcIoTFileSettingsEx()
        {
            ReadData = true;
            CreateRecordInfo = true;
            DataProcessing = DataProcessingType.ImmediateProcessing;
            RecordInfoContainsFileList = false;
            UseGloblRecordGenMargin = false;
            RecordGenerationMargin = 0;
            BaseTypesPath = null;
            DataFileType = TcIoTFile_DataFileType.Tay;
        }

        public bool ReadData { get; set; }
        public bool CreateRecordInfo { get; set; }
        public DataProcessingType DataProcessing { get; set; }
        public bool RecordInfoContainsFileList { get; set; }
        public bool UseGloblRecordGenMargin { get; set; }
        public long RecordGenerationMargin { get; set; }
        public string? BaseTypesPath { get; set; }

        public TcIoTFile_DataFileType DataFileType { get; set; }

    }

    public class TcIoTFile_Csv_Data : TcIoTFile_Data<Stream.TcIoTCsvStream>
    {

        private Stream.TcIoTCsvStream _Data;

        public TcIoTFile_Csv_Data(string path, bool onlyOnDisk = false, uint handle = 0) : base(path, handle, onlyOnDisk)
        {
            // The base constructor has already run; comparing the upper-cased path makes "log.csv"
            // and "LOG.CSV" both pass, and any other extension throws before a file is opened.
            if (!path.ToUpper().EndsWith(".CSV"))
                throw new ArgumentException();
        }

        /// <summary>
        /// This is null until ReadData(bool) succeeds and null again after ReleaseData, so each
        /// timing getter below returns 0 in that state.
        /// </summary>
        public override Stream.TcIoTCsvStream Data => _Data;

        public override long StartTimestamp
        {
            get
            {
                if (Data == null)
                    return 0;
                return Data.StartTimestamp;
            }
        }
        public override long EndTimestamp
        {
            get
            {
                if (Data == null)
                    return 0;
                return Data.EndTimestamp;
            }
        }
        public override long CycleTime
        {
            get
            {
                if (Data == null)
                    return 0;
                return Data.Header.CycleTime;
            }
        }
        /// <summary>
        /// With a stream already open, -1 reads all remaining samples; without one it opens the
        /// file for full reading via ReadData(false), which sets DataAvailable itself.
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
            // If opening fails, ReleaseData leaves Data null and the second check turns the call
            // into a no-op instead of a null dereference.
            if (Data == null)
                ReadData(true);
            if (Data != null)
                Data.ReadStreamSamples(sampleCount);
        }
        public override void ReadData(bool onlyHeader)
        {

            // A previous FileStream is closed first, ignoring errors, so repeated calls reopen the
            // file from its start.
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
                // FileShare.ReadWrite allows opening a file that another process still has open
                // for writing; the buffer is 64 KiB.
                File = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);

                _Data = new Stream.TcIoTCsvStream(File, onlyHeader);

                DataAvailable = !onlyHeader;
            }
            catch (Exception)
            {
                // Any open or parse failure is swallowed here and leaves the object with no stream
                // and DataAvailable false.
                ReleaseData();
            }
        }
        public override void Read2AndLast()
        {
            if (Data == null)
                ReadData(true);

            if (Data != null)
            {
                // This reads the first two samples and then the last one, without loading the
                // samples in between.
                Data.ReadStreamSamples(2);
                Data.ReadStreamLastSample();

            }
        }
        public override void ReadData_Last()
        {
            if (Data == null)
                ReadData(true);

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
            await Task.Run(ReadHeader);
        }
        public override void ReleaseData()
        {
            // DataAvailable is cleared only when a stream existed; closing the file is attempted
            // either way, with errors ignored.
            if (File != null)
            {
                try
                {
                    File.Close();
                    File.Dispose();
                }
                catch { }
            }

            if (_Data != null)
            {
                _Data.ClearSamples();
                _Data.Dispose();
                _Data = null;

                DataAvailable = false;
            }
        }
        public override void ReadTimes(out long start, out long stop, out uint cycle)
        {
            try
            {
                // The outputs are zeroed first, so returning early for a missing file or header
                // yields start 0, stop 0 and cycle 0.
                start = 0;
                stop = 0;
                cycle = 0;
                if (Data == null)
                    ReadData(true);

                if (Data == null || Data.Header == null)
                    return;

                // If full data is already loaded, stop comes straight from the stream. Otherwise
                // Read2AndLast loads the first two samples and the last, and stop is filled in
                // from EndTimestamp by the check below.
                if (!DataAvailable)
                    Read2AndLast();
                else
                    stop = Data.EndTimestamp;

                start = Data.StartTimestamp;
                cycle = (uint)Data.Header.CycleTime;

                if (stop <= 0)
                    stop = Data.EndTimestamp;
            }
            finally
            {
                // This runs on every path, so the stream is released even if full data was loaded
                // before the call, and later reads must reopen the file.
                ReleaseData();
            }
        }
        private long ReadEndTimeStamp()
        {
            // -1 marks "no stream open", which sets it apart from the 0 that the public timestamp
            // getters return.
            if (Data == null)
                return -1;

            return Data.ReadEndTimeStamp();
        }
        public bool IsVersion(byte Major, byte Minor)
        {
            // Both checks return false until a header has been read, so call ReadHeader or another
            // read first.
            if (Data == null || Data.Header == null)
                return false;
            return Data.Header.IsVersion(Major, Minor);
        }
        public bool IsCompatibleVersion(byte Major, byte Minor)
        {
            if (Data == null || Data.Header == null)
                return false;
            return Data.Header.IsCompatibleVersion(Major, Minor);
        }

        #region IDisposable Support
        protected override void Dispose(bool disposing)
        {
            // The stream is cleared and disposed before the base closes the file and raises
            // Disposed; the base sets disposedValue, so repeated calls do nothing.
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
        #endregion
    }
    /// <summary>
    /// Every read member throws NotImplementedException unless a subclass overrides it.
    /// </summary>
    public abstract class TcIoTFile_Data<T> : ITcIoTFile_Data
    {
        protected bool disposedValue = false;

        public event EventHandler Disposed;

        public bool DataAvailable { get; protected set; }

        public bool DataOnlyOnDisk { get; }

        public string Path { get; }

        public string FileName { get; }

        public string RecordName { get; }

        public FileStream File { get; protected set; }

        public abstract T Data { get; }

        

        public virtual long StartTimestamp { get; }
        public virtual long EndTimestamp { get; }
        public virtual long CycleTime { get; }
        /// <summary>
        /// The explicit implementation exposes the typed Data as object through the interface.
        /// </summary>
        object ITcIoTFile_Data.Data => Data;

        public virtual void ReadData()
        {
            throw new NotImplementedException();
        }
        public virtual void ReadData(int sampleCount)
        {
            throw new NotImplementedException();
        }
        public virtual void ReadData(bool onlyHeader)
        {
            throw new NotImplementedException();
        }
        public virtual void Read2AndLast()
        {
            throw new NotImplementedException();
        }
        public virtual void ReadData_Last()
        {
            throw new NotImplementedException();
        }
        public virtual void ReadHeader()
        {
            throw new NotImplementedException();
        }
        public virtual Task ReadHeaderAsync()
        {
            throw new NotImplementedException();
        }
        public virtual void ReleaseData()
        {
            throw new NotImplementedException();
        }
        public virtual void ReadTimes(out long start, out long stop, out uint cycle)
        {
            throw new NotImplementedException();
        }
        public uint Handle { get; }


        internal TcIoTFile_Data(string path, uint handle, bool onlyOnDisk = false)
        {
            DataOnlyOnDisk = onlyOnDisk;
            this.Handle = handle;
            this.Path = path;
            this.FileName = System.IO.Path.GetFileName(path);
            // RecordName is null unless the file name contains '#'.
            this.RecordName = RecordNameFromFileName(this.FileName);
        }
        /// <summary>
        /// Returns the text after the first '#' in the name without its extension, for example
        /// "Analytics-X#Line1.tay" gives "Line1"; it returns null when there is no '#' or when
        /// parsing throws.
        /// </summary>
        internal static string? RecordNameFromFileName(string path)
        {
            if (path.Contains("#"))
            {
                try
                {
                    var filename = System.IO.Path.GetFileNameWithoutExtension(path);
                    return filename.Remove(0, filename.IndexOf("#") + 1);
                }
                catch { }
            }
            return null;
        }


        public static string CreateFileName(DateTime time, string? recordName = null)
        {
            // The timestamp uses '-' instead of ':' so the name stays valid on Windows, with
            // milliseconds and a 24-hour clock. The optional "#recordName" suffix is the part
            // RecordNameFromFileName later recovers.
            if (!string.IsNullOrEmpty(recordName))
                return $"Analytics-{time:yyyy-MM-ddTHH-mm-ss-fff}#{recordName}.tay";
            else
                return $"Analytics-{time:yyyy-MM-ddTHH-mm-ss-fff}.tay";
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Closing the file and raising Disposed happen only when disposing is true, which
                // is what Dispose() passes.
                if (disposing)
                {
                    if (File != null)
                    {
                        File.Close();
                        File.Dispose();
                        File = null;
                    }
                    Disposed?.Invoke(this, EventArgs.Empty);
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
    /// <summary>
    /// Exposes a wrapper without its type argument, with Data typed as object.
    /// </summary>
    public interface ITcIoTFile_Data : IDisposable
    {
        event EventHandler? Disposed;

        bool DataAvailable { get; }

        bool DataOnlyOnDisk { get; }

        string Path { get; }

        string FileName { get; }

        string? RecordName { get; }

        FileStream File { get; }

        object Data { get; }

        long StartTimestamp { get; }
        long EndTimestamp { get; }
        long CycleTime { get; }
        void ReadData();
        void ReadData(int sampleCount);

        void ReadData(bool onlyHeader);
        void Read2AndLast();
        void ReadData_Last();

        void ReadHeader();
        Task ReadHeaderAsync();
        void ReleaseData();
        void ReadTimes(out long start, out long stop, out uint cycle);

        uint Handle { get; }
    }
    /// <summary>
    /// TcIoTFileSettingsEx defaults to Tay.
    /// </summary>
    public enum TcIoTFile_DataFileType
    {
        Tay = 0,
        Csv = 1
    }
}
