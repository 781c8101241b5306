// Stand-in for the maker's type-system library (not served): called members only, written from the callers.
// What the measurement engine (049) adds to types, type references and symbols: values in buffer slots,
// text and CLR conversions, enum infos, indices, and the extended type system with its provider.
using System.Collections;
using System.Globalization;
using System.Text;

namespace Privalix.TwinCAT.TypeSystem
{
    internal sealed partial class TcTypeRef
    {
        public Guid TypeGuid => Guid;
        public string TypeName => Name;
        public string TypeNameSpace => Name != null && Name.Contains('.') ? Name.Substring(0, Name.LastIndexOf('.')) : string.Empty;

        public ITcType ResolveType(ITcTypeSystem typeSystem, bool throwIfMissing, bool resolveAlias)
        {
            ITcType type = ResolveType(typeSystem);
            if (type == null && throwIfMissing) throw new KeyNotFoundException($"The type system does not hold '{Name}'.");
            return resolveAlias ? type?.ResolveAliasType() : type;
        }

        public void Dispose() { }
    }

    internal sealed partial class TcSubItem : ITcSubItem
    {
        string ITcSubItem.Name => Name;
        ITcTypeRef ITcSubItem.TypeRef => TypeRef;
        long ITcSubItem.BitOffset => BitOffset;
    }

    internal sealed class TcSubItemCollection : ITcSubItemCollection
    {
        private readonly List<TcSubItem> items;
        internal TcSubItemCollection(List<TcSubItem> items) { this.items = items; }
        public int Size => items.Count;
        public ITcSubItem this[int index] => items[index];
        public IEnumerator<ITcSubItem> GetEnumerator() => items.Cast<ITcSubItem>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class TcEnumInfo : ITcEnumInfo
    {
        internal TcEnumInfo(string text, long value, bool signed, bool isDefault, int hexDigits)
        {
            Text = new TcLangTxt(text); SignedValue = value; IsSigned = signed; IsDefaultValue = isDefault; HexDigitCount = hexDigits;
        }
        public ITcLangTxt Text { get; }
        public ITcLangTxt Comment { get; } = new TcLangTxt(string.Empty);
        public long SignedValue { get; }
        public ulong UnsignedValue => (ulong)SignedValue;
        public bool IsSigned { get; }
        public bool IsDefaultValue { get; }
        public int HexDigitCount { get; }
    }

    internal sealed class TcEnumInfoCollection : ITcEnumInfoCollection
    {
        private readonly List<ITcEnumInfo> items;
        internal TcEnumInfoCollection(IEnumerable<ITcEnumInfo> items) { this.items = items.ToList(); }
        public int Size => items.Count;
        public IEnumerator<ITcEnumInfo> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed partial class TcDataType
    {
        internal List<ITcMethod> MethodList { get; set; } = new List<ITcMethod>();

        ITcSubItemCollection ITcType.SubItems => new TcSubItemCollection(SubItems);
        ITcPropertyCollection ITcType.Properties => Properties;
        public IEnumerable<ITcMethod> Methods => MethodList;

        public ITcEnumInfoCollection EnumInfos
        {
            get
            {
                TcDataType type = Unaliased();
                if (type.TypeCategory != TcTypeCategory.Enum) return new TcEnumInfoCollection(Enumerable.Empty<ITcEnumInfo>());
                bool signed = (type.TypeFlags & TcTypeFlags.Signed) != 0;
                int hexDigits = (int)type.GetByteSize() * 2;
                return new TcEnumInfoCollection(type.EnumValues.Select((v, i) => (ITcEnumInfo)new TcEnumInfo(v.Key, v.Value, signed, i == 0, hexDigits)));
            }
        }

        public ITcType ResolveAliasType() => Unaliased();
        public ITcTypeRef CreateTypeRef(bool isContextMarker = false, int pointerLevel = 0, TcConstFlags maybeConstFlagsIn = TcConstFlags.None) => new TcTypeRef(this);
        public ITcValue CreateValue(TcTarget target, byte[] data) => new TcValue(this, target, data);
        public ITcSymbol CreateSymbol(string name) => new TcSymbol(name, this, Owner.Target, null, null);
        public ITcSymbol CreateSymbol(string name, TcTarget target, ITcLangTxt comment, ITcPropertyCollection properties) =>
            new TcSymbol(name, this, target, comment, properties);
        public byte[] ConvertFromText(string text) => TcValueText.FromText(this, text);

        public bool TryConvertFromText(string text, out byte[] data)
        {
            try
            {
                data = ConvertFromText(text);
                return true;
            }
            catch (Exception e) when (e is FormatException or OverflowException or ArgumentException)
            {
                data = null;
                return false;
            }
        }

        /// <summary>Bytes, or text that is converted first.</summary>
        public object ConvertToAtomic(object value) => TcValueText.ToAtomic(this, value is string text ? ConvertFromText(text) : value as byte[]);

        public void Dispose() { }
    }

