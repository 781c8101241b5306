using System;
using System.Buffers.Binary;

namespace TwinCAT.Ams
{
	/// <summary>
	/// Request header for reading a memory area: 12 bytes holding the index group, the index offset
	/// and the byte count, each a little-endian uint at offsets 0, 4 and 8.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class AdsReadRequestHeader : ITcAdsHeader, IAdsHeaderDump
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
        /// The count of bytes to be read
        /// </summary>
        private uint _cbLength;

        /// <summary>
        /// Initializes a new instance of the AdsReadRequestHeader class
        /// </summary>
        /// <param name="indexGroup">The index group number</param>
        /// <param name="indexOffset">The index offset</param>
        /// <param name="length">The count of bytes to be read</param>
        public AdsReadRequestHeader(uint indexGroup, uint indexOffset, uint length)
        {
            _indexGroup = indexGroup;
            _indexOffset = indexOffset;
            _cbLength = length;
        }

        /// <summary>
        /// Serializes data
        /// </summary>
        /// <param name="destination">Destination byte buffer</param>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="ArgumentOutOfRangeException"/>
        /// <exception cref="ArgumentException"/>
        /// <returns>The count of bytes serialized.</returns>
        public int Marshal(Span<byte> destination)
        {
            // Slice throws ArgumentOutOfRangeException when destination holds fewer than 12 bytes,
            // and the fields before that point are already written. Bytes past offset 12 are left
            // untouched.
            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0, 4), _indexGroup);
            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, 4), _indexOffset);
            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(8, 4), _cbLength);

            // Returns the fixed header size, not the destination length, so callers advance by 12
            // bytes.
            return this.MarshalSize;
        }

        /// <summary>
        /// Total count of bytes required for serialization of this structure.
        /// </summary>
        public int MarshalSize => 12;


        /// <summary cref="IAdsHeaderDump.Dump" />
        string IAdsHeaderDump.Dump()
        {
            // Values print as hex without a prefix, so a length of 32 shows as Len:20.
            return $"ReadReqHeader(IG:{_indexGroup:x},IO:{_indexOffset:x},Len:{_cbLength:x})";
        }
    }
}
