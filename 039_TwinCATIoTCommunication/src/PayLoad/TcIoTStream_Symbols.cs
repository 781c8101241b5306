/*
 * Wraps a TcIoTSymbolStream as a payload object: constructors create or adopt the stream, and the
 * symbol collection, raw buffer and interface views are all read through it. Dispose disposes the
 * stream. A missing or empty byte array yields an empty stream rather than an error.
 * TcIoTBinaryStream_Symbols is a subclass marked obsolete that only forwards to these
 * constructors.
 */
using System;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication.PayLoad
{
    [Obsolete("Use TcIoTSystrem_Symbols instead", false)]
    public class TcIoTBinaryStream_Symbols : TcIoTStream_Symbols
    {
        public TcIoTBinaryStream_Symbols() : base()
        {

        }

        public TcIoTBinaryStream_Symbols(byte[] data) : base(data)
        {

        }

        public TcIoTBinaryStream_Symbols(TcIoTSymbolStream ts) : base(ts)
        {

        }
    }

    public class TcIoTStream_Symbols : IDisposable, ITcIoTStream_Symbols
    {
        public TcIoTStream_Symbols()
        {
            SymbolStream = new TcIoTSymbolStream();
        }

        public TcIoTStream_Symbols(byte[] data)
        {
            if(data!=null && data.Length > 0)
            {
                // Null or zero-length data falls back to a fresh stream, so SymbolStream is never
                // null after the byte-array constructors.
                SymbolStream = new TcIoTSymbolStream(data);
            }
            else
            {
                SymbolStream = new TcIoTSymbolStream();
            }
        }

        public TcIoTStream_Symbols(string baseTypesPath)
        {
            SymbolStream = new TcIoTSymbolStream(baseTypesPath);
        }

        public TcIoTStream_Symbols(byte[] data, string baseTypesPath)
        {
            if (data != null && data.Length > 0)
            {
                SymbolStream = new TcIoTSymbolStream(data,baseTypesPath);
            }
            else
            {
                SymbolStream = new TcIoTSymbolStream(baseTypesPath);
            }
        }

        public TcIoTStream_Symbols(TcIoTSymbolStream ts)
        {
            // The given stream is adopted as is, and Dispose disposes it, so the caller should not
            // dispose it separately or keep using it afterwards.
            SymbolStream = ts;
        }
        public TcIoTSymbolStream SymbolStream { get; }

        ITcIoTSymbolStream ITcIoTStream_Symbols.SymbolStream => SymbolStream;
        public TcIoTSymbolCollection Symbols => SymbolStream.Symbols;
        ITcIoTSymbolCollection ITcIoTStream_Symbols.Symbols => SymbolStream.Symbols;

        public int DataSize
        {
            get
            {
                // Sums item.Size over all symbols on every read, with no caching; symbols of sizes
                // 4, 8 and 2 give 14.
                var len = 0;
                foreach (var item in Symbols)
                {
                    len += item.Size;
                }
                return len;
            }
        }

        public byte[] RawData
        {
            get
            {
                return SymbolStream.GetRawBuffer();
            }
        }
        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes a second Dispose call a no-op.
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (SymbolStream != null)
                    {
                        SymbolStream?.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
