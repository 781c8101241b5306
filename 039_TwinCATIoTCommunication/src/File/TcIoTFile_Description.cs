using System;
using System.IO;

namespace TwinCAT.IoT.Communication.File
{
    /// <summary>
    /// Loads a .tad description file once at construction and closes it straight away; the parsed
    /// Description stays in memory.
    /// </summary>
    public class TcIoTFile_Description : IDisposable
    {
        private bool disposedValue;
        internal TcIoTFile_Description(string path)
        {
            // The suffix check is case-sensitive, unlike the CSV check above.
            if (path.EndsWith(".tad"))
            {
                this.Path = path;
                FileName = System.IO.Path.GetFileName(path);
                Read();
                Release();
            }
            else throw new ArgumentException();
        }

        /// <summary>
        /// The description of the file; null when it cannot be read.
        /// </summary>
        internal static TcIoTFile_Description LoadSave(string path)
        {
            try
            {
                return new TcIoTFile_Description(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string Path { get; }

        public string FileName { get; private set; }

        public FileStream File { get; private set; }

        public TwinCAT.IoT.Communication.PayLoad.TcIoTStream_Desc Description { get; private set; }

        public void Read()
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

            if (Description != null)
                Description.Dispose();

            // A missing file gives an empty description rather than an error.
            if (System.IO.File.Exists(Path))
            {
                File = System.IO.File.Open(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var data = new byte[File.Length];
                // One Read call is relied on to fill the whole buffer.
                File.Read(data, 0, data.Length);
                Description = new PayLoad.TcIoTStream_Desc(data);
            }
            else
            {
                Description = new PayLoad.TcIoTStream_Desc();
            }
        }

        public void Release()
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
        }

        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Description.Dispose();
                    FileName = null;
                    if (File != null)
                    {
                        File.Close();
                        File.Dispose();
                    }
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
