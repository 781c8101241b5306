namespace TwinCAT.IoT.Communication
{
    using System;

    /// <summary>
    /// Encapsulates the extraction of <see cref="uint"/> values from a raw sample.
    /// </summary>
    class UIntOffsetValueExtractor : OffsetValueExtractor<uint>
    {
        /// <summary>
        /// Gets the size of <see cref="uint"/> in bytes.
        /// </summary>
        public override int Size
        {
            // An unsigned int is stored as four bytes.
            get { return 4; }
        }

        /// <summary>
        /// Extracts the <see cref="uint"/> value from the raw sample.
        /// </summary>
        /// <param name="rawSample">The raw sample.</param>
        /// <param name="offset">The offset of the value.</param>
        /// <returns>The <see cref="uint"/> value.</returns>
        protected override uint ExtractSingle(byte[] rawSample, int offset)
        {
            // BitConverter uses the machine's byte order, little-endian on the usual .NET
            // platforms.
            return BitConverter.ToUInt32(rawSample, offset);
        }
        protected override uint Convert(object value)
        {
            if (value is IConvertible iconvertible)
            {
                // IConvertible.ToUInt32 throws OverflowException for negative or oversized values.
                return iconvertible.ToUInt32(null);
            }
            return base.Convert(value);
        }

        protected override byte[] ToByteArray(uint value)
        {
            return BitConverter.GetBytes(value);
        }
    }
}
