namespace TwinCAT.IoT.Communication
{
    using System;

    /// <summary>
    /// Encapsulates the extraction of <see cref="double"/> values from a raw sample.
    /// </summary>
    class DoubleOffsetValueExtractor : OffsetValueExtractor<double>
    {
        /// <summary>
        /// Gets the size of <see cref="double"/> in bytes.
        /// </summary>
        public override int Size
        {
            // A double is stored as an eight-byte IEEE 754 double.
            get { return 8; }
        }

        /// <summary>
        /// Extracts the <see cref="double"/> value from the raw sample.
        /// </summary>
        /// <param name="rawSample">The raw sample.</param>
        /// <param name="offset">The offset of the value.</param>
        /// <returns>The <see cref="double"/> value.</returns>
        protected override double ExtractSingle(byte[] rawSample, int offset)
        {
            // BitConverter uses the machine's byte order, little-endian on the usual .NET
            // platforms.
            return BitConverter.ToDouble(rawSample, offset);
        }

        protected override double Convert(object value)
        {
            if (value is IConvertible iconvertible)
            {
                return iconvertible.ToDouble(null);
            }
            return base.Convert(value);
        }

        protected override byte[] ToByteArray(double value)
        {
            return BitConverter.GetBytes(value);
        }

        public double ExtractDouble(byte[] rawSample)
        {
            // Typed scalar read; throws when the extractor is set up for an array.
            return this.ExtractTyped(rawSample);
        }
    }
}
