/*
 * Copies a fixed range of ByteSize bytes between a sample and a byte array. Reads return a new
 * copy, after checking that the range lies inside the sample. Writes put a given array into the
 * same range of a buffer.
 */
namespace TwinCAT.IoT.Communication
{
    using System;
    using TwinCAT.IoT.Communication.Stream;

    /// <summary>
    /// Reads a raw byte range of the sample without interpreting it.
    /// </summary>
    class ByteArrayExtractor : BaseOffsetValueExtractor
    {
        public ByteArrayExtractor(int offset, int byteSize)
        {
            this.Offset = offset;
            this.ByteSize = byteSize;
        }

        public int ByteSize { get; }

        public override object Extract(byte[] rawSample) => this.ExtractBytes(rawSample);

        public override object ReadValue(TcIoTBinaryStreamSample sample) => this.Extract(sample.SampleData);

        public override byte[] ExtractBytes(byte[] rawSample)
        {
            this.ValidateSampleSize(rawSample, this.Offset, this.ByteSize);
            var bytes = new byte[this.ByteSize];
            Buffer.BlockCopy(rawSample, this.Offset, bytes, 0, this.ByteSize);
            return bytes;
        }

        public override void Write(object value, byte[] buffer)
        {
            if (value is not byte[] bytes)
            {
                throw UnableToConvertException(value?.GetType() ?? typeof(object), typeof(byte[]));
            }
            this.ValidateSampleSize(buffer, this.Offset, this.ByteSize);
            // A shorter array fills only the start of the range and leaves the rest of the buffer
            // unchanged; a longer one is cut to ByteSize.
            Buffer.BlockCopy(bytes, 0, buffer, this.Offset, Math.Min(bytes.Length, this.ByteSize));
        }
    }
}
