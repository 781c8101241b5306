using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// A sample of a binary stream: its timestamp (file time) and its raw data, in which each
    /// symbol's value stands at the symbol's offset.
    /// </summary>
    public class TcIoTBinaryStreamSample : TcIoTStreamSample, ITcIoTWriteSample
    {
        /// <summary>
        /// A sample from its raw bytes: an 8 byte timestamp followed by the sample data.
        /// </summary>
        public TcIoTBinaryStreamSample(byte[] sampleRawBytes)
            : base(BitConverter.ToInt64(sampleRawBytes, 0), sampleRawBytes.Skip(8).ToArray())
        {
        }

        public TcIoTBinaryStreamSample(long timestamp, byte[] data, List<string> metaData = null)
            : base(timestamp, data, metaData)
        {
        }

        public TcIoTBinaryStreamSample(long timestamp, long dcTimestamp, byte[] data, List<string> metaData)
            : base(timestamp, dcTimestamp, data, metaData)
        {
        }

        /// <summary>
        /// A copy with its own data bytes.
        /// </summary>
        public override TcIoTStreamSample Copy()
        {
            return new TcIoTBinaryStreamSample(Timestamp, DcTimestamp, (byte[])SampleData?.Clone(), MetaData.ToList());
        }

        public override byte[] GetValue(TcIoTSymbol sym)
        {
            return GetValue(sym.Offset, sym.Size);
        }

        /// <exception cref="ArgumentException">The range lies outside the sample data.</exception>
        public override byte[] GetValue(uint offset, int length)
        {
            byte[] value = new byte[length];
            Array.Copy(SampleData, offset, value, 0, length);
            return value;
        }

        public override T GetValue<T>(TcIoTSymbol sym)
        {
            return GetValue<T>(sym.Offset, sym.Size, sym.IsBitType, sym.BitOffset, sym.BitSize);
        }

        /// <summary>
        /// The value converted to <typeparamref name="T"/>; of a bit type the <paramref name="bitSize"/>
        /// bits from bit <paramref name="bitOffset"/> % 8 of the byte at <paramref name="offset"/> on.
        /// Strings are read as they are written, with the default encoding.
        /// </summary>
        public override T GetValue<T>(uint offset, int length, bool isBitType = false, long bitOffset = 0, int bitSize = 0)
        {
            byte[] data = GetValue(offset, length);
            if (isBitType)
            {
                var bits = new BitArray(data);
                var valueBits = new BitArray(bitSize);
                int bitShift = (int)(bitOffset % 8);
                for (int i = 0; i < bitSize; i++)
                {
                    valueBits.Set(i, bits.Get(i + bitShift));
                }
                // at least as many bytes as the types read below
                data = new byte[Math.Max(8, (bitSize + 7) / 8)];
                valueBits.CopyTo(data, 0);
            }

            object value;
            switch (Type.GetTypeCode(typeof(T)))
            {
                case TypeCode.Boolean: value = data[0] != 0; break;
                case TypeCode.Byte: value = data[0]; break;
                case TypeCode.SByte: value = (sbyte)data[0]; break;
                case TypeCode.Int16: value = BitConverter.ToInt16(data, 0); break;
                case TypeCode.UInt16: value = BitConverter.ToUInt16(data, 0); break;
                case TypeCode.Int32: value = BitConverter.ToInt32(data, 0); break;
                case TypeCode.UInt32: value = BitConverter.ToUInt32(data, 0); break;
                case TypeCode.Int64: value = BitConverter.ToInt64(data, 0); break;
                case TypeCode.UInt64: value = BitConverter.ToUInt64(data, 0); break;
                case TypeCode.Single: value = BitConverter.ToSingle(data, 0); break;
                case TypeCode.Double: value = BitConverter.ToDouble(data, 0); break;
                case TypeCode.String: value = System.Text.Encoding.Default.GetString(data); break;
                default: value = data; break;
            }
            return (T)value;
        }
    }
}
