namespace TwinCAT.IoT.Communication
{
    using System;

    /// <summary>
    /// Encapsulates the extraction of <see cref="ushort"/> values from a raw sample.
    /// </summary>
    class UShortOffsetValueExtractor : OffsetValueExtractor<ushort>
    {
        /// <summary>
        /// Gets the size of <see cref="ushort"/> in bytes.
        /// </summary>
        public override int Size
        {
            // An unsigned short is stored as two bytes.
            get { return 2; }
        }

        /// <summary>
        /// Extracts the <see cref="ushort"/> value from the raw sample.
        /// </summary>
        /// <param name="rawSample">The raw sample.</param>
        /// <param name="offset">The offset of the value.</param>
        /// <returns>The <see cref="ushort"/> value.</returns>
        protected override ushort ExtractSingle(byte[] rawSample, int offset)
        {
            // BitConverter uses the machine's byte order, little-endian on the usual .NET
            // platforms.
            return BitConverter.ToUInt16(rawSample, offset);
        }
        protected override ushort Convert(object value)
        {
            if (value is IConvertible iconvertible)
            {
                // IConvertible.ToUInt16 throws OverflowException outside 0..65535, including for
                // negative values.
                return iconvertible.ToUInt16(null);
            }
            return base.Convert(value);
        }

        protected override byte[] ToByteArray(ushort value)
        {
            return BitConverter.GetBytes(value);
        }
    }
}
