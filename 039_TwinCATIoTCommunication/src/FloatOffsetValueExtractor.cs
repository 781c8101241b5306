namespace TwinCAT.IoT.Communication
{
    using System;

    /// <summary>
    /// Encapsulates the extraction of <see cref="float"/> values from a raw sample.
    /// </summary>
    class FloatOffsetValueExtractor : OffsetValueExtractor<float>
    {
        /// <summary>
        /// Gets the size of <see cref="float"/> in bytes.
        /// </summary>
        public override int Size
        {
            // A float is stored as a four-byte IEEE 754 single.
            get { return 4; }
        }

        /// <summary>
        /// Extracts the <see cref="float"/> value from the raw sample.
        /// </summary>
        /// <param name="rawSample">The raw sample.</param>
        /// <param name="offset">The offset of the value.</param>
        /// <returns>The <see cref="float"/> value.</returns>
        protected override float ExtractSingle(byte[] rawSample, int offset)
        {
            // BitConverter uses the machine's byte order, little-endian on the usual .NET
            // platforms.
            return BitConverter.ToSingle(rawSample, offset);
        }

        protected override float Convert(object value)
        {
            if (value is IConvertible iconvertible)
            {
                // Converting a double to float can lose precision without throwing.
                return iconvertible.ToSingle(null);
            }
            return base.Convert(value);
        }

        protected override byte[] ToByteArray(float value)
        {
            return BitConverter.GetBytes(value);
        }
    }
}
