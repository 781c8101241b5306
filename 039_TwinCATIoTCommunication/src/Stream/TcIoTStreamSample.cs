using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using TwinCAT.TypeSystem;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// Base class for stream sample implementations.
    /// </summary>
    public abstract class TcIoTStreamSample : ITcIoTWriteSample
    {
        /// <summary>
        /// Shared empty collection handed out when no metadata is given, so MetaData is never null
        /// and samples without metadata allocate nothing.
        /// </summary>
        private static readonly ReadOnlyCollection<string> DEFAULT_META_DATA = new List<string>().AsReadOnly();

        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTStreamSample"/> class.
        /// </summary>
        /// <param name="timestamp">timestamp value.</param>
        /// <param name="data">Sample data.</param>
        /// <param name="metaData">Meta data.</param>
        public TcIoTStreamSample(long timestamp, byte[] data, List<string> metaData = null)
        {
            Timestamp = timestamp;
            SampleData = data;
            // The list is copied before wrapping, so later changes to the caller's list do not
            // show up in this sample.
            MetaData = metaData?.ToList()
                                ?.AsReadOnly() ?? DEFAULT_META_DATA;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTStreamSample"/> class
        /// including the Distritbuted Clock Timestamp.
        /// </summary>
        /// <param name="timestamp">timestamp value.</param>
        /// <param name="dcTimestamp">DC-timestamp value.</param>
        /// <param name="data">Sample data.</param>
        /// <param name="metaData">Meta data.</param>
        public TcIoTStreamSample(long timestamp, long dcTimestamp, byte[] data, List<string> metaData = null)
            : this(timestamp, data, metaData)
        {
            DcTimestamp = dcTimestamp;
        }

        /// <summary>
        /// Gets the timestamp value.
        /// </summary>
        /// <returns>timestamp value.</returns>
        public long Timestamp { get; }

        /// <summary>
        /// Gets the Timestamp of the PLC.
        /// </summary>
        /// <returns>DC-time stamp value.</returns>
        public long DcTimestamp { get; }

        /// <summary>
        /// Gets the metadata of the sample.
        /// </summary>
        /// <returns>Meta data.</returns>
        public ReadOnlyCollection<string> MetaData { get; }

        /// <summary>
        /// Gets the sample data as byte array.
        /// </summary>
        /// <returns>Sample data.</returns>
        public byte[] SampleData { get; }

        /// <summary>
        /// Gets the length of the sample data.
        /// </summary>
        public int SampleDataSize
        {
            get
            {
                // -1 marks a sample with no data, which keeps it apart from a present but empty
                // array of length 0.
                return SampleData?.Length ?? -1;
            }
        }

        /// <summary>
        /// Allows to read the value of a dynamic symbol from a sample.
        /// </summary>
        /// <param name="sym">Stream symbol info.</param>
        /// <returns>Desired symbol value or empty byte array.</returns>
        public virtual byte[] GetDynamicValue(TcIoTSymbol sym)
        {
            // A false result covers a non-dynamic symbol, a zero size and a size or position that
            // would run past the sample data.
            if (GetDynamicSizeInfo(sym, out uint dynDataSize, out uint dynDataPos))
            {
                // The cast cannot overflow, because the checked path only returns true for sizes
                // up to int.MaxValue.
                return GetValue(dynDataPos, (int)dynDataSize);
            }

            return Array.Empty<byte>();
        }

        /// <summary>
        /// Allows to read the value of a dynamic symbol from a sample.
        /// </summary>
        /// <param name="offset">symbol offset.</param>
        /// <param name="symSize">symbol size.</param>
        /// <returns>Desired symbol value or empty byte array.</returns>
        public virtual byte[] GetDynamicValue(uint offset, int symSize)
        {
            if (GetDynamicSizeInfo(offset, symSize, out uint dynDataSize, out uint dynDataPos))
            {
                return GetValue(dynDataPos, (int)dynDataSize);
            }

            return Array.Empty<byte>();
        }

        /// <summary>
        /// Get dynamic symbol info.
        /// </summary>
        /// <param name="sym">Stream symbol of the dynamic array symbol.</param>
        /// <param name="dynDataSize">Variable containing the size of the dynamic array.</param>
        /// <param name="dynDataPos">Variabel containing the offset within the sample.</param>
        /// <returns><c>true</c> upon success, <c>false</c> otherwise.</returns>
        public virtual bool GetDynamicSizeInfo(TcIoTSymbol sym, out uint dynDataSize, out uint dynDataPos)
        {
            dynDataSize = 0;
            dynDataPos = 0;
            // Only dynamic-size symbols carry the size and position pair, so any other symbol is
            // turned down before its bytes are read.
            if (!sym.IsDynamicSizeSymbol())
            {
                return false;
            }

            return GetDynamicSizeInfo(sym.Offset, sym.Size, out dynDataSize, out dynDataPos);
        }

        /// <summary>
        /// Extracts the values of a list of symbols.
        /// </summary>
        /// <param name="valueExtractors">Value Extractor for the symbols.</param>
        /// <returns>List of object values.</returns>
        public object[] ExtractValues(IValueExtractor[] valueExtractors)
        {
            object[] resAr = new object[valueExtractors.Length];
            var currentSample = SampleData;
            for (int i = 0; i < resAr.Length; i++)
            {
                resAr[i] = valueExtractors[i].Extract(currentSample);
            }

            return resAr;
        }

        /// <summary>
        /// Returns a trimmed instance of the byte array. The specified length
        /// of byte elements will be cut off from the beginning of the array.
        /// If the length is bigger than the original array, an empty array will
        /// be returned.
        /// </summary>
        /// <param name="data">Current byte data.</param>
        /// <param name="length">Current byte data length.</param>
        /// <returns>Trimmed byte data.</returns>
        protected static byte[] TrimFirstBytes(byte[] data, int length)
        {
            // Cutting as many bytes as the array holds, or more, gives an empty array rather than
            // a negative length.
            if (length >= data.Length)
            {
                return new byte[0];
            }

            byte[] returnArray = new byte[data.Length - length];
            Array.Copy(data, length, returnArray, 0, returnArray.Length);
            return returnArray;
        }

        /// <inheritdoc/>
        public virtual bool Write(System.IO.Stream stream)
        {
            // Writes the raw bytes only; timestamps and metadata are not part of the output.
            stream.Write(SampleData, 0, SampleData.Length);
            return false;
        }

        /// <summary>
        /// Copy the stream sample.
        /// </summary>
        /// <returns>Cloned stream sample.</returns>
        public abstract TcIoTStreamSample Copy();

        /// <summary>
        /// Get sample value of the specified symbol.
        /// </summary>
        /// <param name="sym">Stream symbol.</param>
        /// <returns>Sample value.</returns>
        public abstract byte[] GetValue(TcIoTSymbol sym);

        /// <summary>
        /// Get sample value at the specified location.
        /// </summary>
        /// <param name="offset">Symbol offset in the sample data.</param>
        /// <param name="length">Length of the sample data.</param>
        /// <returns>Sample value.</returns>
        public abstract byte[] GetValue(uint offset, int length);

        /// <summary>
        /// Get the sample value of the specified symbol. The value is automatically
        /// converted to the specified type.
        /// </summary>
        /// <typeparam name="T">Return type.</typeparam>
        /// <param name="sym">Stream symbol.</param>
        /// <returns>Sample value.</returns>
        public abstract T GetValue<T>(TcIoTSymbol sym);

        /// <summary>
        /// Get the sample value at the specified offset. The value is automatically
        /// converted to the specified type.
        /// </summary>
        /// <typeparam name="T">Return type.</typeparam>
        /// <param name="offset">Sample data offset.</param>
        /// <param name="length">Length of the sample data.</param>
        /// <param name="isBitType"><c>true</c> indicates a bit symbol, <c>false</c> if not.</param>
        /// <param name="bitOffset">Bit symbol bit offset.</param>
        /// <param name="bitSize">Bit symbol bit size.</param>
        /// <returns>Sample value.</returns>
        public abstract T GetValue<T>(uint offset, int length, bool isBitType = false, long bitOffset = 0, int bitSize = 0);

        /// <summary>
        /// Information about the dynamic symbol.
        /// </summary>
        /// <param name="offset">Location of the dynamic symbol.</param>
        /// <param name="symSize">Symbol size.</param>
        /// <param name="dynDataSize">Dynamic data size.</param>
        /// <param name="dynDataPos">Dynamic data location.</param>
        /// <returns><c>True</c> is dynamic data is valid, <c>false</c> otherwise.</returns>
        private bool GetDynamicSizeInfo(uint offset, int symSize, out uint dynDataSize, out uint dynDataPos)
        {
            dynDataSize = 0;
            dynDataPos = 0;
            // The symbol's own bytes hold the size and position of its dynamic payload, not the
            // payload itself.
            if (ExtractDynamicDataSize(GetValue(offset, symSize), out dynDataSize, out dynDataPos))
            {
                // Widening to long before adding keeps a position near uint.MaxValue from wrapping
                // round; for example, position 4000000000 and size 500000000 add up to more than
                // uint.MaxValue. A null SampleData gives a size of -1, so the check fails.
                if (dynDataSize > 0                                                   // Size could be zero
                    && dynDataSize <= int.MaxValue                                    // Datasize could be invalid
                    && ((long)dynDataPos + dynDataSize) <= this.SampleDataSize)       // Size and pos parameter could be invalid
                {
                    return true;
                }
                else
                {
                    // Both outputs are reset so a caller that ignores the return value never sees
                    // a half-valid pair.
                    dynDataSize = 0;
                    dynDataPos = 0;
                }
            }

            return false;
        }

        /// <summary>
        /// ADS dynamic array has two uint-values stored in the input variable.
        /// First one is the size of dynamic array element.
        /// Second one is the position of the element in the input byte data at
        /// the current scan cycle.
        /// </summary>
        /// <param name="data">Current byte data.</param>
        /// <param name="dynDataSize">Current dynamic data size.</param>
        /// <param name="dynDataPos">Current byte data dynamic access pos.</param>
        /// <returns><c>true</c> upon success, <c>false</c> otherwise.</returns>
        private static bool ExtractDynamicDataSize(byte[] data, out uint dynDataSize, out uint dynDataPos)
        {
            dynDataSize = 0;
            dynDataPos = 0;
            if (data == null || data.Length == 0)
            {
                return false;
            }

            uint dynSize = 0;
            uint dynPos = 0;
            // Eight or more bytes are read as two 32-bit values and four to seven bytes as two
            // 16-bit values, in the machine's byte order. Anything shorter leaves the size at 0
            // and returns false.
            if (data.Length >= 8)
            {
                // uint
                dynSize = BitConverter.ToUInt32(data, 0);
                dynPos = BitConverter.ToUInt32(data, 4);
            }
            else if (data.Length >= 4)
            {
                // bitarr
                dynSize = BitConverter.ToUInt16(data, 0);
                dynPos = BitConverter.ToUInt16(data, 2);
            }

            // A zero size counts as no dynamic data, whatever the position says.
            if (dynSize > 0)
            {
                dynDataSize = dynSize;
                dynDataPos = dynPos;
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Holds nothing but a timestamp and no data. Every data access throws, so it can only serve in
    /// timestamp comparisons.
    /// </summary>
    internal class TcIotSearchStreamSample : TcIoTStreamSample
    {
        public TcIotSearchStreamSample(long timestamp)
            : base(timestamp, null)
        {
        }

        public override TcIoTStreamSample Copy()
        {
            throw new NotSupportedException();
        }

        public override byte[] GetValue(TcIoTSymbol sym)
        {
            throw new NotSupportedException();
        }

        public override byte[] GetValue(uint offset, int length)
        {
            throw new NotSupportedException();
        }

        public override T GetValue<T>(TcIoTSymbol sym)
        {
            throw new NotSupportedException();
        }

        public override T GetValue<T>(uint offset, int length, bool isBitType = false, long bitOffset = 0, int bitSize = 0)
        {
            throw new NotSupportedException();
        }

        public override bool Write(System.IO.Stream stream)
        {
            throw new NotSupportedException();
        }
    }
}
