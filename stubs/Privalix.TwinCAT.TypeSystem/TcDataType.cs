// Stand-in for the maker's type-system library (not served): called members only, written from the callers.
namespace Privalix.TwinCAT.TypeSystem
{
    /// <summary>A reference to a type: by guid first, by name when the guid is unknown (or empty).</summary>
    internal sealed partial class TcTypeRef : ITcTypeRef
    {
        internal TcTypeRef(string name, Guid guid) { Name = name; Guid = guid; }
        internal TcTypeRef(ITcType type) : this(type.Name, type.Guid) { }
        internal string Name { get; }
        internal Guid Guid { get; }
        public ITcType ResolveType(ITcTypeSystem typeSystem) =>
            typeSystem.LookupTypeByGuid(Guid) ?? typeSystem.LookupTypesByName(Name).FirstOrDefault();
    }

    /// <summary>A member of a structure; BitSize -1 means the size of its type.</summary>
    internal sealed partial class TcSubItem
    {
        internal TcSubItem(string name, TcTypeRef typeRef, long bitOffset, long bitSize = -1)
        {
            Name = name; TypeRef = typeRef; BitOffset = bitOffset; BitSize = bitSize;
        }
        internal string Name { get; }
        internal TcTypeRef TypeRef { get; }
        internal long BitOffset { get; }
        internal long BitSize { get; }
    }

    internal sealed partial class TcDataType : ITcType
    {
        private long bitSize;

        /// <param name="bitSize">-1: computed from the referenced types on first use.</param>
        internal TcDataType(TcTypeSystem owner, string name, Guid guid, TcTypeCategory category, TcTypeFlags flags, long bitSize, TcTypeRef baseRef = null)
        {
            Owner = owner; Name = name; Guid = guid; TypeCategory = category; TypeFlags = flags; this.bitSize = bitSize; BaseRef = baseRef;
        }

        internal TcTypeSystem Owner { get; }
        public string Name { get; }
        public Guid Guid { get; }
        public TcTypeCategory TypeCategory { get; }
        public TcTypeFlags TypeFlags { get; }
        internal TcTypeRef BaseRef { get; }
        public ITcTypeRef BaseTypeRef => BaseRef;
        internal TcArrayInfoCollection Dimensions { get; set; } = new TcArrayInfoCollection();
        public ITcArrayInfoCollection ArrayInfos => Dimensions;
        internal List<TcSubItem> SubItems { get; set; } = new List<TcSubItem>();
        internal List<KeyValuePair<string, long>> EnumValues { get; set; } = new List<KeyValuePair<string, long>>();
        internal ITcPropertyCollection Properties { get; set; } = new TcPropertyCollection();
        public ITcTypeSystem TypeSystem => Owner;

        private bool IsAddress => TypeCategory == TcTypeCategory.Pointer || TypeCategory == TcTypeCategory.Reference;

        /// <summary>Size in bits as laid out for the owner's target (a BIT has 1).</summary>
        internal long BitSize
        {
            get
            {
                if (bitSize < 0) bitSize = ComputeBitSize();
                return bitSize;
            }
        }

        public long GetByteSize() => GetByteSize(Owner.Target);

        public long GetByteSize(TcTarget target) => IsAddress ? (TcTypeSystem.Is64Bit(target) ? 8 : 4) : (BitSize + 7) / 8;

        public long GetBitSize(TcTarget target) => IsAddress ? GetByteSize(target) * 8 : BitSize;

        private long ComputeBitSize()
        {
            switch (TypeCategory)
            {
                case TcTypeCategory.Pointer:
                case TcTypeCategory.Reference:
                    return GetByteSize() * 8;
                case TcTypeCategory.Array:
                    return Resolve(BaseRef).GetByteSize(Owner.Target) * 8 * Dimensions.TotalElementCount;
                case TcTypeCategory.Alias:
                case TcTypeCategory.Enum:
                    return Resolve(BaseRef).GetBitSize(Owner.Target);
                case TcTypeCategory.Struct:
                    // Bytes up to the end of the last member.
                    long end = SubItems.Select(i => i.BitOffset + (i.BitSize >= 0 ? i.BitSize : Resolve(i.TypeRef).GetBitSize(Owner.Target))).DefaultIfEmpty(0).Max();
                    return (end + 7) / 8 * 8;
                default:
                    return 0;
            }
        }

        /// <summary>Resolves a reference of this type in its owner; a missing type is an error.</summary>
        internal TcDataType Resolve(TcTypeRef reference) =>
            (TcDataType)reference.ResolveType(Owner)
            ?? throw new InvalidOperationException($"Type '{Name}' refers to '{reference.Name}', which the type system does not hold.");

        /// <summary>Follows aliases to the type they name.</summary>
        internal TcDataType Unaliased()
        {
            TcDataType type = this;
            while (type.TypeCategory == TcTypeCategory.Alias) type = type.Resolve(type.BaseRef);
            return type;
        }

        internal IEnumerable<TcTypeRef> DirectReferences =>
            (BaseRef == null ? Enumerable.Empty<TcTypeRef>() : new[] { BaseRef }).Concat(SubItems.Select(i => i.TypeRef));

        public ITcGuidCollection ReferencedTypes(bool recursive)
        {
            var guids = new List<Guid>();
            CollectReferences(recursive, guids);
            return new TcGuidCollection(guids);
        }

        /// <summary>Adds the referenced types that resolve, each after its own references when recursive.</summary>
        internal void CollectReferences(bool recursive, List<Guid> guids)
        {
            foreach (TcTypeRef reference in DirectReferences)
            {
                if (reference.ResolveType(Owner) is TcDataType referenced && !guids.Contains(referenced.Guid))
                {
                    if (recursive) referenced.CollectReferences(true, guids);
                    if (!guids.Contains(referenced.Guid)) guids.Add(referenced.Guid);
                }
            }
        }

        /// <summary>The same type owned by another type system, which resolves its references there.</summary>
        internal TcDataType CloneInto(TcTypeSystem owner) =>
            new TcDataType(owner, Name, Guid, TypeCategory, TypeFlags, IsAddress ? -1 : BitSize, BaseRef)
            {
                Dimensions = Dimensions, SubItems = SubItems, EnumValues = EnumValues, Properties = Properties,
            };

        public override string ToString() => Name;
    }
}
