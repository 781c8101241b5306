namespace TwinCAT.IoT.Communication
{
    using System;

    /// <summary>
    /// Encapsulates the extraction of <see cref="int"/> values from a raw sample.
    /// </summary>
    class IntOffsetValueExtractor : OffsetValueExtractor<int>
    {
        /// <summary>
        /// Gets the size of <see cref="int"/> in bytes.
        /// </summary>
        public override int Size
        {
            // An int is stored as four bytes.
            get { return 4; }
        }

        /// <summary>
        /// Extracts the <see cref="int"/> value from the raw sample.
        /// </summary>
        /// <param name="rawSample">The raw sample.</param>
        /// <param name="offset">The offset of the value.</param>
        /// <returns>The <see cref="int"/> value.</returns>
        protected override int ExtractSingle(byte[] rawSample, int offset)
        {
            // BitConverter uses the machine's byte order, little-endian on the usual .NET
            // platforms.
            return BitConverter.ToInt32(rawSample, offset);
        }

        protected override int Convert(object value)
        {
            if (value is IConvertible iconvertible)
            {
                // IConvertible.ToInt32 throws OverflowException when the value does not fit in 32
                // bits.
                return iconvertible.ToInt32(null);
            }
            return base.Convert(value);
        }

        protected override byte[] ToByteArray(int value)
        {
            return BitConverter.GetBytes(value);
        }
    }
}
