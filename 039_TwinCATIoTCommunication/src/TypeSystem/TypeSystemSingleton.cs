namespace TwinCAT.IoT.Communication.TypeSystem
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Privalix.TwinCAT.TypeSystem;
    using TwinCAT.IoT.Communication.Stream;
    using TwinCAT.IoT.Communication.Stream.Symbols;

    /// <summary>
    /// The type system of one target for the symbol streams: shared per target through <see cref="Instance"/>,
    /// or created on its own. It finds types by the names the streams use and creates those that follow
    /// from a name (STRING(n), WSTRING(n), ARRAY [..] OF ...).
    /// </summary>
    public class TypeSystemSingleton
    {
        private static readonly Dictionary<TcTarget, TypeSystemSingleton> instances = new Dictionary<TcTarget, TypeSystemSingleton>();
        private static readonly Regex StringName = new Regex(@"^(W?)STRING\((\d+)\)$", RegexOptions.IgnoreCase);
        private static readonly Regex ArrayName = new Regex(@"^ARRAY\s*\[(.+?)\]\s*OF\s+(.+)$", RegexOptions.IgnoreCase);

        private readonly TcTypeSystem typeSystem;

        public TypeSystemSingleton(TcTarget target)
        {
            typeSystem = new TcTypeSystem(target);
        }

        /// <summary>
        /// The shared type system of the target; both spellings of a target (X64, Native64) share one.
        /// </summary>
        public static TypeSystemSingleton Instance(TcTarget target)
        {
            lock (instances)
            {
                if (!instances.TryGetValue(target, out TypeSystemSingleton instance))
                {
                    instances[target] = instance = new TypeSystemSingleton(target);
                }
                return instance;
            }
        }

        public TcTarget Target => typeSystem.Target;

        public static string TypeCodeToTypeName(TypeCode typeCode) => TcTypeSystem.TypeCodeToTypeName(typeCode);

        public void LoadTypesFromXmlFile(string path) => typeSystem.LoadTypesFromXmlFile(path);

        public ITcTypeCollection LookupTypesByName(string name) => typeSystem.LookupTypesByName(name);

        public ITcType LookupTypeByGuid(Guid guid) => typeSystem.LookupTypeByGuid(guid);

        public void AddType(ITcType type) => typeSystem.AddType(type);

        public ITcAdsSymbolInfoGen CreateSymbolInfoGen() => typeSystem.CreateAdsSymbolInfoGen();

        public ITcLangTxt CreateLangTxt(string text) => new TcLangTxt(text);

        public ITcPropertyCollection CreatePropertyCollection(List<KeyValuePair<string, string>> attributes)
        {
            var properties = new TcPropertyCollection();
            foreach (KeyValuePair<string, string> attribute in attributes ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                properties.CreateItem(attribute.Key, attribute.Value);
            }
            return properties;
        }

        /// <summary>Adds an address entry; the value is kept as uint, as <see cref="TypeSystemExtension.GetUINT32"/> reads it.</summary>
        public void AddItem(ITcNvpCollection collection, string name, uint value) => collection.CreateItem(name, value);

        /// <summary>Reads a symbol info block: its data types join this type system.</summary>
        public TcSymbolCollection GenerateSymbols(byte[] symbolInfo) => typeSystem.GenerateSymbols(symbolInfo);

        /// <summary>The symbol info block of the symbols, at their index group and offset.</summary>
        public byte[] GenerateSymbolInfoOfPort(TcIoTSymbolCollection symbols, int port)
        {
            ITcAdsSymbolInfoGen generator = typeSystem.CreateAdsSymbolInfoGen();
            foreach (TcIoTSymbol symbol in symbols)
            {
                ITcSymbol raw = symbol.RawSymbol;
                typeSystem.AddType(raw.Type);
                generator.AddNewSymbol(raw.Name, raw.Type.Guid, port,
                    raw.AddressInfos.GetValue(n => n.Name == "IndexGroup"),
                    raw.AddressInfos.GetValue(n => n.Name == "IndexOffset"),
                    raw.Properties, raw.Comment?.Text);
            }
            return generator.GenerateSymbolInfoOfPort(port, TcSymbolHdrVer.V3, TcSymbolInfoContent.AdsTypeInfosContentByDefault);
        }

        /// <summary>
        /// The type of that name; "STRING" and "WSTRING" with their byte size and "BYTE[]" with its length are
        /// created as needed. Of several types of one name, the one of <paramref name="size"/> bytes is taken.
        /// </summary>
        /// <exception cref="ArgumentException">No type of that name is known or follows from it.</exception>
        public ITcType FindTypeByName(string dataType, int size) =>
            TryFindType(dataType, size) ?? throw new ArgumentException($"The data type '{dataType}' is not known to the type system.", nameof(dataType));

        private ITcType TryFindType(string dataType, int size)
        {
            switch (dataType)
            {
                case "STRING":
                    return CreateStringType(size);
                case "WSTRING":
                    return CreateWStringType(size);
                case "BYTE[]":
                    return CreateByteArray(size);
            }
            ITcTypeCollection types = typeSystem.LookupTypesByName(dataType);
            if (types.Size > 0)
            {
                return types.FirstOrDefault(t => t.GetByteSize() == size) ?? types[0];
            }
            Match match = StringName.Match(dataType ?? string.Empty);
            if (match.Success)
            {
                return typeSystem.TypeFactory.CreateStringType(long.Parse(match.Groups[2].Value), match.Groups[1].Value.Length == 0 ? 1 : 2);
            }
            match = ArrayName.Match(dataType ?? string.Empty);
            if (match.Success && TryFindType(match.Groups[2].Value.Trim(), -1) is ITcType element)
            {
                // "a..b,c..d": one dimension each
                var dimensions = new TcArrayInfoCollection();
                foreach (string bounds in match.Groups[1].Value.Split(','))
                {
                    string[] range = bounds.Split("..");
                    int lower = int.Parse(range[0].Trim());
                    dimensions.CreateItem(lower, (uint)(int.Parse(range[1].Trim()) - lower + 1));
                }
                return typeSystem.TypeFactory.CreateArrayType(element, dimensions, dataType);
            }
            return null;
        }

        /// <summary>STRING of <paramref name="size"/> bytes, the terminating zero included; without a size STRING(80).</summary>
        public ITcType CreateStringType(int size) => typeSystem.TypeFactory.CreateStringType(size > 0 ? size - 1 : 80, 1);

        /// <summary>WSTRING of <paramref name="size"/> bytes, the terminating zero included; without a size WSTRING(80).</summary>
        public ITcType CreateWStringType(int size) => typeSystem.TypeFactory.CreateStringType(size > 0 ? (size - 1) / 2 : 80, 2);

        public ITcType CreateByteArray(int size) => CreateArray("BYTE", (uint)size, -1);

        public ITcType FindOrCreateArray(string baseType, uint arrayLength, int baseTypeSize) => CreateArray(baseType, arrayLength, baseTypeSize);

        public ITcType FindOrCreateArray(string baseType, IEnumerable<TcIoTArrayInfo> levels, int baseTypeSize) => CreateArray(baseType, levels, baseTypeSize);

        public ITcType CreateArray(string baseType, uint arrayLength, int baseTypeSize = -1) =>
            CreateArray(null, baseType, new[] { new TcIoTArrayInfo(0, arrayLength) }, baseTypeSize);

        public ITcType CreateArray(string baseType, IEnumerable<TcIoTArrayInfo> levels, int baseTypeSize = -1) =>
            CreateArray(null, baseType, levels, baseTypeSize);

        /// <summary>
        /// The dimensions of one level make one array; each further level is the element of the level before,
        /// e.g. levels 0 and 1 give ARRAY [..] OF ARRAY [..] OF base. Null when the base type is unknown.
        /// The name and attributes go to the outermost array.
        /// </summary>
        public ITcType CreateArray(string arrayTypeName, string baseType, IEnumerable<TcIoTArrayInfo> levels, int baseTypeSize = -1, List<KeyValuePair<string, string>> attributes = null)
        {
            ITcType type = TryFindType(baseType, baseTypeSize);
            if (type == null)
            {
                return null;
            }
            List<IGrouping<uint, TcIoTArrayInfo>> innermostFirst = levels.GroupBy(l => l.Level).Reverse().ToList();
            for (int i = 0; i < innermostFirst.Count; i++)
            {
                var dimensions = new TcArrayInfoCollection();
                foreach (TcIoTArrayInfo info in innermostFirst[i])
                {
                    dimensions.CreateItem(info.StartIndex, info.Elements);
                }
                bool outermost = i == innermostFirst.Count - 1;
                type = typeSystem.TypeFactory.CreateArrayType(type, dimensions, outermost ? arrayTypeName : null, outermost ? CreatePropertyCollection(attributes) : null);
            }
            return type;
        }

        public ITcType GetOrCreateStructuredType<T>() where T : unmanaged => typeSystem.TypeFactory.CreateStructType<T>();

        /// <summary>A structure of the values, one member each after the other; structured values and arrays of them get their own types.</summary>
        public ITcType CreateStructuredType(string dataType, IEnumerable<IStructuredTypeInfo> values) =>
            typeSystem.TypeFactory.CreateStructType(dataType, values.Select(v => new KeyValuePair<string, ITcType>(v.Name, MemberType(v))).ToList());

        private ITcType MemberType(IStructuredTypeInfo info)
        {
            if (info.IsStructured)
            {
                return CreateStructuredType(info.DataType, info.SubInfos);
            }
            if (info.IsArray && info.SubInfos.FirstOrDefault() is IStructuredTypeInfo element)
            {
                var dimensions = new TcArrayInfoCollection();
                dimensions.CreateItem(info.ArrayLowerBounds, info.ArrayElements);
                return typeSystem.TypeFactory.CreateArrayType(MemberType(element), dimensions);
            }
            return FindTypeByName(info.DataType, info.Size);
        }

        public ITcType CreateEnum(string name, string baseTypeName, IDictionary<string, long> enumValues, List<KeyValuePair<string, string>> attributes = null) =>
            TryFindType(baseTypeName, -1) is ITcType baseType ? typeSystem.TypeFactory.CreateEnumType(name, baseType, enumValues, CreatePropertyCollection(attributes)) : null;

        public ITcType CreateOpaqueType(string name, long byteSize) => typeSystem.TypeFactory.CreateOpaqueType(name, byteSize);

        public ITcType CreateAlias(string name, string baseTypeName, List<KeyValuePair<string, string>> attributes = null) =>
            TryFindType(baseTypeName, -1) is ITcType baseType ? typeSystem.TypeFactory.CreateAliasType(name, baseType, CreatePropertyCollection(attributes)) : null;

        public ITcType CreatePointer(string baseTypeName, int level = 1, TcConstFlags flags = TcConstFlags.None) =>
            TryFindType(baseTypeName, -1) is ITcType baseType ? typeSystem.TypeFactory.CreatePointerType(baseType, level, flags) : null;

        /// <summary>REFERENCE TO the base type; const-ness is not kept by the type system.</summary>
        public ITcType CreateReference(string baseTypeName, bool isConst = false) =>
            TryFindType(baseTypeName, -1) is ITcType baseType ? typeSystem.TypeFactory.CreateReferenceType(baseType, TcConstFlags.None) : null;
    }
}
