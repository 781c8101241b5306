/*
 * Builds a symbol entry from an IAdsSymbol and writes it into a buffer in the ADS symbol upload
 * layout. The constructor copies the symbol's path, type name, comment, address, byte size and
 * data type id. MarshalSize and Marshal must use the same marshaler, since Marshal relies on
 * MarshalSize to size and slice the destination.
 */
using System;
using System.Buffers.Binary;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.Internal
{
    /// <summary>
    /// A symbol as it is uploaded by ADS (symbol upload, index group 0xF00B / 0xF009):
    /// entry length, index group, index offset, size, ADS data type id, flags, the lengths of
    /// name, type and comment, then name, type name and comment (zero terminated).
    /// </summary>
    public class AdsSymbolEntry
    {
        /// <summary>Size of the fixed part of an entry.</summary>
        public const int MinMarshalSize = 30;

        public AdsSymbolEntry(IAdsSymbol symbol, StringMarshaler marshaler)
        {
            Name = symbol.InstancePath;
            TypeName = symbol.TypeName;
            // A null comment becomes empty, so both marshal methods always get a string.
            Comment = symbol.Comment ?? string.Empty;
            IndexGroup = symbol.IndexGroup;
            IndexOffset = symbol.IndexOffset;
            Size = (uint)symbol.ByteSize;
            DataTypeId = AdsDataTypeIdConverter.GetId(symbol.DataType);
        }

        public string Name { get; }

        public string TypeName { get; }

        public string Comment { get; }

        public uint IndexGroup { get; }

        public uint IndexOffset { get; }

        public uint Size { get; }

        public AdsDataTypeId DataTypeId { get; }

        public int MarshalSize(StringMarshaler marshaler)
            => MinMarshalSize + marshaler.MarshalSize(Name) + marshaler.MarshalSize(TypeName) + marshaler.MarshalSize(Comment);

        public int Marshal(StringMarshaler marshaler, Span<byte> destination)
        {
            // The entry length is the fixed 30 bytes plus the three marshaled strings with their
            // terminators. The destination must be at least this long, or Slice throws.
            var size = MarshalSize(marshaler);
            var d = destination.Slice(0, size);
            d.Clear();
            var terminator = marshaler.StringTerminatorSize;
            BinaryPrimitives.WriteUInt32LittleEndian(d, (uint)size);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(4), IndexGroup);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(8), IndexOffset);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(12), Size);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(16), (uint)DataTypeId);
            // The flags field is always written as zero.
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(20), 0);
            // The three length fields leave out the terminator. For example, with a 1-byte
            // terminator, a name that marshals to 7 bytes is stored with length 6.
            BinaryPrimitives.WriteUInt16LittleEndian(d.Slice(24), (ushort)(marshaler.MarshalSize(Name) - terminator));
            BinaryPrimitives.WriteUInt16LittleEndian(d.Slice(26), (ushort)(marshaler.MarshalSize(TypeName) - terminator));
            BinaryPrimitives.WriteUInt16LittleEndian(d.Slice(28), (ushort)(marshaler.MarshalSize(Comment) - terminator));
            // The strings follow the fixed part back to back, in the order name, type name,
            // comment.
            int offset = MinMarshalSize;
            offset += marshaler.Marshal(Name, d.Slice(offset));
            offset += marshaler.Marshal(TypeName, d.Slice(offset));
            offset += marshaler.Marshal(Comment, d.Slice(offset));
            return offset;
        }
    }
}