    /// <summary>Text and CLR forms of the bytes of a type.</summary>
    internal static class TcValueText
    {
        internal static byte[] FromText(TcDataType type, string text)
        {
            TcDataType t = type.Unaliased();
            int size = (int)t.GetByteSize();
            text = (text ?? string.Empty).Trim();
            switch (t.TypeCategory)
            {
                case TcTypeCategory.Enum:
                    var named = t.EnumValues.FirstOrDefault(v => string.Equals(v.Key, text, StringComparison.OrdinalIgnoreCase) || text.EndsWith("." + v.Key, StringComparison.OrdinalIgnoreCase));
                    return FromText(t.Resolve(t.BaseRef), named.Key != null ? named.Value.ToString(CultureInfo.InvariantCulture) : text);
                case TcTypeCategory.alString:
                case TcTypeCategory.wString:
                    byte[] chars = (t.TypeCategory == TcTypeCategory.alString ? Encoding.UTF8 : Encoding.Unicode).GetBytes(text);
                    var buffer = new byte[size];
                    Array.Copy(chars, buffer, Math.Min(chars.Length, Math.Max(0, size - (t.TypeCategory == TcTypeCategory.alString ? 1 : 2))));
                    return buffer;
                case TcTypeCategory.Primitive:
                    return PrimitiveFromText(t, size, text);
                default:
                    throw new FormatException($"A value of '{type.Name}' cannot be given as text.");
            }
        }

        private static byte[] PrimitiveFromText(TcDataType t, int size, string text)
        {
            if ((t.TypeFlags & TcTypeFlags.OnOff) != 0)
            {
                bool on = text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || text == "1"
                    || (!text.Equals("FALSE", StringComparison.OrdinalIgnoreCase) && text != "0" ? throw new FormatException($"'{text}' is no BOOL.") : false);
                return new[] { on ? (byte)1 : (byte)0 };
            }
            if ((t.TypeFlags & TcTypeFlags.Float) != 0)
            {
                double value = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                return size == 4 ? BitConverter.GetBytes((float)value) : BitConverter.GetBytes(value);
            }
            bool hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || text.StartsWith("16#");
            string digits = hex ? text.Substring(text.StartsWith("16#") ? 3 : 2).Replace("_", "") : text;
            byte[] bytes;
            if ((t.TypeFlags & TcTypeFlags.Signed) != 0 && !hex)
            {
                long value = long.Parse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture);
                long min = -(1L << (size * 8 - 1)), max = size == 8 ? long.MaxValue : (1L << (size * 8 - 1)) - 1;
                if (value < min || value > max) throw new OverflowException($"{value} does not fit into {t.Name}.");
                bytes = BitConverter.GetBytes(value);
            }
            else
            {
                ulong value = hex ? ulong.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture) : ulong.Parse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture);
                if (size < 8 && value >> (size * 8) != 0) throw new OverflowException($"{value} does not fit into {t.Name}.");
                bytes = BitConverter.GetBytes(value);
            }
            return bytes.Take(size).ToArray();
        }

