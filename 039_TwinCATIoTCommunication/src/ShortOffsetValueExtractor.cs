namespace TwinCAT.IoT.Communication
{
    using System;

    /// <summary>
    /// Encapsulates the extraction of <see cref="short"/> values from a raw sample.
    /// </summary>
    class ShortOffsetValueExtractor : OffsetValueExtractor<short>
    {
        /// <summary>
        /// Gets the size of <see cref="short"/> in bytes.
        /// </summary>
        public override int Size
        {
            // A short is stored as two bytes.
            get { return 2; }
        }

        /// <summary>
        /// Extracts the <see cref="short"/> value from the raw sample.
        /// </summary>
        /// <param name="rawSample">The raw sample.</param>
        /// <param name="offset">The offset of the value.</param>
        /// <returns>The <see cref="short"/> value.</returns>
        protected override short ExtractSingle(byte[] rawSample, int offset)
        {
            // BitConverter uses the machine's byte order, little-endian on the usual .NET
            // platforms.
            return BitConverter.ToInt16(rawSample, offset);
        }
        protected override short Convert(object value)
        {
            if (value is IConvertible iconvertible)
            {
                // IConvertible.ToInt16 throws OverflowException outside -32768..32767.
                return iconvertible.ToInt16(null);
            }
            return base.Convert(value);
        }

        protected override byte[] ToByteArray(short value)
        {
            return BitConverter.GetBytes(value);
        }
    }
}
