/*
 * Builds the entry from a type-system data type, turning each struct member into a nested entry at
 * its byte offset, and writes it to a byte span. MarshalSize gives the exact byte count, including
 * nested entries and attributes. Marshal takes that many bytes from the destination and clears
 * them. It writes the fixed header at fixed offsets, then the strings, dimensions, nested entries
 * and attributes in that order, and returns the bytes written. Both methods test the same Flags,
 * so the size and the written bytes agree.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.Internal
{
    /// <summary>
    /// A data type as it is uploaded by ADS (symbol upload, index group 0xF00E / 0xF011):
    /// entry length, version, hash values, size, offset, ADS data type id, flags, the lengths of
    /// name, type and comment, array dimension count, sub item count, then name, type name and comment
    /// (zero terminated), the array dimensions (lower bound, element count), the sub items
    /// (struct members, each an entry of its own) and, with the Attributes flag, the attribute count
    /// followed by each attribute (name and value lengths as bytes, then name and value, zero terminated).
    /// </summary>
    public class AdsDataTypeEntry
    {
        /// <summary>Size of the fixed part of an entry.</summary>
        public const int MinMarshalSize = 42;

        /// <summary>
        /// Nested entries, one per struct member, each with the member's own type, name and offset.
        /// </summary>
        private readonly AdsDataTypeEntry[] _subItems;
        private readonly IDimension[] _dimensions;

        public AdsDataTypeEntry(IDataType dataType, StringMarshaler marshaler) : this(dataType, dataType.Name, dataType.Name, 0, marshaler)
        {
        }

        private AdsDataTypeEntry(IDataType dataType, string entryName, string typeName, int offset, StringMarshaler marshaler)
        {
            EntryName = entryName;
            // For an array the element type name is written, for an alias its base type name,
            // otherwise the given name (the type's own name at the root, the member's type name
            // for members).
            TypeName = dataType is IArrayType array ? array.ElementTypeName : dataType is IAliasType alias ? alias.BaseTypeName : typeName;
            Comment = dataType.Comment ?? string.Empty;
            Size = (uint)dataType.ByteSize;
            Offset = (uint)offset;
            DataTypeId = AdsDataTypeIdConverter.GetId(dataType);
            // The member entries built below overwrite this with DataItem in their initializer,
            // which runs after this constructor, so their marshaled form carries no attribute
            // block.
            Flags = AdsDataTypeFlags.DataType | (dataType.Attributes.Count > 0 ? AdsDataTypeFlags.Attributes : AdsDataTypeFlags.None);
            Attributes = dataType.Attributes.ToArray();
            // Each dimension takes 8 bytes when marshaled: lower bound and element count.
            _dimensions = dataType is IArrayType arrayType ? arrayType.Dimensions.ToArray() : Array.Empty<IDimension>();
            _subItems = dataType is IStructType structType
                ? structType.AllMembers.Select(m => new AdsDataTypeEntry(m.DataType, m.InstanceName, m.TypeName, m.ByteOffset, marshaler) { Flags = AdsDataTypeFlags.DataItem }).ToArray()
                : Array.Empty<AdsDataTypeEntry>();
        }

        public string EntryName { get; }

        public string TypeName { get; }

        public string Comment { get; }

        public uint Size { get; }

        public uint Offset { get; }

        public AdsDataTypeId DataTypeId { get; }

        public AdsDataTypeFlags Flags { get; private set; }

        public IEnumerable<ITypeAttribute> Attributes { get; }

        /// <summary>
        /// For example, with a marshaler using one byte per character plus a one-byte terminator,
        /// name "X", type "INT", an empty comment and no dimensions, members or attributes: 42 + 2
        /// + 4 + 1 = 49.
        /// </summary>
        public int MarshalSize(StringMarshaler marshaler)
            => MinMarshalSize + marshaler.MarshalSize(EntryName) + marshaler.MarshalSize(TypeName) + marshaler.MarshalSize(Comment)
               + 8 * _dimensions.Length + _subItems.Sum(s => s.MarshalSize(marshaler))
               + ((Flags & AdsDataTypeFlags.Attributes) != 0 ? 2 + Attributes.Sum(a => 2 + marshaler.MarshalSize(a.Name) + marshaler.MarshalSize(a.Value)) : 0);

        public int Marshal(StringMarshaler marshaler, Span<byte> destination)
        {
            var size = MarshalSize(marshaler);
            // Slice throws when the destination is shorter than the entry; Clear leaves bytes 8 to
            // 15, which are never written, at zero.
            var d = destination.Slice(0, size);
            d.Clear();
            BinaryPrimitives.WriteUInt32LittleEndian(d, (uint)size);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(4), 1);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(16), Size);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(20), Offset);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(24), (uint)DataTypeId);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(28), (uint)Flags);
            var terminator = marshaler.StringTerminatorSize;
            // Stored lengths exclude the terminator and are cut to 16 bits.
            BinaryPrimitives.WriteUInt16LittleEndian(d.Slice(32), (ushort)(marshaler.MarshalSize(EntryName) - terminator));
            BinaryPrimitives.WriteUInt16LittleEndian(d.Slice(34), (ushort)(marshaler.MarshalSize(TypeName) - terminator));
            BinaryPrimitives.WriteUInt16LittleEndian(d.Slice(36), (ushort)(marshaler.MarshalSize(Comment) - terminator));
            BinaryPrimitives.WriteUInt16LittleEndian(d.Slice(38), (ushort)_dimensions.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(d.Slice(40), (ushort)_subItems.Length);
            // The variable part starts right after the fixed header.
            int offset = MinMarshalSize;
            offset += marshaler.Marshal(EntryName, d.Slice(offset));
            offset += marshaler.Marshal(TypeName, d.Slice(offset));
            offset += marshaler.Marshal(Comment, d.Slice(offset));
            foreach (var dimension in _dimensions)
            {
                BinaryPrimitives.WriteInt32LittleEndian(d.Slice(offset), dimension.LowerBound);
                BinaryPrimitives.WriteInt32LittleEndian(d.Slice(offset + 4), dimension.ElementCount);
                offset += 8;
            }
            foreach (var subItem in _subItems)
            {
                // Each nested entry writes its own length header and returns its full size, which
                // moves the offset past it.
                offset += subItem.Marshal(marshaler, d.Slice(offset));
            }
            if ((Flags & AdsDataTypeFlags.Attributes) != 0)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(d.Slice(offset), (ushort)Attributes.Count());
                offset += 2;
                foreach (var attribute in Attributes)
                {
                    // Attribute name and value lengths are stored as single bytes, without
                    // terminators, so lengths above 255 are cut.
                    d[offset] = (byte)(marshaler.MarshalSize(attribute.Name) - terminator);
                    d[offset + 1] = (byte)(marshaler.MarshalSize(attribute.Value) - terminator);
                    offset += 2;
                    offset += marshaler.Marshal(attribute.Name, d.Slice(offset));
                    offset += marshaler.Marshal(attribute.Value, d.Slice(offset));
                }
            }
            // Equals the entry's MarshalSize, which is also the length written at offset 0.
            return offset;
        }
    }
}
