namespace TwinCAT.IoT.Communication
{
    using System;

    /// <summary>
    /// Encapsulates the extraction of <see cref="byte"/> values from a raw sample.
    /// </summary>
    class ByteOffsetValueExtractor : OffsetValueExtractor<byte>
    {
        /// <summary>
        /// Gets the size of <see cref="byte"/> in bytes.
        /// </summary>
        public override int Size
        {
            // A byte occupies exactly one byte in the sample.
            get { return 1; }
        }

        /// <summary>
        /// Extracts the <see cref="byte"/> value from the raw sample.
        /// </summary>
        /// <param name="rawSample">The raw sample.</param>
        /// <param name="offset">The offset at which the value is located.</param>
        /// <returns>The <see cref="byte"/> value extracted.</returns>
        protected override byte ExtractSingle(byte[] rawSample, int offset)
        {
            // The raw byte is returned unchanged.
            return rawSample[offset];
        }
        protected override byte Convert(object value)
        {
            if (value is IConvertible iconvertible)
            {
                // IConvertible.ToByte throws OverflowException for values outside 0..255.
                return iconvertible.ToByte(null);
            }
            return base.Convert(value);
        }

        protected override byte[] ToByteArray(byte value)
        {
            return new[] { value };
        }
    }
}
