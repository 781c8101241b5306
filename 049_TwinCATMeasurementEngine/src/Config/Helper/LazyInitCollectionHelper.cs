namespace TwinCAT.Measurement.Engine.Config.Helper
{
    /// <summary>
    /// Collections that are created on first use: null-safe access to member collections and lists.
    /// </summary>
    internal static class LazyInitCollectionHelper
    {
        public static TCollection LazyInit<TCollection>(ref TCollection collection) where TCollection : class, new()
            => collection ??= new TCollection();

        public static void Add<T>(ref List<T> list, T item) => (list ??= new List<T>()).Add(item);

        public static int GetCount(IEngineMemberCollection collection) => collection?.Count ?? 0;

        /// <summary>The members and, depth first, the members of the containers among them.</summary>
        public static IEnumerable<IEngineMember> GetRecursiveSubmember(IEngineMemberCollection collection)
        {
            if (collection == null) yield break;
            foreach (var member in collection.Members)
            {
                yield return member;
                if (member is IEngineContainer container)
                {
                    foreach (var sub in container.SubMemberRecursive) yield return sub;
                }
            }
        }

        /// <summary>The container (the owner or one below it) that holds the member, or null.</summary>
        public static IEngineContainer RefFindParent(IEngineMemberCollection collection, IEngineContainer owner, IEngineMember member)
        {
            if (collection == null) return null;
            foreach (var sub in collection.Members)
            {
                if (ReferenceEquals(sub, member)) return owner;
                if (sub is IEngineContainer container && FindIn(container, member) is IEngineContainer parent) return parent;
            }
            return null;
        }

        private static IEngineContainer FindIn(IEngineContainer container, IEngineMember member)
        {
            foreach (var sub in container.SubMember)
            {
                if (ReferenceEquals(sub, member)) return container;
                if (sub is IEngineContainer inner && FindIn(inner, member) is IEngineContainer parent) return parent;
            }
            return null;
        }

        public static TParent RefFindParent<TParent>(IEngineMemberCollection collection, IEngineContainer owner, IEngineMember member) where TParent : IEngineContainer
            => RefFindParent(collection, owner, member) is TParent parent ? parent : default;

        public static int GetCount<T>(this List<T> list) => list?.Count ?? 0;

        public static System.Collections.ObjectModel.ReadOnlyCollection<T> LazyAsReadOnly<T>(this List<T> list) => (list ?? new List<T>()).AsReadOnly();

        public static bool LazyContains<T>(this List<T> list, T item) => list != null && list.Contains(item);

        public static bool LazyAny<T>(this List<T> list, Func<T, bool> predicate) => list != null && list.Any(predicate);

        public static T LazyFirstOrDefault<T>(this List<T> list, Func<T, bool> predicate) => list == null ? default : list.FirstOrDefault(predicate);
    }

    /// <summary>
    /// The members of a collection that is created on first use.
    /// </summary>
    internal static class LazyInitCollectionHelper<T> where T : IEngineMember
    {
        public static IEnumerable<IEngineMember> GetSubMember(EngineMemberCollection<T> collection)
            => collection == null ? Enumerable.Empty<IEngineMember>() : collection.SubMember.Cast<IEngineMember>();
    }

    /// <summary>
    /// A list was created for a key: the key and the entry it was created for.
    /// </summary>
    internal class AddListEventArgs<TKey, TValue> : EventArgs
    {
        public AddListEventArgs(TKey key, TValue initEntry)
        {
            Key = key;
            InitEntry = initEntry;
        }

        public TKey Key { get; }

        public TValue InitEntry { get; }
    }

    /// <summary>
    /// Member lists by key; the list of a key is created when the first entry for it comes.
    /// </summary>
    internal class AutoListDictionary<TKey, TValue> where TValue : IEngineMember
    {
        private readonly Dictionary<TKey, EngineReferenceCollection<TValue>> _Lists = new();

        public event EventHandler<AddListEventArgs<TKey, TValue>> AddedList;

        /// <summary>Content changes of all lists.</summary>
        public event EventHandler<ContentChangedEventArgs> ListContentChanged;

        public int Count => _Lists.Count;

        public IEnumerable<TKey> Keys => _Lists.Keys.ToList();

        public IEnumerable<EngineReferenceCollection<TValue>> Values => _Lists.Values.ToList();

        public EngineReferenceCollection<TValue> this[TKey key] => _Lists[key];

        public bool ContainsKey(TKey key) => key != null && _Lists.ContainsKey(key);

        public bool TryGetValue(TKey key, out EngineReferenceCollection<TValue> list)
        {
            list = null;
            return key != null && _Lists.TryGetValue(key, out list);
        }

        /// <summary>
        /// The list of the key, created (and reported by <see cref="AddedList"/>) if it is new; the entry goes into it only if addEntry is set.
        /// </summary>
        public EngineReferenceCollection<TValue> Add(TKey key, TValue entry, bool addEntry = true)
        {
            if (!_Lists.TryGetValue(key, out var list))
            {
                list = new EngineReferenceCollection<TValue>();
                list.ContentChanged += (sender, e) => ListContentChanged?.Invoke(sender, e);
                _Lists[key] = list;
                AddedList?.Invoke(this, new AddListEventArgs<TKey, TValue>(key, entry));
            }
            if (addEntry) list.Add(entry);
            return list;
        }

        public bool Remove(TKey key) => _Lists.Remove(key);
    }
}
