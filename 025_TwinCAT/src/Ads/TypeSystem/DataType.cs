using System;
using System.Threading;
using TwinCAT.Ads.Internal;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// Base class of the data types of the ADS type system.
    /// </summary>
    public abstract class DataType : IDataType, IBitSize
    {
        private static int s_lastId;

        protected DataTypeCategory category;
        protected int size;
        protected string name = string.Empty;
        protected string comment = string.Empty;
        protected Type? dotnetType;
        protected IDataTypeResolver? resolver;
        protected AdsDataTypeFlags flags = AdsDataTypeFlags.DataType;
        protected TypeAttributeCollection attributes = new TypeAttributeCollection();
        private readonly int _id = Interlocked.Increment(ref s_lastId);

        protected DataType()
        {
        }

        protected DataType(string name, DataTypeCategory category, int size, Type? managedType)
        {
            this.name = name;
            this.category = category;
            this.size = size;
            this.dotnetType = managedType;
        }

        /// <summary>Creates the type from an uploaded data type entry.</summary>
        protected DataType(DataTypeCategory category, AdsDataTypeEntry entry)
        {
            this.category = category;
            this.name = entry.EntryName;
            this.size = (int)entry.Size;
            this.flags = entry.Flags;
            this.comment = entry.Comment;
            this.attributes.AddRange(entry.Attributes);
        }

        public int Id => _id;

        public DataTypeCategory Category => category;

        public string Name => name;

        public string Namespace => string.Empty;

        public string FullName => name;

        public bool IsPrimitive => category == DataTypeCategory.Primitive;

        public bool IsContainer => category == DataTypeCategory.Array || category == DataTypeCategory.Struct;

        public bool IsPointer => category == DataTypeCategory.Pointer;

        public bool IsReference => category == DataTypeCategory.Reference;

        public ITypeAttributeCollection Attributes => attributes;

        public string Comment => comment;

        public AdsDataTypeFlags Flags => flags;

        /// <summary>The managed type that values of this type are read as.</summary>
        public virtual Type ManagedType => dotnetType!;

        /// <summary>The size in bytes (in bits for bit types).</summary>
        public int Size => size;

        public bool IsBitType => (flags & AdsDataTypeFlags.BitValues) != 0;

        public int BitSize => IsBitType ? size : size * 8;

        public int ByteSize => IsBitType ? (size + 7) / 8 : size;

        public bool IsByteAligned => !IsBitType;

        /// <summary>Sets the resolver of the types this type refers to (done when the type is registered).</summary>
        internal void SetResolver(IDataTypeResolver typeResolver) => resolver = typeResolver;

        public override string ToString() => name;
    }
}
