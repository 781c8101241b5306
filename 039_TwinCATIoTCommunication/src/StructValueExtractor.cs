/*
 * Reinterprets raw sample bytes as an unmanaged struct T and back by direct memory copy, with the
 * width taken from sizeof(T); offset handling and array handling come from the inherited extractor
 * logic.
 */
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication
{
    partial class StructValueExtractor<T> : OffsetValueExtractor<T>
        where T : unmanaged
    {
        public unsafe StructValueExtractor(int offset, ArrayDimensions arrayDimensions)
        {
            this.Size = sizeof(T);
            this.Offset = offset;
            this.ArrayDimensions = arrayDimensions;
        }

        public override int Size { get; }

        protected override unsafe T ExtractSingle(byte[] rawSample, int offset)
        {
            // The pointer read below has no bounds check of its own, so each element is checked
            // here.
            this.ValidateSampleSize(rawSample, offset, this.Size);

            fixed (byte* ptr = rawSample)
            {
                // Field layout and byte order are those of T in this process's memory.
                return *(T*)(ptr + offset);
            }
        }

        protected override unsafe byte[] ToByteArray(T value)
        {
            var bytes = new byte[this.Size];
            fixed (byte* ptr = bytes)
            {
                *(T*)ptr = value;
            }
            return bytes;
        }
    }
}
