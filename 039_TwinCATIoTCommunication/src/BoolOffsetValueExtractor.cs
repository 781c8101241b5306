namespace TwinCAT.IoT.Communication
{
    using System;

    /// <summary>
    /// Encapsulates the extraction of <see cref="bool"/> values from a sample.
    /// </summary>
    class BoolOffsetValueExtractor : OffsetValueExtractor<bool>
    {
        /// <summary>
        /// Gets the size of <see cref="bool"/> in bytes.
        /// </summary>
        public override int Size
        {
            // A bool occupies one byte in the sample.
            get { return 1; }
        }

        /// <summary>
        /// Extracts the <see cref="bool"/> value from the raw sample.
        /// </summary>
        /// <param name="rawSample">The raw sample.</param>
        /// <param name="offset">The offset at which the value is located.</param>
        /// <returns>The <see cref="bool"/> value extracted.</returns>
        protected override bool ExtractSingle(byte[] rawSample, int offset)
        {
            return BitConverter.ToBoolean(rawSample, offset);
        }

        /// <summary>
        /// Validates the size of the passed raw sample in respect of being large enough to be used with this value extractor.
        /// </summary>
        /// <param name="rawSample">The <see cref="byte"/> array representing the raw sample.</param>
        /// <param name="offset">The offset of the value to extract from the raw sample.</param>
        /// <param name="byteSize">The byte size of the value to extract.</param>
        protected override void ValidateSampleSize(byte[] rawSample, int offset, int byteSize)
        {
            // Throws ArgumentOutOfRangeException when offset+byteSize runs past the end of the
            // sample.
            if (rawSample.Length < offset + byteSize)
            {
                throw new ArgumentOutOfRangeException(this.GetOutOfRangeMessage(rawSample.Length, offset, byteSize), (Exception)null);
            }
        }

        public override byte[] ExtractBytes(byte[] rawSample)
        {
            // A bit-offset scalar bool is read as a single bit and converted to one byte; shifting
            // whole bytes would carry the neighbouring bits along.
            if (this.RelativeBitOffset == 0 || !this.ArrayDimensions.IsEmpty)
            {
                return base.ExtractBytes(rawSample);
            }
            else
            {
                var value = ExtractSingle(rawSample, this.Offset, this.RelativeBitOffset);
                return ToByteArray(value);
            }
        }

        protected override bool ExtractSingle(byte[] rawSample, int offset, int relativeBitOffset)
        {
            // relativeBitOffset selects one bit of the byte at offset, bit 0 being the least
            // significant.
            switch (relativeBitOffset)
            {
                case 0:
                    return ((rawSample[offset] & (0x1 << 0)) > 0);
                case 1:
                    return ((rawSample[offset] & (0x1 << 1)) > 0);
                case 2:
                    return ((rawSample[offset] & (0x1 << 2)) > 0);
                case 3:
                    return ((rawSample[offset] & (0x1 << 3)) > 0);
                case 4:
                    return ((rawSample[offset] & (0x1 << 4)) > 0);
                case 5:
                    return ((rawSample[offset] & (0x1 << 5)) > 0);
                case 6:
                    return ((rawSample[offset] & (0x1 << 6)) > 0);
                case 7:
                    return ((rawSample[offset] & (0x1 << 7)) > 0);
                default:
                    // A bit offset outside 0..7 returns false rather than throwing.
                    return false;
            }


        }

        protected override bool Convert(object value)
        {
            if (value is IConvertible iconvertible)
            {
                // Passing a null format provider means IConvertible's default culture handling is
                // used; values that cannot convert throw.
                return iconvertible.ToBoolean(null);
            }
            return base.Convert(value);
        }

        protected override byte[] ToByteArray(bool value)
        {
            return BitConverter.GetBytes(value);
        }
    }
}
