/*
 * Describes a struct field by its name and data type. Its offset and parent type are set from
 * inside the assembly, and sizes and flags read through from the data type. The path is just the
 * member name, not qualified by any instance.
 */
using System.Text;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// A member (field) of a struct type.
    /// </summary>
    public class Member : IMember
    {
        public Member(string name, IDataType dataType)
        {
            InstanceName = name;
            DataType = dataType;
        }

        public IDataType DataType { get; }

        public string TypeName => DataType.Name;

        public string InstanceName { get; }

        public string InstancePath => InstanceName;

        /// <summary>The byte offset of the member in its struct (set when it is added to a struct type).</summary>
        public int Offset { get; internal set; }

        public int ByteOffset => Offset;

        /// <summary>
        /// Derived from the byte offset, so a member is always treated as byte aligned; offset 3
        /// gives bit offset 24.
        /// </summary>
        public int BitOffset => Offset * 8;

        /// <summary>
        /// Null until it is assigned from inside the assembly.
        /// </summary>
        public IDataType ParentType { get; internal set; }

        public bool IsStatic => false;

        public bool IsReference => DataType.Category == DataTypeCategory.Reference;

        public bool IsPointer => DataType.Category == DataTypeCategory.Pointer;

        public string Comment => string.Empty;

        public bool IsProperty => false;

        public ITypeAttributeCollection Attributes { get; } = new TypeAttributeCollection();

        /// <summary>
        /// Members that are not strings use StringMarshaler's default encoding.
        /// </summary>
        public Encoding ValueEncoding => (DataType as IStringType)?.Encoding ?? StringMarshaler.DefaultEncoding;

        public int Size => DataType.Size;

        public bool IsBitType => DataType.IsBitType;

        public int BitSize => DataType.BitSize;

        public int ByteSize => DataType.ByteSize;

        public bool IsByteAligned => DataType.IsByteAligned;

        public override string ToString() => $"{InstanceName} : {TypeName}";
    }
}
