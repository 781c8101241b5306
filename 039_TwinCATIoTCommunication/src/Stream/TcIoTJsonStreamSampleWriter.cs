/*
 * Collects named symbol values for one JSON stream sample and turns them into a
 * TcIoTJsonStreamSample on Flush. Every typed Write overload boxes its value and funnels into the
 * same private method, which keys items by symbol name: a second write for a name replaces that
 * item's offset and value instead of adding one. Flush orders the items by offset and pairs them
 * with Timestamp. Items are not cleared between Flush calls, so values carry over to the next
 * sample unless rewritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// 
    /// </summary>
    public class TcIoTJsonStreamSampleWriter : IDisposable
    {
        /// <summary>
        /// 
        /// </summary>
        public TcIoTJsonStreamSampleWriter()
        {
        }

        /// <summary>
        /// Returns the current data sample
        /// </summary>
        public TcIoTJsonStreamSample Sample { get; private set; }

        /// <summary>
        /// Gets or sets the timestamp of the sample
        /// </summary>
        public long Timestamp { get; set; }

        /// <summary>
        /// Returns if the writer is open
        /// </summary>
        public bool IsOpen
        {
            // There is no underlying stream to close, so the writer always reports itself open,
            // even after Close or Dispose.
            get { return true; }
        }


        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, Int64 value)
        {
            _Write(sym, value);
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, Int32 value)
        {
            _Write(sym, value);
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, Int16 value)
        {
            _Write(sym, value);
        }

        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, UInt64 value)
        {
            _Write(sym, value);
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, UInt32 value)
        {
            _Write(sym, value);
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, UInt16 value)
        {
            _Write(sym, value);
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, Byte value)
        {
            _Write(sym, value);
        }

        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, Double value)
        {
            _Write(sym, value);
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, Single value)
        {
            _Write(sym, value);
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, String value)
        {
            _Write(sym, value);
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, DateTime value)
        {
            _Write(sym, value);
        }

        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, Byte[] value)
        {
            _Write(sym, value);
            
        }



        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, object value)
        {
            _Write(sym, value);
        }

        /// <summary>
        /// 
        /// </summary>
        public void _Write(TcIoTSymbol sym, object value)
        {
            _Write(sym.Offset, sym.Name, value);
        }

        private void _Write(long offset, string symName, object value)
        {
            // Linear search by exact name match; with duplicate names only the first item found is
            // updated.
            var item = _SampleItemList.FirstOrDefault(i => i.Name == symName);
            if (item != null)
            {
                // The item object is changed in place, and an earlier Sample holds the same
                // objects, so it sees this new value too.
                item.Offset = offset;
                item.Value = value;
            }
            else
            {
                _SampleItemList.Add(new TcIoTJsonStreamSample.JsonSampleItem(offset, symName, value));
            }
        }

        private List<TcIoTJsonStreamSample.JsonSampleItem> _SampleItemList = new List<TcIoTJsonStreamSample.JsonSampleItem>();
        


        /// <summary>
        /// 
        /// </summary>
        public void Flush()
        {
            // ToList gives each Sample its own list; OrderBy is stable, so items with equal
            // offsets keep their insertion order.
            Sample = new TcIoTJsonStreamSample(Timestamp, _SampleItemList.OrderBy(i => i.Offset).ToList());
        }


        /// <summary>
        /// 
        /// </summary>
        public void Close()
        {
            // Close only builds Sample; the item list stays, so writing can continue afterwards.
            this.Flush();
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
                    this._SampleItemList.Clear();
                    // With the list set to null, the writer can no longer be used after disposal.
                    this._SampleItemList = null;

                    if (this.Sample != null)
                    {
                        this.Sample = null;
                    }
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
