/*
 * Read-only view over an InstanceBaseCollectionBase that adds path and name lookups to
 * ReadOnlyCollection's list access. Each lookup casts the wrapped Items list back to that
 * collection and forwards the call, using its case-insensitive path and name tables.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

using TwinCAT;

namespace TwinCAT.Utilities.DataTypes
{
    /// <summary>
    /// Readonly variant of <see cref="InstanceBaseCollectionBase{T}"/>.
    /// </summary>
    public abstract class ReadOnlyInstanceBaseCollectionBase<T>: ReadOnlyCollection<T> where T: InstanceBase
    {
        /// <summary>
        /// The base class keeps a reference to coll rather than a copy, so later adds or removals
        /// on coll show through this view.
        /// </summary>
        public ReadOnlyInstanceBaseCollectionBase (InstanceBaseCollectionBase<T> coll): base (coll)
        {
        }

        /// <summary>
        /// <see cref="InstanceBaseCollectionBase{T}"/>
        /// </summary>
        public T this[string instancePath]
        {
            get 
            {
                // Throws KeyNotFoundException when no instance has that path; case is ignored, so
                // "A.b" finds an instance stored under "a.B".
                return ((InstanceBaseCollectionBase< T>)this.Items)[instancePath];
            }
        }


        /// <summary>
        /// <see cref="InstanceBaseCollectionBase{T}"/>
        /// </summary>
        public bool Contains (string instancePath)
        {
            return ((InstanceBaseCollectionBase<T>)this.Items).Contains (instancePath);
        }

        /// <summary>
        /// <see cref="InstanceBaseCollectionBase{T}"/>
        /// </summary>
        public bool TryGetInstance(string instancePath,  [NotNullWhen(true)] out T? instance)
        {
            return ((InstanceBaseCollectionBase<T>)this.Items).TryGetInstance(instancePath, out instance);
        }

        /// <summary>
        /// <see cref="InstanceBaseCollectionBase{T}"/>
        /// </summary>
        public bool TryGetFirstInstanceName(string instanceName, [NotNullWhen(true)] out T? instance)
        {
            // Returns the earliest added instance with that name, because the wrapped collection
            // records only the first instance for each name.
            return ((InstanceBaseCollectionBase<T>)this.Items).TryGetFirstInstanceName(instanceName, out instance);
        }

        /// <summary>
        /// <see cref="InstanceBaseCollectionBase{T}"/>
        /// </summary>
        public T? LookupFromName(string instanceName)
        {
            return ((InstanceBaseCollectionBase<T>)this.Items).LookupFromName(instanceName);
        }

        /// <summary>
        /// <see cref="InstanceBaseCollectionBase{T}"/>
        /// </summary>
        public T? LookupFromPath(string instancePath)
        {
            return ((InstanceBaseCollectionBase<T>)this.Items).LookupFromPath(instancePath);
        }

        /// <summary>
        /// <see cref="InstanceBaseCollectionBase{T}"/>
        /// </summary>
        public bool Contains(InstanceBase instance)
        {
            // Matches by instance path only, so a different object with an equal path also counts
            // as contained.
            return ((InstanceBaseCollectionBase<T>)this.Items).Contains (instance);
        }

    }
}
