/*
 * Wraps an InstanceCollection read-only. Mode, Contains, TryGetInstance and the indexer all
 * forward to it, so Names or PathHierarchy lookup and the indexer's exception carry over
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A read only view of an <see cref="InstanceCollection{T}"/>.
    /// </summary>
    public class ReadOnlyInstanceCollection<T> : System.Collections.ObjectModel.ReadOnlyCollection<T>, IInstanceCollection<T> where T : class, IInstance
    {
        /// <summary>
        /// This is the same list given to the base, so positional and path lookups see the same
        /// items.
        /// </summary>
        private readonly InstanceCollection<T> _inner;

        public ReadOnlyInstanceCollection(InstanceCollection<T> inner) : base(inner)
        {
            _inner = inner;
        }

        public InstanceCollectionMode Mode => _inner.Mode;

        public bool Contains(string instancePath) => _inner.Contains(instancePath);

        public bool TryGetInstance(string instancePath, [NotNullWhen(true)] out T? instance) => _inner.TryGetInstance(instancePath, out instance);

        public T this[string instancePath] => _inner[instancePath];
    }
}
