namespace TwinCAT.IoT.Communication
{
    using System;

    /// <summary>
    /// Encapsulates the extraction of <see cref="ulong"/> values from a raw sample.
    /// </summary>
    class ULongOffsetValueExtractor : OffsetValueExtractor<ulong>
    {
        /// <summary>
        /// Gets the size of <see cref="ulong"/> in bytes.
        /// </summary>
        public override int Size
        {
            // An unsigned long is stored as eight bytes.
            get { return 8; }
        }

        /// <summary>
        /// Extracts the <see cref="ulong"/> value from the raw sample.
        /// </summary>
        /// <param name="rawSample">The raw sample.</param>
        /// <param name="offset">The offset of the value.</param>
        /// <returns>The <see cref="ulong"/> value.</returns>
        protected override ulong ExtractSingle(byte[] rawSample, int offset)
        {
            // BitConverter uses the machine's byte order, little-endian on the usual .NET
            // platforms.
            return BitConverter.ToUInt64(rawSample, offset);
        }
        protected override ulong Convert(object value)
        {
            if (value is IConvertible iconvertible)
            {
                // IConvertible.ToUInt64 throws OverflowException for negative values.
                return iconvertible.ToUInt64(null);
            }
            return base.Convert(value);
        }

        protected override byte[] ToByteArray(ulong value)
        {
            return BitConverter.GetBytes(value);
        }
    }
}
