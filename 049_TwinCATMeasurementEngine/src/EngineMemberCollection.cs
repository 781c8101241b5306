/*
 * Holds a container's members in a list, and every read and write locks on that list. Readers get
 * copies, so callers can enumerate while others change the list. Add and AddRange append members.
 * Remove and RemoveRange validate, take out and dispose each member. Move takes a member out
 * without disposing it and adds it to the target. ContentChanged is raised after each change,
 * outside the lock.
 */
namespace TwinCAT.Measurement.Engine
{
    /// <summary>A member collection seen without its member type.</summary>
    internal interface IEngineMemberCollection
    {
        IEnumerable<IEngineMember> Members { get; }

        int Count { get; }
    }

    /// <summary>
    /// The members a container owns: removing one validates and disposes it; every change is reported by <see cref="ContentChanged"/>.
    /// </summary>
    internal class EngineMemberCollection<T> : IEngineMemberCollection where T : IEngineMember
    {
        private protected readonly List<T> _SubMember = new List<T>();

        public event EventHandler<ContentChangedEventArgs> ContentChanged;

        public IEnumerable<T> SubMember
        {
            get
            {
                // A copy of the list at this moment; later changes do not show in it.
                lock (_SubMember) return _SubMember.ToList();
            }
        }

        IEnumerable<IEngineMember> IEngineMemberCollection.Members => SubMember.Cast<IEngineMember>();

        public int Count
        {
            get
            {
                lock (_SubMember) return _SubMember.Count;
            }
        }

        public T this[int index]
        {
            get
            {
                lock (_SubMember) return _SubMember[index];
            }
        }

        public void Add(T add)
        {
            lock (_SubMember) _SubMember.Add(add);
            ContentChanged?.Invoke(this, ContentChangedEventArgs.CreateAdded(add));
        }

        public void AddRange(IEnumerable<T> range)
        {
            // The range is read once, before the lock, so the one added event names exactly the
            // appended members.
            var list = range.ToList();
            lock (_SubMember) _SubMember.AddRange(list);
            ContentChanged?.Invoke(this, ContentChangedEventArgs.CreateAdded(list));
        }

        public void Remove(T rem)
        {
            // A member not in the list is ignored and raises no event.
            if (!Contains(rem)) return;
            DueRemove(rem);
            ContentChanged?.Invoke(this, ContentChangedEventArgs.CreateRemoved(rem));
        }

        public void RemoveRange(IEnumerable<T> range)
        {
            // Members not held are skipped. If one refuses, the loop stops: the members removed
            // before it stay removed and disposed, and no event is raised.
            var list = range.Where(Contains).ToList();
            foreach (var rem in list) DueRemove(rem);
            ContentChanged?.Invoke(this, ContentChangedEventArgs.CreateRemoved(list));
        }

        /// <summary>
        /// Works on a copy, so removing does not change the list being walked.
        /// </summary>
        public void ClearSubMember() => RemoveRange(SubMember);

        /// <summary>
        /// Moves a member to another collection without disposing it.
        /// </summary>
        public void Move(T item, EngineMemberCollection<T> target)
        {
            if (ReferenceEquals(target, this)) return;
            lock (_SubMember)
            {
                // A member this list does not hold is not added to the target.
                if (!_SubMember.Remove(item)) return;
            }
            ContentChanged?.Invoke(this, ContentChangedEventArgs.CreateRemoved(item));
            // The target raises its own added event; the member is neither validated nor disposed.
            target.Add(item);
        }

        /// <summary>
        /// Returns the first match in list order, taken from a copy; state is passed to the
        /// predicate with each item.
        /// </summary>
        public bool Find<TState>(Func<TState, T, bool> predicate, TState state, out T found)
        {
            foreach (var item in SubMember)
            {
                if (predicate(state, item))
                {
                    found = item;
                    return true;
                }
            }
            found = default;
            return false;
        }

        private bool Contains(T item)
        {
            lock (_SubMember) return _SubMember.Contains(item);
        }

        private protected virtual void DueRemove(T rem)
        {
            // A member that refuses (ValidateRemove throws) stays in the collection.
            rem.ValidateRemove();
            lock (_SubMember) _SubMember.Remove(rem);
            (rem as IDisposable)?.Dispose();
        }
    }
}
