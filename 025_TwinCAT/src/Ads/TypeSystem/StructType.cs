/*
 * Lays out a struct one member at a time. AddAligned puts each member at the current end of the
 * members, rounded up to the alignment GetAlignment gives for its type. It keeps the largest
 * alignment seen so far and pads the struct size to a multiple of it. GetAlignment follows nested
 * structs, arrays and aliases down to a base type, which aligns to its byte size clamped to 1..8;
 * strings align to 1.
 */
using System;
using System.Linq;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// A struct type built up member by member.
    /// </summary>
    public class StructType : DataType, IStructType
    {
        private readonly MemberCollection _members = new MemberCollection();
        /// <summary>
        /// Starting at 1 means a struct with only byte-aligned members gets no padding.
        /// </summary>
        private int _alignment = 1;

        public StructType(string name) : base(name, DataTypeCategory.Struct, 0, null)
        {
        }

        /// <summary>A struct type that extends the struct type named <paramref name="baseTypeName"/>.</summary>
        public StructType(string name, string? baseTypeName) : this(name)
        {
            BaseTypeName = baseTypeName ?? string.Empty;
        }

        /// <summary>
        /// Adds the member at the next offset aligned to its natural alignment (at most 8 bytes);
        /// the struct size is padded to the largest member alignment.
        /// </summary>
        public StructType AddAligned(Member member)
        {
            var alignment = GetAlignment(member.DataType);
            var end = _members.CalcSize();
            // Rounds up to the next multiple: with end 5 and alignment 4, (5+3)/4*4 = 8.
            member.Offset = (end + alignment - 1) / alignment * alignment;
            member.ParentType = this;
            _members.Add(member);
            _alignment = Math.Max(_alignment, alignment);
            var raw = member.Offset + member.ByteSize;
            // With raw 10 and largest alignment 8, the size becomes 16.
            size = (raw + _alignment - 1) / _alignment * _alignment;
            return this;
        }

        internal static int GetAlignment(IDataType type)
        {
            switch (type)
            {
                case StructType s:
                    // A nested struct aligns to its own largest member alignment, not to its size.
                    return s._alignment;
                case IArrayType a:
                    return GetAlignment(a.ElementType);
                case IStringType:
                    return 1;
                case IAliasType alias when alias.BaseType is not null:
                    return GetAlignment(alias.BaseType);
                default:
                    // The lower bound of 1 keeps the rounding in AddAligned from dividing by zero
                    // for zero-size types.
                    return Math.Clamp(type.ByteSize, 1, 8);
            }
        }

        public bool HasStaticFields => false;

        public bool HasRpcMethods => RpcMethods.Count > 0;

        public string[] InterfaceImplementationNames => Array.Empty<string>();

        public IInterfaceType[] InterfaceImplementations => Array.Empty<IInterfaceType>();

        public IMemberCollection Members => _members;

        public string BaseTypeName { get; } = string.Empty;

        /// <summary>
        /// Null when no resolver is set or when the name does not resolve.
        /// </summary>
        public IDataType BaseType => resolver is not null && resolver.TryResolveType(BaseTypeName, out var baseType) ? baseType : null;

        public IMemberCollection AllMembers => _members;

        public IRpcMethodCollection RpcMethods { get; } = new RpcMethodCollection();
    }
}
