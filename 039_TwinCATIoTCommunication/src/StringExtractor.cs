/*
 * Reads and writes fixed-width, zero-terminated strings inside a raw sample. A concrete subclass
 * supplies the text encoding, and the creator sets TotalByteSize, from which each element's width
 * is derived. Extraction decodes the full width and cuts at the first NUL; writing encodes the
 * text and rejects it if it exceeds one element's width.
 */
namespace TwinCAT.IoT.Communication
{
    using System;
    using System.Text;
    /// <summary>
    /// Base implementation of the string value extractors.
    /// </summary>
    abstract class StringExtractor : OffsetValueExtractor<string>
    {
        public override int Size
        {
            get
            {
                if (ArrayDimensions.IsEmpty)
                {
                    return this.TotalByteSize;
                }
                else
                {
                    // For an array, each element gets an equal share, e.g. TotalByteSize 80 with 4
                    // elements gives 20 bytes per string; integer division drops any remainder.
                    return this.TotalByteSize / (int)ArrayDimensions.TotalElementCount;
                }
            }
        }

        protected abstract Encoding Encoding { get; }

        public int TotalByteSize { get; set; }

        protected override string ExtractSingle(byte[] rawSample, int offset)
        {
            // The whole element width is decoded, so characters after the terminator are decoded
            // too and trimmed below.
            var result = Encoding.GetString(rawSample, offset, this.Size);

            // string is 0-terminated array of chars. Need to extract until the first '0x0000'
            // or the end
            for (int i = 0; i < result.Length; i++)
            {
                // For example, a decoded "AB\0\0" returns "AB".
                if (result[i] == '\0')
                {
                    if (i == 0)
                    {
                        return string.Empty;
                    }

                    return result.Substring(0, i);
                }
            }

            return result;
        }

        protected override string Convert(object value)
        {
            if (value != null)
            {
                return value.ToString();
            }

            return base.Convert(value);
        }
        protected override byte[] ToByteArray(string svalue)
        {
            // A shorter result is returned without padding or terminator, so a scalar Write copies
            // only these bytes.
            var bytes = this.Encoding.GetBytes(svalue);
            if (bytes.Length > this.Size)
            {
                throw new ArgumentException($"'{svalue}' is to long to be converted to byte Array properly.");
            }
            return bytes;
        }
    }
}
