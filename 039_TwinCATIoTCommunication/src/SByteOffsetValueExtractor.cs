namespace TwinCAT.IoT.Communication
{
    using System;

    /// <summary>
    /// Encapsulates the extraction of <see cref="sbyte"/> values from a raw sample.
    /// </summary>
    class SByteOffsetValueExtractor : OffsetValueExtractor<sbyte>
    {
        /// <summary>
        /// Gets the size of <see cref="sbyte"/> in bytes.
        /// </summary>
        public override int Size
        {
            // A signed byte occupies exactly one byte in the sample.
            get { return 1; }
        }

        /// <summary>
        /// Extracts the <see cref="sbyte"/> value from the raw sample.
        /// </summary>
        /// <param name="rawSample">The raw sample.</param>
        /// <param name="offset">The offset of the value.</param>
        /// <returns>The <see cref="sbyte"/> value.</returns>
        protected override sbyte ExtractSingle(byte[] rawSample, int offset)
        {
            // The cast reinterprets the bits, so 0xFF reads as -1.
            return (sbyte)rawSample[offset];
        }
        protected override sbyte Convert(object value)
        {
            if (value is IConvertible iconvertible)
            {
                // IConvertible.ToSByte throws OverflowException for values outside -128..127.
                return iconvertible.ToSByte(null);
            }
            return base.Convert(value);
        }

        protected override byte[] ToByteArray(sbyte value)
        {
            return new[] { (byte)value };
        }
    }
}
