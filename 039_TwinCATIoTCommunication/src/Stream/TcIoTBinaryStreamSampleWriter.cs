/*
 * Builds the byte image of one binary stream sample in a memory stream. The typed Write overloads
 * turn values into bytes with BitConverter, which uses the machine's byte order, and place them at
 * a symbol's offset; for bit-type symbols they merge bits into the existing bytes. WriteDynamic
 * appends variable-length data after the fixed-size area and stores a length/position pointer at
 * the symbol's offset. Flush pairs the current bytes with Timestamp as Sample, so each sample is
 * built by Writes followed by one Flush, and Close or Dispose ends the writer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;


namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// 
    /// </summary>
    public class TcIoTBinaryStreamSampleWriter : IDisposable
    {
        /// <summary>
        /// Holds the sample bytes; bytes from earlier samples stay in the fixed-size area until
        /// overwritten, because nothing clears them between Flush calls.
        /// </summary>
        private MemoryStream stream;
        private BinaryWriter bw;
        /// <summary>
        /// Size of the fixed-layout part of a sample; dynamic data is always placed at or after
        /// this position.
        /// </summary>
        private readonly uint staticDataSize;
        /// <summary>
        /// Set by WriteDynamic and cleared by Flush; it decides whether Flush copies the bytes or
        /// hands out the buffer itself.
        /// </summary>
        private bool hasDynamicData = false;

        /// <summary>
        /// 
        /// </summary>
        public TcIoTBinaryStreamSampleWriter(uint dataSize)
        {
            // Capacity is preset to dataSize but Length starts at 0 and only grows as writes reach
            // further offsets.
            stream = new MemoryStream((int)dataSize);
            bw = new BinaryWriter(stream);
            staticDataSize = dataSize;
        }

        /// <summary>
        /// Returns the current data sample
        /// </summary>
        public TcIoTBinaryStreamSample Sample { get; private set; }

        /// <summary>
        /// Gets or sets the timestamp of the sample
        /// </summary>
        public long Timestamp { get; set; }

        /// <summary>
        /// Returns if the writer is open
        /// </summary>
        public bool IsOpen
        {
            // MemoryStream reports CanWrite as false once closed, so this turns false after Close
            // or Dispose.
            get { return bw.BaseStream.CanWrite; }
        }

        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, Int64 value)
        {
            Write(sym, BitConverter.GetBytes(value));
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, Int32 value)
        {
            Write(sym, BitConverter.GetBytes(value));
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, Int16 value)
        {
            Write(sym, BitConverter.GetBytes(value));
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, SByte value)
        {
            // Goes straight to the byte offset, so bit-type handling is not applied for this
            // overload.
            Write(sym.Offset, new Byte[1] { (Byte)value });
        }

        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, UInt64 value)
        {
            Write(sym, BitConverter.GetBytes(value));
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, UInt32 value)
        {
            Write(sym, BitConverter.GetBytes(value));
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, UInt16 value)
        {
            Write(sym, BitConverter.GetBytes(value));
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, Byte value)
        {
            Write(sym, new Byte[1] { value });
        }

        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, Double value)
        {
            Write(sym, BitConverter.GetBytes(value));
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, Single value)
        {
            Write(sym, BitConverter.GetBytes(value));
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, String value)
        {
            // Encoding.Default is the platform's default encoding, so the bytes written for the
            // same string can differ between machines.
            Write(sym, System.Text.Encoding.Default.GetBytes(value));
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, String value, Encoding encoding)
        {
            // Like the SByte overload, this writes at the byte offset and skips bit-type handling.
            Write(sym.Offset, encoding.GetBytes(value));
        }
        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, DateTime value)
        {
            Write(sym, BitConverter.GetBytes(value.GetTcDateTimeTicks()));
        }

        /// <summary>
        /// 
        /// </summary>
        public void Write(TcIoTSymbol sym, Byte[] value)
        {
            if (sym.IsBitType)
            {
                Write(sym.Offset, sym.BitOffset, sym.BitSize, value);
            }
            else
            {
                Write(sym.Offset, value);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public void Write(UInt32 offset, Byte[] value)
        {
            Write(offset, -1, -1, value);
        }

        /// <summary>
        /// 
        /// </summary>
        public void Write(UInt32 offset, Int64 bitOffset, Int64 bitSize, Byte[] value)
        {
            Write((Int64)offset, bitOffset, bitSize, value);
        }

        /// <summary>
        /// A negative bitOffset means a plain byte write; otherwise the bits of value replace
        /// bitSize bits of the existing bytes starting at bitOffset.
        /// </summary>
        private void Write(Int64 offset, Int64 bitOffset, Int64 bitSize, Byte[] value)
        {
            this.bw.BaseStream.Seek(offset, System.IO.SeekOrigin.Begin);

            if (bitOffset >= 0)
            {
                Byte[] bytes = new Byte[value.Length];
                // Reads the current bytes so the bits outside the target range are kept; past the
                // stream's end nothing is read and the buffer stays zero.
                this.bw.BaseStream.Read(bytes, 0, value.Length);

                int j = 0;

                BitArray tmpNewArrayBits = new BitArray(value);
                BitArray tmpRawArrayBits = new BitArray(bytes);

                // The bit range must fit in value.Length bytes; e.g. a 1-byte value allows
                // bitOffset 3 with bitSize up to 5.
                if ((bitOffset + bitSize) > (bytes.Length * 8))
                {
                    throw new ArgumentOutOfRangeException();
                }

                // BitArray numbers bits from the least significant bit of byte 0; with bitOffset
                // 3, bitSize 2 and value {1}, raw bit 3 becomes 1 and raw bit 4 becomes 0.
                for (int i = (int)bitOffset; i < (bitOffset + bitSize); i++)
                {
                    tmpRawArrayBits.Set(i, tmpNewArrayBits.Get(j++));
                }

                // Read advanced the position, so it is moved back before the merged bytes are
                // written over the originals.
                this.bw.BaseStream.Seek(offset, System.IO.SeekOrigin.Begin);
                tmpRawArrayBits.CopyTo(bytes, 0);
                this.bw.Write(bytes, 0, bytes.Length);
            }
            else
            {
                // Writing past the current length extends the stream, and any gap before offset
                // reads back as zeros.
                this.bw.Write(value);
            }
        }

        #region Write Dynamic size symbols
        /// <summary>
        /// 
        /// </summary>
        public void WriteDynamic(TcIoTSymbol sym, String value)
        {
            WriteDynamic(sym, System.Text.Encoding.Default.GetBytes(value));
        }
        /// <summary>
        /// 
        /// </summary>
        public void WriteDynamic(TcIoTSymbol sym, String value, Encoding encoding)
        {
            WriteDynamic(sym, encoding.GetBytes(value));
        }

        /// <summary>
        /// 
        /// </summary>
        public void WriteDynamic(TcIoTSymbol sym, Byte[] value)
        {
            if (sym.IsDynamicSizeSymbol() == false)
            {
                throw new InvalidOperationException($"Symbol '{sym.Name}' is not a dynamic size symbol");
            }
            WriteDynamic(sym.Offset, sym.Size, value);
        }

        /// <summary>
        /// 
        /// </summary>
        public void WriteDynamic(UInt32 offset, int pointerSize, Byte[] value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // Pads the stream to the fixed-size area so the first dynamic block starts right after
            // it, even if fewer fixed bytes were written.
            if (this.stream.Length < staticDataSize)
                this.stream.SetLength(staticDataSize);

            // Each dynamic block is appended at the current end; e.g. with staticDataSize 16, a
            // 5-byte value lands at 16..20 and the next one starts at 21.
            var pointerTarget = this.stream.Length;

            Byte[] pointer;

            // Pointers of 8 or more bytes hold a 32-bit length then a 32-bit position; sizes 4 to
            // 7 hold 16-bit length and position, so both must fit in ushort; smaller sizes are
            // rejected.
            if (pointerSize >= 8)
            {
                if (pointerTarget > uint.MaxValue)
                    throw new ArgumentOutOfRangeException(nameof(value));

                pointer = new Byte[8];
                BitConverter.GetBytes((UInt32)value.Length).CopyTo(pointer, 0);
                BitConverter.GetBytes((UInt32)pointerTarget).CopyTo(pointer, 4);
            }
            else if (pointerSize >= 4)
            {
                if (value.Length > ushort.MaxValue)
                    throw new ArgumentOutOfRangeException(nameof(value));

                if (pointerTarget > ushort.MaxValue)
                    throw new ArgumentOutOfRangeException(nameof(value));

                pointer = new Byte[4];
                BitConverter.GetBytes((UInt16)value.Length).CopyTo(pointer, 0);
                BitConverter.GetBytes((UInt16)pointerTarget).CopyTo(pointer, 2);
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(pointerSize));
            }

            // The data is written first, at the end, and then the pointer into the fixed area; the
            // pointer write does not change the stream's end.
            Write(pointerTarget, -1, -1, value);
            Write(offset, -1, -1, pointer);
            this.hasDynamicData = true;
        }
        #endregion

        /// <summary>
        /// 
        /// </summary>
        public void Flush()
        {
            this.bw.Flush();

            // ToArray copies exactly Length bytes including the dynamic tail; the stream is then
            // cut back to the fixed size and its capacity reduced, so the next sample starts
            // without the old dynamic data.
            if (this.hasDynamicData)
            {
                this.Sample = new TcIoTBinaryStreamSample(
                   Timestamp,
                   this.stream.ToArray());
                this.stream.SetLength(staticDataSize);
                this.stream.Capacity = (int)staticDataSize;
                this.hasDynamicData = false;
            }
            else
            {
                // avoid data copy for consistently sized samples
                this.Sample = new TcIoTBinaryStreamSample(
                   Timestamp,
                   this.stream.GetBuffer());
            }
        }


        /// <summary>
        /// 
        /// </summary>
        public void Close()
        {
            this.Flush();
            // Closing the BinaryWriter also closes the memory stream, so IsOpen reports false
            // afterwards.
            this.bw.Close();
        }


        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// 
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.bw.Close();
                    this.bw.Dispose();
                    this.bw = null;

                    this.stream.Dispose();
                    this.stream = null;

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
