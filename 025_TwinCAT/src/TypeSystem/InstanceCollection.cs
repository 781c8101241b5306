/*
 * Holds a list of instances keyed by InstanceName in Names mode and by InstancePath otherwise.
 * Keys are compared ignoring case, and the first match wins. In PathHierarchy mode, a path that
 * matches no top-level item is searched in each symbol's SubSymbols, recursing only where the path
 * could lie. The indexer throws where Contains and TryGetInstance return false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A list of instances that can be looked up by instance path (or by name, in mode <see cref="InstanceCollectionMode.Names"/>).
    /// In mode <see cref="InstanceCollectionMode.PathHierarchy"/> a path is also searched in the sub symbols of the instances.
    /// </summary>
    public class InstanceCollection<T> : List<T>, IInstanceCollection<T> where T : class, IInstance
    {
        private readonly InstanceCollectionMode _mode;

        public InstanceCollection(InstanceCollectionMode mode)
        {
            _mode = mode;
        }

        public InstanceCollection(IEnumerable<T> instances, InstanceCollectionMode mode) : base(instances)
        {
            _mode = mode;
        }

        public InstanceCollectionMode Mode => _mode;

        /// <summary>
        /// The mode is fixed at construction, so every lookup uses the same key.
        /// </summary>
        private string KeyOf(T instance) => _mode == InstanceCollectionMode.Names ? instance.InstanceName : instance.InstancePath;

        public bool Contains(string instancePath) => TryGetInstance(instancePath, out _);

        public bool TryGetInstance(string instancePath, [NotNullWhen(true)] out T? instance)
        {
            instance = this.FirstOrDefault(i => string.Equals(KeyOf(i), instancePath, StringComparison.OrdinalIgnoreCase));
            // The hierarchy walk only runs after a direct miss. Items that are not ISymbol are
            // skipped, and a found sub symbol that is not a T is passed over.
            if (instance is null && _mode == InstanceCollectionMode.PathHierarchy)
            {
                foreach (var item in this)
                {
                    if (item is ISymbol symbol && TryFindSubSymbol(symbol, instancePath, out var found) && found is T t)
                    {
                        instance = t;
                        break;
                    }
                }
            }
            return instance is not null;
        }

        private static bool TryFindSubSymbol(ISymbol symbol, string instancePath, out ISymbol? found)
        {
            found = null;
            // The search descends only into symbols whose path is a proper prefix of the requested
            // one, for example "MAIN.a" for "MAIN.a.b". The check is textual, so "MAIN.a" is also
            // searched for "MAIN.ab", but nothing inside it will match.
            if (!instancePath.StartsWith(symbol.InstancePath, StringComparison.OrdinalIgnoreCase) || instancePath.Length <= symbol.InstancePath.Length)
            {
                return false;
            }
            foreach (var sub in symbol.SubSymbols)
            {
                if (string.Equals(sub.InstancePath, instancePath, StringComparison.OrdinalIgnoreCase))
                {
                    found = sub;
                    return true;
                }
                // The search is depth first, and the first match found ends it.
                if (TryFindSubSymbol(sub, instancePath, out found))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An unknown path throws ArgumentOutOfRangeException, unlike the data type and namespace
        /// indexers, which return null.
        /// </summary>
        public T this[string instancePath]
            => TryGetInstance(instancePath, out var instance) ? instance : throw new ArgumentOutOfRangeException(nameof(instancePath), $"Instance '{instancePath}' not found!");
    }
}
