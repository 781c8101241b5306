// Stand-in for the maker's type-system library (not served): called members only, written from the callers.
using System.Collections;

namespace Privalix.TwinCAT.TypeSystem
{
    public class TcLangTxt : ITcLangTxt
    {
        public TcLangTxt(string text) { Text = text ?? string.Empty; }
        public string Text { get; }
        public override string ToString() => Text;
    }

    internal sealed class TcProperty : ITcProperty
    {
        internal TcProperty(string name, string value) { Name = name; Value = value; }
        public string Name { get; }
        public string Value { get; }
    }

    public class TcPropertyCollection : ITcPropertyCollection
    {
        private readonly List<ITcProperty> items = new List<ITcProperty>();
        public ITcProperty CreateItem(string name, string value)
        {
            var item = new TcProperty(name, value);
            items.Add(item);
            return item;
        }
        public IEnumerator<ITcProperty> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class TcNvp : ITcNvp
    {
        internal TcNvp(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    internal sealed class TcNvpCollection : ITcNvpCollection
    {
        private readonly List<ITcNvp> items = new List<ITcNvp>();
        /// <summary>Counts the changes, so that derived values (sub-symbol addresses) know when to be rebuilt.</summary>
        internal int Version { get; private set; }
        public int Size => items.Count;
        public ITcNvp CreateItem(string name, object value)
        {
            var item = new TcNvp(name, value);
            items.Add(item);
            Version++;
            return item;
        }
        public void RemoveItem(ITcNvp item)
        {
            if (items.Remove(item)) Version++;
        }
        /// <summary>The value of the first pair of that name as uint, 0 when there is none.</summary>
        internal uint GetUInt(string name)
        {
            ITcNvp item = items.FirstOrDefault(n => n.Name == name);
            return item?.Value == null ? 0u : Convert.ToUInt32(item.Value);
        }
        public IEnumerator<ITcNvp> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class TcArrayInfo : ITcArrayInfo
    {
        internal TcArrayInfo(int lowerBound, uint elements) { LowerBound = lowerBound; Elements = elements; }
        public int LowerBound { get; }
        public uint Elements { get; }
    }

    public class TcArrayInfoCollection : ITcArrayInfoCollection
    {
        private readonly List<ITcArrayInfo> items = new List<ITcArrayInfo>();
        public int Size => items.Count;
        public ITcArrayInfo this[int index] => items[index];
        /// <summary>Adds a dimension of <paramref name="elements"/> elements starting at <paramref name="lowerBound"/>.</summary>
        public ITcArrayInfo CreateItem(int lowerBound, uint elements)
        {
            var item = new TcArrayInfo(lowerBound, elements);
            items.Add(item);
            return item;
        }
        /// <summary>Product of all dimensions; 0 without dimensions.</summary>
        internal long TotalElementCount => items.Count == 0 ? 0 : items.Aggregate(1L, (n, i) => n * i.Elements);
        /// <summary>The bounds as written in a type name, e.g. "0..9,1..3".</summary>
        internal string BoundsText => string.Join(",", items.Select(i => $"{i.LowerBound}..{i.LowerBound + (long)i.Elements - 1}"));
    }

    internal sealed class TcTypeCollection : ITcTypeCollection
    {
        private readonly List<ITcType> items;
        internal TcTypeCollection(IEnumerable<ITcType> types) { items = new List<ITcType>(types); }
        public int Size => items.Count;
        public ITcType this[int index] => items[index];
        /// <summary>Adds the type unless one with that guid is held already.</summary>
        public void InsertItem(Guid guid, ITcType type)
        {
            if (!items.Any(t => t.Guid == guid)) items.Add(type);
        }
        public IEnumerator<ITcType> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class TcGuidCollection : ITcGuidCollection
    {
        private readonly List<Guid> items;
        internal TcGuidCollection(IEnumerable<Guid> guids) { items = new List<Guid>(guids); }
        public int Size => items.Count;
        public Guid this[int index] => items[index];
    }
}
