namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Members added to or removed from a container; the side without members is empty.
    /// </summary>
    public class ContentChangedEventArgs : EventArgs
    {
        public ContentChangedEventArgs(IEnumerable<IEngineMember> added, IEnumerable<IEngineMember> removed)
        {
            Added = added;
            Removed = removed;
        }

        public IEnumerable<IEngineMember> Added { get; }

        public IEnumerable<IEngineMember> Removed { get; }

        /// <summary>One member in, one out (either may be null: its side is then empty).</summary>
        public static ContentChangedEventArgs Create(IEngineMember added, IEngineMember removed)
            => new(added == null ? Array.Empty<IEngineMember>() : new[] { added }, removed == null ? Array.Empty<IEngineMember>() : new[] { removed });

        public static ContentChangedEventArgs CreateAdded(IEngineMember added) => new(new[] { added }, Array.Empty<IEngineMember>());

        public static ContentChangedEventArgs CreateAdded<T>(IEnumerable<T> added) where T : IEngineMember => new(added.Cast<IEngineMember>().ToList(), Array.Empty<IEngineMember>());

        public static ContentChangedEventArgs CreateRemoved(IEngineMember removed) => new(Array.Empty<IEngineMember>(), new[] { removed });

        public static ContentChangedEventArgs CreateRemoved<T>(IEnumerable<T> removed) where T : IEngineMember => new(Array.Empty<IEngineMember>(), removed.Cast<IEngineMember>().ToList());
    }
}
