// Stand-in for the maker's type-system library (not served): called members only, written from the callers.
using System.Collections;

namespace Privalix.TwinCAT.TypeSystem
{
    public class TcLangTxt : ITcLangTxt
    {
        public TcLangTxt(string text) { Text = text ?? string.Empty; }
        public void Dispose() { }
        public string Text { get; }
        public override string ToString() => Text;
    }

    internal sealed class TcProperty : ITcProperty
    {
        internal TcProperty(string name, string value) { Name = name; Value = value; }
        public string Name { get; }
        public string Value { get; }
    }

    public class TcPropertyCollection : ITcModulePropertyCollection
    {
        private readonly List<ITcProperty> items = new List<ITcProperty>();
        public int Size => items.Count;
        public ITcProperty this[int index] => items[index];
        public ITcProperty CreateItem(string name, string value, string description) => CreateItem(name, value);
        public ITcProperty LookupItemByName(string name, bool ignoreCase) =>
            items.FirstOrDefault(p => string.Equals(p.Name, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        public void Dispose() { }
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
        public object LookupValueByName(string name) => items.FirstOrDefault(n => n.Name == name)?.Value;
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
        internal TcArrayInfo(int lowerBound, uint elements, uint level = 0) { LowerBound = lowerBound; Elements = elements; Level = level; }
        public int LowerBound { get; }
        public uint Elements { get; }
        public uint Level { get; }
    }

    public class TcArrayInfoCollection : ITcArrayInfoCollection
    {
        private readonly List<ITcArrayInfo> items = new List<ITcArrayInfo>();
        public int Size => items.Count;
        public ITcArrayInfo this[int index] => items[index];
        /// <summary>Adds a dimension of <paramref name="elements"/> elements starting at <paramref name="lowerBound"/>.</summary>
        public ITcArrayInfo CreateItem(int lowerBound, uint elements) => CreateItem(lowerBound, elements, 0);
        public ITcArrayInfo CreateItem(int lowerBound, uint elements, uint level)
        {
            var item = new TcArrayInfo(lowerBound, elements, level);
            items.Add(item);
            return item;
        }
        /// <summary>An item with the given bounds and level; added to the collection only if attach is set.</summary>
        public ITcArrayInfo CreateItem(int lowerBound, uint elements, uint level, uint flags, bool attach) =>
            attach ? CreateItem(lowerBound, elements, level) : new TcArrayInfo(lowerBound, elements, level);
        public void AddItem(ITcArrayInfo item) => items.Add(item);
        public void SetItem(int index, ITcArrayInfo item)
        {
            if (index == items.Count) items.Add(item); else items[index] = item;
        }
        public long[] ToLengthArray() => items.Select(i => (long)i.Elements).ToArray();
        public void Dispose() { }
        /// <summary>Product of all dimensions; 0 without dimensions.</summary>
        public long TotalElementCount => items.Count == 0 ? 0 : items.Aggregate(1L, (n, i) => n * i.Elements);
        /// <summary>The bounds as written in a type name, e.g. "0..9,1..3".</summary>
        internal string BoundsText => string.Join(",", items.Select(i => $"{i.LowerBound}..{i.LowerBound + i.Elements - 1}"));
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
        public void AddItem(Guid guid)
        {
            if (!items.Contains(guid)) items.Add(guid);
        }
        public int Size => items.Count;
        public Guid this[int index] => items[index];
    }
}
