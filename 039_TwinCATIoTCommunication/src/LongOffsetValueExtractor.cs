namespace TwinCAT.IoT.Communication
{
    using System;

    /// <summary>
    /// Encapsulates the extraction of <see cref="long"/> values from a raw sample.
    /// </summary>
    class LongOffsetValueExtractor : OffsetValueExtractor<long>
    {
        /// <summary>
        /// Gets the size of <see cref="long"/> in bytes.
        /// </summary>
        public override int Size
        {
            // A long is stored as eight bytes.
            get { return 8; }
        }

        /// <summary>
        /// Extracts the <see cref="long"/> value from the raw sample.
        /// </summary>
        /// <param name="rawSample">The raw sample.</param>
        /// <param name="offset">The offset of the value.</param>
        /// <returns>The <see cref="long"/> value.</returns>
        protected override long ExtractSingle(byte[] rawSample, int offset)
        {
            // BitConverter uses the machine's byte order, little-endian on the usual .NET
            // platforms.
            return BitConverter.ToInt64(rawSample, offset);
        }
        protected override long Convert(object value)
        {
            if (value is IConvertible iconvertible)
            {
                // IConvertible.ToInt64 throws OverflowException when the value does not fit in 64
                // bits.
                return iconvertible.ToInt64(null);
            }
            return base.Convert(value);
        }

        protected override byte[] ToByteArray(long value)
        {
            return BitConverter.GetBytes(value);
        }
    }
}
