using System;
using System.Buffers.Binary;

namespace TwinCAT.Ams
{
	/// <summary>
	/// Request header for writing a memory area, with the same 12-byte layout as the read header:
	/// index group, index offset and the count of bytes to be written.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class AdsWriteRequestHeader : ITcAdsHeader, IAdsHeaderDump
	{
        /// <summary>
        /// The index group number
        /// </summary>
        private uint _indexGroup;

        /// <summary>
        /// The index offset
        /// </summary>
        private uint _indexOffset;

        /// <summary>
        /// The count of bytes to be written
        /// </summary>
        private uint _cbLength;

        /// <summary>
        /// Initializes a new instance of the AdsWriteRequestHeader class
        /// </summary>
        /// <param name="indexGroup">The index group number</param>
        /// <param name="indexOffset">The index offset</param>
        /// <param name="length">The count of bytes to be written</param>
        public AdsWriteRequestHeader(uint indexGroup, uint indexOffset, uint length)
        {
            _indexGroup = indexGroup;
            _indexOffset = indexOffset;
            _cbLength = length;
        }

        /// <summary>
        /// Serializes data
        /// </summary>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="ArgumentOutOfRangeException"/>
        /// <exception cref="ArgumentException"/>
        /// <param name="destination">Destination byte buffer</param>
        /// <returns>The count of bytes serialized.</returns>
        public int Marshal(Span<byte> destination)
        {
            // A destination shorter than 12 bytes makes Slice throw ArgumentOutOfRangeException,
            // possibly after the earlier fields were written.
            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0, 4), _indexGroup);
            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, 4), _indexOffset);
            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(8, 4), _cbLength);

            // The size is fixed, whatever the length of destination.
            return this.MarshalSize;
        }

        /// <summary>
        /// Total count of bytes required for serialization of this structure.
        /// </summary>
        public int MarshalSize => 12;

        /// <summary cref="IAdsHeaderDump.Dump" />
        string IAdsHeaderDump.Dump()
        {
            // All three values print in hex, so a length of 255 shows as Len:ff.
            return $"WriteReqHeader(IG:{_indexGroup:x},IO:{_indexOffset:x},Len:{_cbLength:x})";
        }
    }
}
