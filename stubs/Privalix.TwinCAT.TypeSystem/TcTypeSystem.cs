// Stand-in for the maker's type-system library (not served): called members only, written from the callers.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Privalix.TwinCAT.TypeSystem
{
    /// <summary>
    /// A set of data types laid out for one target. It knows the IEC elementary types from the start;
    /// further types come from XML type files, symbol info blocks, other type systems and the factory.
    /// Generated types get a guid derived from their definition, so equal definitions meet under one guid
    /// in every type system.
    /// </summary>
    public partial class TcTypeSystem : ITcTypeSystem, ITcTypeFactory
    {
        /// <summary>Name, last guid digits, bit size and flags of the elementary types.</summary>
        private static readonly (string Name, int Id, int Bits, TcTypeFlags Flags)[] ElementaryTypes =
        {
            ("BYTE", 0x01, 8, TcTypeFlags.None), ("USINT", 0x02, 8, TcTypeFlags.None), ("SINT", 0x03, 8, TcTypeFlags.Signed),
            ("WORD", 0x04, 16, TcTypeFlags.None), ("UINT", 0x05, 16, TcTypeFlags.None), ("INT", 0x06, 16, TcTypeFlags.Signed),
            ("DWORD", 0x07, 32, TcTypeFlags.None), ("UDINT", 0x08, 32, TcTypeFlags.None), ("DINT", 0x09, 32, TcTypeFlags.Signed),
            ("LWORD", 0x0A, 64, TcTypeFlags.None), ("ULINT", 0x0B, 64, TcTypeFlags.None), ("LINT", 0x0C, 64, TcTypeFlags.Signed),
            ("REAL", 0x0D, 32, TcTypeFlags.Float), ("LREAL", 0x0E, 64, TcTypeFlags.Float),
            ("BIT", 0x10, 1, TcTypeFlags.OnOff), ("BOOL", 0x30, 8, TcTypeFlags.OnOff),
        };

        private readonly object sync = new object();
        private readonly Dictionary<Guid, TcDataType> byGuid = new Dictionary<Guid, TcDataType>();
        private readonly Dictionary<string, List<TcDataType>> byName = new Dictionary<string, List<TcDataType>>(StringComparer.OrdinalIgnoreCase);

        public TcTypeSystem(TcTarget target)
        {
            Target = target;
            foreach (var e in ElementaryTypes)
            {
                Register(new TcDataType(this, e.Name, ElementaryGuid(e.Id), TcTypeCategory.Primitive, e.Flags, e.Bits));
            }
        }

        public TcTarget Target { get; }

        public ITcTypeFactory TypeFactory => this;

        internal static bool Is64Bit(TcTarget target) => target switch
        {
            TcTarget.X64 or TcTarget.StageAll64 => true,
            TcTarget.X86 or TcTarget.StageAll32 => false,
            _ => Environment.Is64BitProcess,
        };

        private static Guid ElementaryGuid(int id) => new Guid($"18071995-0000-0000-0000-{id:X12}");

        internal static bool IsElementary(Guid guid) => ElementaryTypes.Any(e => ElementaryGuid(e.Id) == guid);

        /// <summary>The guid of a type without one of its own: the MD5 of its definition.</summary>
        internal static Guid KeyGuid(string key) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(key)));

        /// <summary>The IEC type name for a CLR type code.</summary>
        public static string TypeCodeToTypeName(TypeCode typeCode) => typeCode switch
        {
            TypeCode.Boolean => "BOOL",
            TypeCode.Char => "WORD",
            TypeCode.SByte => "SINT",
            TypeCode.Byte => "BYTE",
            TypeCode.Int16 => "INT",
            TypeCode.UInt16 => "UINT",
            TypeCode.Int32 => "DINT",
            TypeCode.UInt32 => "UDINT",
            TypeCode.Int64 => "LINT",
            TypeCode.UInt64 => "ULINT",
            TypeCode.Single => "REAL",
            TypeCode.Double => "LREAL",
            TypeCode.String => "STRING(80)",
            _ => throw new NotSupportedException($"No PLC type stands for {typeCode}."),
        };

        public ITcType LookupTypeByGuid(Guid guid) => Find(guid);

        internal TcDataType Find(Guid guid)
        {
            lock (sync) return byGuid.TryGetValue(guid, out TcDataType type) ? type : null;
        }

        public ITcTypeCollection LookupTypesByName(string name)
        {
            lock (sync)
            {
                return new TcTypeCollection(name != null && byName.TryGetValue(name, out List<TcDataType> types) ? types : Enumerable.Empty<ITcType>());
            }
        }

        public void AddType(ITcType type) => Own(type);

        /// <summary>The type as held by this type system; a type of another one is copied, after the types it refers to.</summary>
        internal TcDataType Own(ITcType type)
        {
            if (type is not TcDataType source)
            {
                throw new ArgumentException("The type was not made by this type system library.", nameof(type));
            }
            TcDataType known = Find(source.Guid);
            if (known != null) return known;
            if (source.Owner != this)
            {
                foreach (TcTypeRef reference in source.DirectReferences)
                {
                    ITcType referenced = reference.ResolveType(source.Owner);
                    if (referenced != null) Own(referenced);
                }
                source = source.CloneInto(this);
            }
            return GetOrAdd(source);
        }

        /// <summary>Adds the type unless its guid is known; returns the one held.</summary>
        private TcDataType GetOrAdd(TcDataType type)
        {
            lock (sync)
            {
                return byGuid.TryGetValue(type.Guid, out TcDataType known) ? known : Register(type);
            }
        }

        private TcDataType Register(TcDataType type)
        {
            byGuid[type.Guid] = type;
            if (!byName.TryGetValue(type.Name, out List<TcDataType> types))
            {
                byName[type.Name] = types = new List<TcDataType>();
            }
            types.Add(type);
            return type;
        }

        public ITcAdsSymbolInfoGen CreateAdsSymbolInfoGen() => new TcAdsSymbolInfoGen(this);

        public TcSymbolCollection GenerateSymbols(byte[] symbolInfo) => TcSymbolInfo.Read(this, symbolInfo);

        #region factory
        public ITcType CreateStringType(long length, long charSize)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            string name = charSize switch
            {
                1 => $"STRING({length})",
                2 => $"WSTRING({length})",
                _ => throw new ArgumentOutOfRangeException(nameof(charSize)),
            };
            TcTypeCategory category = charSize == 1 ? TcTypeCategory.alString : TcTypeCategory.wString;
            // One more character for the terminating zero.
            return GetOrAdd(new TcDataType(this, name, KeyGuid(name), category, TcTypeFlags.None, (length + 1) * charSize * 8));
        }

        public ITcType CreateArrayType(ITcType baseType, ITcArrayInfoCollection arrayInfos, string name = null, ITcPropertyCollection properties = null)
        {
            TcDataType element = Own(baseType ?? throw new ArgumentNullException(nameof(baseType)));
            if (arrayInfos == null || arrayInfos.Size == 0) throw new ArgumentException("An array needs at least one dimension.", nameof(arrayInfos));
            var dimensions = new TcArrayInfoCollection();
            for (int i = 0; i < arrayInfos.Size; i++) dimensions.CreateItem(arrayInfos[i].LowerBound, arrayInfos[i].Elements);
            name ??= $"ARRAY [{dimensions.BoundsText}] OF {element.Name}";
            return GetOrAdd(new TcDataType(this, name, KeyGuid($"ARRAY {name} {dimensions.BoundsText} {element.Guid}"), TcTypeCategory.Array, TcTypeFlags.None, -1, new TcTypeRef(element))
            {
                Dimensions = dimensions, Properties = properties ?? new TcPropertyCollection(),
            });
        }

        public ITcType CreateStructType(string name, IEnumerable<KeyValuePair<string, ITcType>> members, ITcPropertyCollection properties = null)
        {
            var items = new List<TcSubItem>();
            long bitOffset = 0;
            foreach (KeyValuePair<string, ITcType> member in members)
            {
                TcDataType type = Own(member.Value ?? throw new ArgumentException($"Member '{member.Key}' of '{name}' has no type.", nameof(members)));
                items.Add(new TcSubItem(member.Key, new TcTypeRef(type), bitOffset));
                bitOffset += type.GetByteSize() * 8;
            }
            return AddStruct(name, items, bitOffset, properties);
        }

        private TcDataType AddStruct(string name, List<TcSubItem> items, long bitSize, ITcPropertyCollection properties)
        {
            string key = $"STRUCT {name} {bitSize} " + string.Join(";", items.Select(i => $"{i.Name}:{i.TypeRef.Guid}:{i.BitOffset}"));
            return GetOrAdd(new TcDataType(this, name, KeyGuid(key), TcTypeCategory.Struct, TcTypeFlags.None, bitSize)
            {
                SubItems = items, Properties = properties ?? new TcPropertyCollection(),
            });
        }

        public ITcType CreateStructType<T>() where T : unmanaged
        {
            TcDataType type = CreateClrStruct(typeof(T), out _);
            if (type.GetByteSize() != Unsafe.SizeOf<T>())
            {
                throw new NotSupportedException($"The layout of {typeof(T).Name} ({Unsafe.SizeOf<T>()} bytes) could not be followed.");
            }
            return type;
        }

        /// <summary>Lays the fields out as the runtime does for sequential (or explicit) layout: each at its alignment, capped by Pack.</summary>
        private TcDataType CreateClrStruct(Type clrType, out int alignment)
        {
            StructLayoutAttribute layout = clrType.StructLayoutAttribute;
            if (layout == null || layout.Value == LayoutKind.Auto)
            {
                throw new NotSupportedException($"{clrType.Name} has no sequential or explicit layout.");
            }
            int pack = layout.Pack == 0 ? 8 : layout.Pack;
            var items = new List<TcSubItem>();
            long end = 0;
            alignment = 1;
            foreach (FieldInfo field in clrType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(f => f.MetadataToken))
            {
                TcDataType fieldType = ClrFieldType(field, out int fieldAlignment);
                int align = Math.Min(fieldAlignment, pack);
                long offset = layout.Value == LayoutKind.Explicit
                    ? field.GetCustomAttribute<FieldOffsetAttribute>().Value
                    : (end + align - 1) / align * align;
                // Auto-property backing fields are named after the property.
                string name = field.Name.StartsWith('<') ? field.Name.Substring(1, field.Name.IndexOf('>') - 1) : field.Name;
                items.Add(new TcSubItem(name, new TcTypeRef(fieldType), offset * 8));
                end = Math.Max(end, offset + fieldType.GetByteSize());
                alignment = Math.Max(alignment, align);
            }
            long size = Math.Max(Math.Max((end + alignment - 1) / alignment * alignment, layout.Size), 1);
            return AddStruct(clrType.Name, items, size * 8, null);
        }

        private TcDataType ClrFieldType(FieldInfo field, out int alignment)
        {
            Type type = field.FieldType;
            FixedBufferAttribute fixedBuffer = field.GetCustomAttribute<FixedBufferAttribute>();
            if (fixedBuffer != null)
            {
                TcDataType element = ClrElementType(fixedBuffer.ElementType, out alignment);
                var dimensions = new TcArrayInfoCollection();
                dimensions.CreateItem(0, (uint)fixedBuffer.Length);
                return (TcDataType)CreateArrayType(element, dimensions);
            }
            return ClrElementType(type, out alignment);
        }

        private TcDataType ClrElementType(Type type, out int alignment)
        {
            if (type.IsPointer || type == typeof(IntPtr) || type == typeof(UIntPtr))
            {
                throw new NotSupportedException($"Pointer fields ({type.Name}) have no PLC type here.");
            }
            if (type.IsEnum) type = Enum.GetUnderlyingType(type);
            if (type.IsPrimitive)
            {
                TcDataType primitive = (TcDataType)LookupTypesByName(TypeCodeToTypeName(Type.GetTypeCode(type)))[0];
                alignment = (int)primitive.GetByteSize();
                return primitive;
            }
            return CreateClrStruct(type, out alignment);
        }

        public ITcType CreateEnumType(string name, ITcType baseType, IDictionary<string, long> values, ITcPropertyCollection properties = null)
        {
            TcDataType underlying = Own(baseType ?? throw new ArgumentNullException(nameof(baseType)));
            string key = $"ENUM {name} {underlying.Guid} " + string.Join(";", values.Select(v => $"{v.Key}={v.Value}"));
            return GetOrAdd(new TcDataType(this, name, KeyGuid(key), TcTypeCategory.Enum, underlying.TypeFlags, -1, new TcTypeRef(underlying))
            {
                EnumValues = values.ToList(), Properties = properties ?? new TcPropertyCollection(),
            });
        }

        public ITcType CreateAliasType(string name, ITcType baseType, ITcPropertyCollection properties = null)
        {
            TcDataType target = Own(baseType ?? throw new ArgumentNullException(nameof(baseType)));
            return GetOrAdd(new TcDataType(this, name, KeyGuid($"ALIAS {name} {target.Guid}"), TcTypeCategory.Alias, TcTypeFlags.None, -1, new TcTypeRef(target))
            {
                Properties = properties ?? new TcPropertyCollection(),
            });
        }

        /// <summary>POINTER TO ... the base type, <paramref name="level"/> times; const-ness is not kept.</summary>
        public ITcType CreatePointerType(ITcType baseType, int level, TcConstFlags flags)
        {
            if (level < 1) throw new ArgumentOutOfRangeException(nameof(level));
            TcDataType type = Own(baseType ?? throw new ArgumentNullException(nameof(baseType)));
            for (int i = 0; i < level; i++) type = AddAddressType("POINTER TO ", type, TcTypeCategory.Pointer);
            return type;
        }

        public ITcType CreateReferenceType(ITcType baseType, TcConstFlags flags) =>
            AddAddressType("REFERENCE TO ", Own(baseType ?? throw new ArgumentNullException(nameof(baseType))), TcTypeCategory.Reference);

        private TcDataType AddAddressType(string prefix, TcDataType target, TcTypeCategory category) =>
            GetOrAdd(new TcDataType(this, prefix + target.Name, KeyGuid($"{prefix}{target.Guid}"), category, TcTypeFlags.None, -1, new TcTypeRef(target)));

        public ITcType CreateOpaqueType(string name, long byteSize)
        {
            if (byteSize < 0) throw new ArgumentOutOfRangeException(nameof(byteSize));
            return GetOrAdd(new TcDataType(this, name, KeyGuid($"OPAQUE {name} {byteSize}"), TcTypeCategory.Unknown, TcTypeFlags.None, byteSize * 8));
        }
        #endregion
    }
}
