using System;
using System.Buffers.Binary;
using System.Text;

namespace TwinCAT.Ads.Internal
{
    /// <summary>
    /// The symbol upload information (index group 0xF00F): counts and byte sizes of the uploadable
    /// symbols and data types. Layout version 1: symbol count and size (8 bytes); version 2 adds
    /// data type count and size, max and used dynamic symbols (24 bytes); version 3 adds invalid
    /// dynamic symbols, the code page of the strings and flags, padded to 64 bytes.
    /// </summary>
    public class SymbolUploadInfo
    {
        public SymbolUploadInfo(int symbolCount, int symbolsSize, int dataTypeCount, int dataTypesSize, int maxDynamicSymbolsCount, int usedDynamicSymbolsCount, Encoding stringEncoding)
        {
            SymbolCount = symbolCount;
            SymbolsSize = symbolsSize;
            DataTypeCount = dataTypeCount;
            DataTypesSize = dataTypesSize;
            MaxDynamicSymbolsCount = maxDynamicSymbolsCount;
            UsedDynamicSymbolsCount = usedDynamicSymbolsCount;
            StringEncoding = stringEncoding;
        }

        public int SymbolCount { get; }

        public int SymbolsSize { get; }

        public int DataTypeCount { get; }

        public int DataTypesSize { get; }

        public int MaxDynamicSymbolsCount { get; }

        public int UsedDynamicSymbolsCount { get; }

        public Encoding StringEncoding { get; }

        public static int GetMarshalSize(int version) => version switch
        {
            1 => 8,
            2 => 24,
            _ => 64,
        };

        /// <summary>Writes the information in the newest layout that fits into <paramref name="destination"/>.</summary>
        public int Marshal(Span<byte> destination)
        {
            var size = destination.Length >= GetMarshalSize(3) ? GetMarshalSize(3) : destination.Length >= GetMarshalSize(2) ? GetMarshalSize(2) : GetMarshalSize(1);
            var d = destination.Slice(0, size);
            d.Clear();
            BinaryPrimitives.WriteInt32LittleEndian(d, SymbolCount);
            BinaryPrimitives.WriteInt32LittleEndian(d.Slice(4), SymbolsSize);
            if (size >= 24)
            {
                BinaryPrimitives.WriteInt32LittleEndian(d.Slice(8), DataTypeCount);
                BinaryPrimitives.WriteInt32LittleEndian(d.Slice(12), DataTypesSize);
                BinaryPrimitives.WriteInt32LittleEndian(d.Slice(16), MaxDynamicSymbolsCount);
                BinaryPrimitives.WriteInt32LittleEndian(d.Slice(20), UsedDynamicSymbolsCount);
            }
            if (size >= 64)
            {
                BinaryPrimitives.WriteInt32LittleEndian(d.Slice(28), StringEncoding?.CodePage ?? 0);
            }
            return size;
        }
    }
}
