/*
 * Builds value extractors. A TypeCode maps to the matching primitive extractor, an unmanaged
 * struct gets a generic extractor, a string gets an extractor chosen by encoding, and a plain byte
 * span gets its own extractor. Offset, bit offset, array dimensions and string width are set as
 * properties after construction, so an extractor is ready only once its factory method has
 * returned.
 */
namespace TwinCAT.IoT.Communication
{
    using System;
    using TwinCAT.IoT.Communication.Stream;

    /// <summary>
    /// Provides methods to simplify the creation of <see cref="IValueExtractor"/> instances.
    /// </summary>
    public static class ValueExtractorFactory
    {
        public static IValueExtractor CreateExtractor(int offset, int byteSize)
        {
            return new ByteArrayExtractor(offset, byteSize);
        }


        /// <summary>
        /// relativeBitOffset counts bits from the byte at offset; e.g. a Boolean at offset 3 with
        /// bit offset 5 reads (rawSample[3] &amp; 0x20) &gt; 0, while other types are bit-shifted
        /// across Size + 1 bytes.
        /// </summary>
        public static IValueExtractor CreateExtractor(TypeCode typeCode, int offset, int relativeBitOffset, ArrayDimensions arrayDimensions = default)
        {
            var extractor = CreateOffsetValueExtractor(typeCode);
            extractor.Offset = offset;
            extractor.RelativeBitOffset = relativeBitOffset;
            // These dimensions choose the scalar or array path and the sample size, e.g. 10 Int32
            // elements need 40 bytes from offset.
            extractor.ArrayDimensions = arrayDimensions;
            return extractor;
        }

        public static IValueExtractor CreateStructExtractor<T>(int offset, ArrayDimensions arrayLength = default)
            where T : unmanaged
        {
            // The element size comes from sizeof(T) in the constructor, and no bit offset is
            // passed.
            return new StructValueExtractor<T>(offset, arrayLength);
        }


        internal static IValueExtractor CreateStringExtractor(bool unicodeEncoding, int offset, int totalByteSize, ArrayDimensions arrayDimensions = default)
        {
            var extractor = CreateStringExtractor(unicodeEncoding);
            extractor.ArrayDimensions = arrayDimensions;
            extractor.Offset = offset;
            // TotalByteSize covers all elements, e.g. 3 Unicode strings with 162 bytes give each
            // element 54 bytes.
            extractor.TotalByteSize = totalByteSize;
            return extractor;
        }

        private static StringExtractor CreateStringExtractor(bool unicodeEncoding)
        {
            // Encoding.Unicode is little-endian UTF-16, so each character takes at least two
            // bytes; otherwise the extractor uses UTF-8.
            if (unicodeEncoding)
            {
                return new UnicodeStringExtractor();
            }
            else
            {
                return new UTF8StringExtractor();
            }
        }


        /// <summary>
        /// Creates a specific value extractor based on the provided <see cref="TypeCode"/>.
        /// </summary>
        /// <param name="typeCode">The type code.</param>
        /// <returns>An instance of a <see cref="IValueExtractor"/>.</returns>
        static BaseOffsetValueExtractor CreateOffsetValueExtractor(TypeCode typeCode)
        {
            // Any code without a case, including Object, String, Decimal and DateTime, throws;
            // strings and structs must use their own factory methods.
            switch (typeCode)
            {
                // The Boolean extractor takes one byte per element and reads a single bit of it
                // when a bit offset is set.
                case TypeCode.Boolean:
                    return new BoolOffsetValueExtractor();
                case TypeCode.Char:
                    return new CharOffsetValueExtractor();
                case TypeCode.SByte:
                    return new SByteOffsetValueExtractor();
                case TypeCode.Byte:
                    return new ByteOffsetValueExtractor();
                case TypeCode.Int16:
                    return new ShortOffsetValueExtractor();
                case TypeCode.UInt16:
                    return new UShortOffsetValueExtractor();
                case TypeCode.Int32:
                    return new IntOffsetValueExtractor();
                case TypeCode.UInt32:
                    return new UIntOffsetValueExtractor();
                case TypeCode.Int64:
                    return new LongOffsetValueExtractor();
                case TypeCode.UInt64:
                    return new ULongOffsetValueExtractor();
                case TypeCode.Single:
                    return new FloatOffsetValueExtractor();
                case TypeCode.Double:
                    return new DoubleOffsetValueExtractor();
                case TypeCode.Object:
                case TypeCode.String:
                default:
                    throw new InvalidOperationException($"TypeCode: '{typeCode}' not valid for ValueExtractor.");

            }
        }
    }
}
