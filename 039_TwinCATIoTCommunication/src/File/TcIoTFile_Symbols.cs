using System;
using System.IO;

namespace TwinCAT.IoT.Communication.File
{
    /// <summary>
    /// Same pattern as the description wrapper, for .tas symbol files; BaseTypesPath is handed on
    /// to the symbol parser.
    /// </summary>
    public class TcIoTFile_Symbols : IDisposable
    {
        private bool disposedValue;

        internal TcIoTFile_Symbols(string path)
        {
            if (path.EndsWith(".tas"))
            {
                this.Path = path;
                FileName = System.IO.Path.GetFileName(path);
                Read();
                Release();
            }
            else throw new ArgumentException();
        }
        internal TcIoTFile_Symbols(string path, string? baseTypesPath)
        {
            if (path.EndsWith(".tas"))
            {
                BaseTypesPath = baseTypesPath;
                this.Path = path;
                FileName = System.IO.Path.GetFileName(path);
                Read();
                Release();
            }
            else throw new ArgumentException();
        }
        public string? BaseTypesPath { get; }
        public string Path { get; }

        public string FileName { get; private set; }

        public FileStream File { get; private set; }

        public TwinCAT.IoT.Communication.Stream.TcIoTSymbolStream SymbolInfo { get; private set; }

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

            if (SymbolInfo != null)
                SymbolInfo.Dispose();

            if (System.IO.File.Exists(Path))
            {
                File = System.IO.File.Open(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var data = new byte[File.Length];
                File.Read(data, 0, data.Length);
                SymbolInfo = new Stream.TcIoTSymbolStream(data, BaseTypesPath);
            }
            else
            {
                // A missing symbol file still yields a symbol stream built from the base types
                // path alone.
                SymbolInfo = new Stream.TcIoTSymbolStream(BaseTypesPath);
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
                    SymbolInfo.Dispose();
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
