namespace TwinCAT.IoT.Communication
{
    using System;

    /// <summary>
    /// Encapsulates the extraction of <see cref="char"/> values from a raw sample.
    /// </summary>
    class CharOffsetValueExtractor : OffsetValueExtractor<char>
    {
        /// <summary>
        /// Gets the size of <see cref="char"/> in bytes.
        /// </summary>
        public override int Size
        {
            // Chars are stored as two-byte UTF-16 code units.
            get { return 2; }
        }

        /// <summary>
        /// Extracts the <see cref="char"/> value from the raw sample.
        /// </summary>
        /// <param name="rawSample">The raw sample.</param>
        /// <param name="offset">The offset of the value.</param>
        /// <returns>The <see cref="char"/> value.</returns>
        protected override char ExtractSingle(byte[] rawSample, int offset)
        {
            // BitConverter uses the machine's byte order, little-endian on the usual .NET
            // platforms.
            return BitConverter.ToChar(rawSample, offset);
        }

        protected override char Convert(object value)
        {
            if (value is IConvertible iconvertible)
            {
                // Numeric and string values are turned into a char through IConvertible, which
                // throws when a value cannot convert.
                return iconvertible.ToChar(null);
            }
            return base.Convert(value);
        }

        protected override byte[] ToByteArray(char value)
        {
            return BitConverter.GetBytes(value);
        }
    }
}