        internal static object ToAtomic(TcDataType type, byte[] data)
        {
            TcDataType t = type.Unaliased();
            if (data == null) return null;
            switch (t.TypeCategory)
            {
                case TcTypeCategory.Enum:
                    object number = ToAtomic(t.Resolve(t.BaseRef), data);
                    long key = Convert.ToInt64(number, CultureInfo.InvariantCulture);
                    var named = t.EnumValues.FirstOrDefault(v => v.Value == key);
                    return named.Key ?? number;
                case TcTypeCategory.alString:
                    return Encoding.UTF8.GetString(data).Split('\0')[0];
                case TcTypeCategory.wString:
                    return Encoding.Unicode.GetString(data).Split('\0')[0];
                case TcTypeCategory.Primitive:
                    return PrimitiveToAtomic(t, data);
                default:
                    return data;
            }
        }

        private static object PrimitiveToAtomic(TcDataType t, byte[] data)
        {
            int size = (int)t.GetByteSize();
            if (data.Length < size) return data;
            if ((t.TypeFlags & TcTypeFlags.OnOff) != 0) return data[0] != 0;
            if ((t.TypeFlags & TcTypeFlags.Float) != 0) return size == 4 ? BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
            bool signed = (t.TypeFlags & TcTypeFlags.Signed) != 0;
            return size switch
            {
                1 => signed ? (sbyte)data[0] : data[0],
                2 => signed ? BitConverter.ToInt16(data, 0) : BitConverter.ToUInt16(data, 0),
                4 => signed ? BitConverter.ToInt32(data, 0) : BitConverter.ToUInt32(data, 0),
                8 => signed ? BitConverter.ToInt64(data, 0) : BitConverter.ToUInt64(data, 0),
                _ => data,
            };
        }
    }

    /// <summary>A value: a window of a byte buffer that may be shared with the value it is part of.</summary>
    internal sealed class TcValue : ITcValue
    {
        private readonly TcDataType type;
        private readonly TcTarget target;
        private byte[] buffer;
        private readonly long byteOffset;
        private List<ITcValue> subValues;

        internal TcValue(TcDataType type, TcTarget target, byte[] data)
        {
            this.type = type;
            this.target = target;
            buffer = new byte[ByteSize];
            if (data != null) Array.Copy(data, buffer, Math.Min(data.Length, buffer.Length));
        }

        private TcValue(TcDataType type, TcTarget target, byte[] buffer, long byteOffset)
        {
            this.type = type; this.target = target; this.buffer = buffer; this.byteOffset = byteOffset;
        }

        public ITcType Type => type;
        public long ByteSize => type.GetByteSize(target);

        public byte[] Data
        {
            get => buffer.AsSpan((int)byteOffset, (int)Math.Min(ByteSize, buffer.Length - byteOffset)).ToArray();
            set => SetDataAt(0, ByteSize * 8, value ?? Array.Empty<byte>());
        }

        public object GetValueData() => type.ConvertToAtomic(Data);
        public byte[] ConvertFromText(string text) => type.ConvertFromText(text);
        public void SetValueString(string text) => Data = ConvertFromText(text);

        public void SetDataAt(long bitOffset, long bitSize, byte[] raw)
        {
            if (raw == null) return;
            if (bitOffset % 8 == 0 && bitSize % 8 == 0)
            {
                int count = (int)Math.Min(Math.Min(bitSize / 8, raw.Length), buffer.Length - byteOffset - bitOffset / 8);
                Array.Copy(raw, 0, buffer, byteOffset + bitOffset / 8, Math.Max(0, count));
                return;
            }
            for (long bit = 0; bit < bitSize && bit / 8 < raw.Length; bit++)
            {
                long target = byteOffset * 8 + bitOffset + bit;
                bool on = (raw[bit / 8] & (1 << (int)(bit % 8))) != 0;
                buffer[target / 8] = (byte)(on ? buffer[target / 8] | (1 << (int)(target % 8)) : buffer[target / 8] & ~(1 << (int)(target % 8)));
            }
        }

        public IReadOnlyList<ITcValue> SubValues
        {
            get
            {
                if (subValues != null) return subValues;
                TcDataType t = type.Unaliased();
                subValues = new List<ITcValue>();
                if (t.TypeCategory == TcTypeCategory.Struct)
                {
                    foreach (TcSubItem item in t.SubItems)
                        subValues.Add(new TcValue(t.Resolve(item.TypeRef), target, buffer, byteOffset + item.BitOffset / 8));
                }
                else if (t.TypeCategory == TcTypeCategory.Array)
                {
                    TcDataType element = t.Resolve(t.BaseRef);
                    long elementSize = element.GetByteSize(target);
                    for (long i = 0; i < t.Dimensions.TotalElementCount; i++)
                        subValues.Add(new TcValue(element, target, buffer, byteOffset + i * elementSize));
                }
                return subValues;
            }
        }

        public ITcValue LookupSubValueByIndex(ITcIndex index) => SubValues[(int)index.Indices[0]];

        public void Dispose() { }
    }

    internal sealed class TcValueSet : ITcValueSet
    {
        private readonly List<ITcValue> values;
        internal TcValueSet(IEnumerable<ITcValue> values) { this.values = values.ToList(); }
        public int Size => values.Count;
        public IEnumerator<ITcValue> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class TcIndex : ITcIndex
    {
        private long[] indices;
        internal TcIndex(int dimension, long[] indices) { Dimension = dimension; Indices = indices; }
        public int Dimension { get; private set; }
        public long[] Indices
        {
            get => indices;
            set { indices = value ?? Array.Empty<long>(); Dimension = indices.Length; }
        }
        public void Dispose() { }
    }

    internal partial class TcSymbol
    {
        private readonly Dictionary<int, ITcTypedBuffer> buffers = new Dictionary<int, ITcTypedBuffer>();

        internal TcSymbol Parent { get; set; }
        public string TypeName => type.Name;
        public string ShortName => Parent == null ? Name : Name.Substring(Parent.Name.Length).TrimStart('.');
        public ITcLangTxt DisplayName => new TcLangTxt(Properties.LookupItemByName("DisplayName", true)?.Value ?? ShortName);
        public TcTypeCategory Category => type.TypeCategory;
        public bool IsX64 => TcTypeSystem.Is64Bit(Target);
        public bool IsRoot => Parent == null;
        public bool IsVirtual => false;
        public ITcSymbol ParentSymbol => Parent;
        public ITcSymbol RootSymbol => Parent?.RootSymbol ?? this;

        public T As<T>() => this is T result ? result : default;

        public bool Is<T>(out T result)
        {
            result = As<T>();
            return result != null;
        }

        public ITcSymbol Clone(TcTarget target)
        {
            var clone = new TcSymbol(Name, type, target, Comment, Properties, bitInByte, bitSize);
            foreach (ITcNvp info in AddressInfos) clone.AddressInfos.CreateItem(info.Name, info.Value);
            return clone;
        }

        public ITcSymbol LookupSubSymbolByIndex(ITcIndex index) =>
            index.Indices.Length == 0 || index.Indices[0] < 0 || index.Indices[0] >= NumSubSymbols ? null : SubSymbols[(int)index.Indices[0]];

        public ITcSymbol LookupSubSymbolByName(string name) =>
            SubSymbols.FirstOrDefault(s => s.Name == name || ((TcSymbol)s).ShortName == name);

        public ITcValue GetValue(int id)
        {
            lock (buffers)
            {
                if (buffers.TryGetValue(id, out ITcTypedBuffer buffer) && buffer is ITcValue value) return value;
                var created = new TcValue(type, Target, buffer?.Data);
                buffers[id] = created;
                return created;
            }
        }

        public void AttachBuffer(int id, ITcTypedBuffer buffer)
        {
            lock (buffers) buffers[id] = buffer;
        }

        public ITcTypedBuffer DetachBuffer(int id)
        {
            lock (buffers)
            {
                if (!buffers.Remove(id, out ITcTypedBuffer buffer)) return null;
                return buffer;
            }
        }

        public ITcTypedBuffer GetBuffer(int id)
        {
            lock (buffers) return buffers.TryGetValue(id, out ITcTypedBuffer buffer) ? buffer : null;
        }

        public bool HasBuffer(int id)
        {
            lock (buffers) return buffers.ContainsKey(id);
        }

        public void CopyValues(int sourceId, int targetId)
        {
            lock (buffers)
            {
                if (buffers.TryGetValue(sourceId, out ITcTypedBuffer source))
                    buffers[targetId] = new TcValue(type, Target, source.Data);
            }
        }

        public long GetValueCount(int id) => HasBuffer(id) ? 1 : 0;

        public ITcValueSet GetValueSet(int id) => new TcValueSet(HasBuffer(id) ? new[] { GetValue(id) } : Array.Empty<ITcValue>());

        public ITcValueSet Get1dValueSet(int id) => GetValueSet(id);

        public ITcValueSet GetNdValueSet(int id, ITcIndexRange bounds) => GetValueSet(id);

        public void Dispose()
        {
            lock (buffers) buffers.Clear();
        }
    }

    public partial class TcTypeSystem : ITcTypeSystemEx
    {
        public ITcTypeCollection Types
        {
            get
            {
                lock (sync) return new TcTypeCollection(byGuid.Values);
            }
        }

        public bool ContainsTypeName(string name) => name != null && LookupTypesByName(name).Size > 0;

        public int LoadTypesFromXmlString(string xml, string path)
        {
            var document = new System.Xml.XmlDocument();
            document.LoadXml(xml);
            return LoadTypesFromXml(document);
        }

        public int LoadTypesFromAdsSymbolInfo(byte[] symbolInfo, TcSymbolHdrVer headerVersion)
        {
            TcSymbolInfo.Read(this, symbolInfo, out int typeCount);
            return typeCount;
        }

        public byte[] GenerateAdsSymbolInfo(ITcGuidCollection types, TcSymbolHdrVer headerVersion)
        {
            var list = new List<TcDataType>();
            for (int i = 0; i < types.Size; i++)
            {
                if (Find(types[i]) is TcDataType type) list.Add(type);
            }
            return TcSymbolInfo.WriteTypes(this, list, headerVersion);
        }

        public ITcModuleClassManager CreateModuleClassManager() => new TcModuleClassManager(this);

        public ITcType CreateArrayType(ITcTypeRef baseTypeRef, ITcArrayInfoCollection arrayInfos) =>
            CreateArrayType(baseTypeRef?.ResolveType(this) ?? throw new ArgumentException("The base type is not held by the type system.", nameof(baseTypeRef)), arrayInfos);

        public void Dispose() { }
    }

    /// <summary>Creates type systems and the small objects that go with them.</summary>
    public class TcTypeSystemProvider : IDisposable
    {
        public ITcTypeSystemEx CreateTypeSystem(TcTarget target, string name) => new TcTypeSystem(target);
        public ITcGuidCollection CreateGuidCollection() => new TcGuidCollection(Enumerable.Empty<Guid>());
        public ITcIndex CreateIndex(int dimension, long[] indices) => new TcIndex(dimension, indices);
        public ITcPropertyCollection CreatePropertyCollection() => new TcPropertyCollection();
        public void Dispose() { }
    }

    public static class Factory
    {
        public static TcTypeSystemProvider CreateTcTypeSystemProvider() => new TcTypeSystemProvider();
    }
}
