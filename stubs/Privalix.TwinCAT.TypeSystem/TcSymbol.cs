// Stand-in for the maker's type-system library (not served): called members only, written from the callers.
using System.Collections;

namespace Privalix.TwinCAT.TypeSystem
{
    /// <summary>
    /// A symbol. Its address is read from its AddressInfos; its sub-symbols (structure members as
    /// "Name.Member", array elements as "Name[i]" or "Name[i,j]") are made when first asked for and
    /// carry their own absolute IndexOffset; they are made anew after the address changed.
    /// </summary>
    internal partial class TcSymbol : ITcSymbol
    {
        private TcDataType type;
        private readonly TcNvpCollection addressInfos = new TcNvpCollection();
        private readonly int bitInByte;
        private readonly long bitSize;
        private TcSubSymbolCollection subSymbols;
        private int subSymbolsVersion;

        internal TcSymbol(string name, TcDataType type, TcTarget target, ITcLangTxt comment, ITcPropertyCollection properties, int bitInByte = 0, long bitSize = -1)
        {
            Name = name;
            this.type = type;
            Target = target;
            Comment = comment ?? new TcLangTxt(string.Empty);
            Properties = properties ?? new TcPropertyCollection();
            this.bitInByte = bitInByte;
            this.bitSize = bitSize;
        }

        public string Name { get; }
        public ITcType Type => type;
        public TcTarget Target { get; }
        public ITcLangTxt Comment { get; }
        public ITcPropertyCollection Properties { get; }
        public ITcNvpCollection AddressInfos => addressInfos;
        internal uint IndexGroup => addressInfos.GetUInt("IndexGroup");
        internal uint IndexOffset => addressInfos.GetUInt("IndexOffset");
        public long BitOffset => IndexOffset * 8L + bitInByte;
        public long BitSize => bitSize >= 0 ? bitSize : type.GetBitSize(Target);

        public int NumSubSymbols
        {
            get
            {
                TcDataType t = type.Unaliased();
                return t.TypeCategory == TcTypeCategory.Struct ? t.SubItems.Count
                    : t.TypeCategory == TcTypeCategory.Array ? (int)t.Dimensions.TotalElementCount
                    : 0;
            }
        }

        public ITcSymbolCollection SubSymbols
        {
            get
            {
                if (subSymbols == null || subSymbolsVersion != addressInfos.Version)
                {
                    subSymbols = new TcSubSymbolCollection(this);
                    subSymbolsVersion = addressInfos.Version;
                }
                return subSymbols;
            }
        }

        internal TcSymbol CreateSubSymbol(int index)
        {
            TcDataType t = type.Unaliased();
            string name;
            TcDataType subType;
            long relativeBits, subBits = -1;
            if (t.TypeCategory == TcTypeCategory.Struct)
            {
                TcSubItem item = t.SubItems[index];
                subType = t.Resolve(item.TypeRef);
                name = $"{Name}.{item.Name}";
                relativeBits = item.BitOffset;
                subBits = item.BitSize;
            }
            else
            {
                subType = t.Resolve(t.BaseRef);
                name = $"{Name}[{IndexText(t.Dimensions, index)}]";
                relativeBits = index * subType.GetByteSize(Target) * 8;
            }
            long bits = BitOffset + relativeBits;
            var sub = new TcSymbol(name, subType, Target, null, null, (int)(bits & 7), subBits) { Parent = this };
            sub.addressInfos.CreateItem("IndexGroup", IndexGroup);
            sub.addressInfos.CreateItem("IndexOffset", (uint)(bits >> 3));
            return sub;
        }

        /// <summary>The indices of the element at a flat position, the last dimension counting fastest.</summary>
        private static string IndexText(TcArrayInfoCollection dimensions, long position)
        {
            var indices = new long[dimensions.Size];
            for (int d = dimensions.Size - 1; d >= 0; d--)
            {
                indices[d] = position % dimensions[d].Elements + dimensions[d].LowerBound;
                position /= dimensions[d].Elements;
            }
            return string.Join(",", indices);
        }

        public override string ToString() => Name;
    }

    internal sealed class TcSubSymbolCollection : ITcSymbolCollection
    {
        private readonly TcSymbol parent;
        private readonly TcSymbol[] items;

        internal TcSubSymbolCollection(TcSymbol parent)
        {
            this.parent = parent;
            items = new TcSymbol[parent.NumSubSymbols];
        }

        public int Size => items.Length;
        public ITcSymbol this[int index] => items[index] ??= parent.CreateSubSymbol(index);

        public IEnumerator<ITcSymbol> GetEnumerator()
        {
            for (int i = 0; i < items.Length; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A list of root symbols.</summary>
    public class TcSymbolCollection : ITcSymbolCollection
    {
        private readonly List<ITcSymbol> items = new List<ITcSymbol>();

        public int Size => items.Count;
        public ITcSymbol this[int index] => items[index];

        /// <summary>Adds a new symbol without address entries; null when there is no type.</summary>
        public ITcSymbol CreateItem(string name, ITcType type, TcTarget target, ITcLangTxt comment, ITcPropertyCollection properties)
        {
            if (type == null) return null;
            if (type is not TcDataType dataType) throw new ArgumentException("The type was not made by this type system library.", nameof(type));
            var symbol = new TcSymbol(name, dataType, target, comment, properties);
            items.Add(symbol);
            return symbol;
        }

        public void AddItem(ITcSymbol symbol) => items.Add(symbol);

        public void RemoveAll() => items.Clear();

        public IEnumerator<ITcSymbol> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
