/*
 * Encodes a read-write request header as four little-endian uints: index group, index offset, read
 * length and write length, 16 bytes in total. Marshal writes them at offsets 0, 4, 8 and 12 of the
 * caller's span and returns 16. Dump shows every field in hex.
 */
using System;
using System.ComponentModel;
using System.Buffers.Binary;

namespace TwinCAT.Ams;

[EditorBrowsable(EditorBrowsableState.Never)]
public class AdsReadWriteRequestHeader : ITcAdsHeader, IAdsHeaderDump
{
    private uint _indexGroup;
    private uint _indexOffset;
    private uint _cbReadLength;
    private uint _cbWriteLength;
    
    public AdsReadWriteRequestHeader(uint indexGroup, uint indexOffset, uint readLength, uint writeLength)
    {
        _indexGroup = indexGroup;
        _indexOffset = indexOffset;
        _cbReadLength = readLength;
        _cbWriteLength = writeLength;
    }

    public int Marshal(Span<byte> destination)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0), _indexGroup);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4), _indexOffset);
        // The lengths are plain byte counts and are not checked against any buffer. A span shorter
        // than 16 bytes makes one of these writes throw after the earlier writes have already
        // landed.
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(8), _cbReadLength);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(12), _cbWriteLength);
        return MarshalSize;
    }

    public int MarshalSize => 4 * sizeof(uint);

    string IAdsHeaderDump.Dump()
    {
        return $"ReadWriteReqHeader(IG:{_indexGroup:x},IO:{_indexOffset:x},ReadLen:{_cbReadLength:x},WriteLen:{_cbWriteLength:x}";
    }
}
