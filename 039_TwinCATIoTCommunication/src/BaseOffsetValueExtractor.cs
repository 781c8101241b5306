namespace TwinCAT.IoT.Communication
{
    using System;
    using TwinCAT.IoT.Communication.Stream;

    /// <summary>
    /// Base of the value extractors: where a value stands in the sample (byte offset, bit offset
    /// within that byte, array dimensions) and the checks and errors they share.
    /// </summary>
    public abstract class BaseOffsetValueExtractor : IValueExtractor
    {
        /// <summary>
        /// Lengths of the array dimensions as int, made on the first multi-dimensional read.
        /// </summary>
        protected int[] _IntDimensions;

        /// <summary>
        /// Element type of each depth of a jagged array, made on the first jagged read.
        /// </summary>
        protected Type[] _JackedTypes;

        private ArrayDimensions _ArrayDimensions;

        /// <summary>
        /// Byte offset of the value in the sample.
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// Bit offset of the value within the byte at <see cref="Offset"/>.
        /// </summary>
        public int RelativeBitOffset { get; set; }

        /// <summary>
        /// Dimensions of an array value; empty for a scalar.
        /// </summary>
        public ArrayDimensions ArrayDimensions
        {
            get => _ArrayDimensions;
            set
            {
                _ArrayDimensions = value;
                _IntDimensions = null;
                _JackedTypes = null;
            }
        }

        public abstract object Extract(byte[] rawSample);

        public abstract object ReadValue(TcIoTBinaryStreamSample sample);

        public abstract void Write(object value, byte[] buffer);

        public abstract byte[] ExtractBytes(byte[] rawSample);

        /// <summary>
        /// Throws when <paramref name="byteSize"/> bytes from <paramref name="offset"/> on run past the sample.
        /// </summary>
        protected virtual void ValidateSampleSize(byte[] rawSample, int offset, int byteSize)
        {
            if (rawSample == null)
            {
                throw new ArgumentNullException(nameof(rawSample));
            }
            if (offset < 0 || rawSample.Length < offset + byteSize)
            {
                throw new ArgumentOutOfRangeException(this.GetOutOfRangeMessage(rawSample.Length, offset, byteSize), (Exception)null);
            }
        }

        protected string GetOutOfRangeMessage(int sampleSize, int offset, int byteSize)
        {
            return $"The value of {byteSize} bytes at offset {offset} lies outside the sample of {sampleSize} bytes.";
        }

        protected static ArgumentException UnableToConvertException(Type sourceType, Type targetType)
        {
            return UnableToConvertException(sourceType, targetType.Name);
        }

        protected static ArgumentException UnableToConvertException(Type sourceType, string targetType)
        {
            return new ArgumentException($"A value of type '{sourceType.Name}' cannot be converted to '{targetType}'.");
        }

        protected static ArgumentException UnableToConvertArrayException(Array value, ArrayDimensions dimensions)
        {
            string lengths = string.Join(",", System.Linq.Enumerable.Range(0, value.Rank).Select(value.GetLength));
            return new ArgumentException($"An array of dimensions [{lengths}] does not fit the dimensions [{dimensions}].");
        }
    }
}
