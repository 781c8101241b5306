/*
 * Defines the common base for recorded data files. It holds the path, file name and record name
 * fixed at construction, the open FileStream and the DataAvailable flag, plus read and release
 * operations that subclasses override. The non-generic TcIoTFile_Data only forwards to
 * TcIoTFile_Tay_Data. Record names are carried in file names after a '#': CreateFileName builds
 * that form and RecordNameFromFileName parses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.File
{
    public class TcIoTFile_Data : TcIoTFile_Tay_Data
    {
        /// <summary>
        /// The arguments are forwarded with onlyOnDisk before handle, the reverse of the generic
        /// base constructor's order.
        /// </summary>
        public TcIoTFile_Data(string path, bool onlyOnDisk = false, uint handle = 0) :
            base(path, onlyOnDisk, handle)
        {
        }
    }

    public abstract class TcIoTFile_Data<T> : ITcIoTFile_Data
    {
        public abstract T Data { get; }
        /// <summary>
        /// Exposes the typed Data as object through the non-generic interface.
        /// </summary>
        object ITcIoTFile_Data.Data => Data;

        public bool DataAvailable { get; protected set; }
        public bool DataOnlyOnDisk { get; }
        public string Path { get; }
        public string FileName { get; }
        public string RecordName { get; }
        public FileStream File { get; protected set; }

        /// <summary>
        /// Each base read and release operation throws NotImplementedException, so callers can use
        /// only what a subclass overrides.
        /// </summary>
        public virtual void ReadData() { throw new NotImplementedException(); }
        public virtual void ReadData(int sampleCount) { throw new NotImplementedException(); }
        public virtual void ReadData(bool onlyHeader) { throw new NotImplementedException(); }
        public virtual void Read2AndLast() { throw new NotImplementedException(); }
        public virtual void ReadData_Last() { throw new NotImplementedException(); }
        public virtual void ReadHeader() { throw new NotImplementedException(); }
        public virtual Task ReadHeaderAsync() { throw new NotImplementedException(); }
        public virtual void ReleaseData() { throw new NotImplementedException(); }
        public virtual void ReadTimes(out long start, out long stop, out long cycle) 
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Without an override these timestamps read as 0.
        /// </summary>
        public virtual long StartTimestamp { get; }
        public virtual long EndTimestamp { get; }
        public virtual long CycleTime { get; }


        /// <summary>
        /// Returns the text after the first '#' of the name without its extension, so
        /// Analytics-T#Line1.tay gives Line1. When the only '#' is in the extension, IndexOf
        /// returns -1 and the whole base name comes back; a name with no '#' gives null.
        /// </summary>
        internal static string RecordNameFromFileName(string path)
        {
            if (path.Contains("#"))
            {
                try
                {
                    string filename = System.IO.Path.GetFileNameWithoutExtension(path);
                    return filename.Remove(0, filename.IndexOf("#") + 1);
                }
                catch {}
            }
            return null;
        }

        public uint Handle { get; }

        /// <summary>
        /// Being internal, this constructor can be used only by types in this assembly. RecordName
        /// is parsed from FileName rather than the full path, so a '#' in a folder name is ignored.
        /// </summary>
        internal TcIoTFile_Data(string path, uint handle, bool onlyOnDisk = false)
        {
            this.DataOnlyOnDisk = onlyOnDisk;
            this.Handle = handle;
            this.Path = path;
            this.FileName = System.IO.Path.GetFileName(path);
            this.RecordName = RecordNameFromFileName(FileName);
        }

        /// <summary>
        /// Uses the given time as it is, with no UTC conversion, and always the tay extension.
        /// </summary>
        public static string CreateFileName(DateTime time, string recordName = null)
        {
            if (!string.IsNullOrEmpty(recordName))
            {
                return $"Analytics-{time:yyyy-MM-ddTHH-mm-ss-fff}#{recordName}.tay";
            }
            return $"Analytics-{time:yyyy-MM-ddTHH-mm-ss-fff}.tay";
        }

        public event EventHandler Disposed;
        protected bool disposedValue;
        /// <summary>
        /// The FileStream is closed and Disposed raised only on the first call with disposing true;
        /// every later call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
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
            Dispose(disposing: true);
        }
    }
}
