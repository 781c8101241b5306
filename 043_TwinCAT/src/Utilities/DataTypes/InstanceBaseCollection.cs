/*
 * Fixes the generic instance collection to InstanceBase and adds construction from untyped
 * sequences plus copying; indexing and lookups come from the base class.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;

using TwinCAT;

namespace TwinCAT.Utilities.DataTypes
{
    /// <summary>
    /// List of instances.
    /// </summary>
    public class InstanceBaseCollection : InstanceBaseCollectionBase<InstanceBase>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public InstanceBaseCollection() : base()
        {
        }

        public InstanceBaseCollection(IEnumerable<InstanceBase> e) : base(e)
        {
        }

        public InstanceBaseCollection(IEnumerable e)
        {
            // Null entries are skipped and each other entry is cast to InstanceBase, so an entry
            // of another type throws, as does a repeated instance path.
            AddRange(e);
        }

        public InstanceBaseCollection Clone()
        {
            return new InstanceBaseCollection(this);
        }

        public InstanceBaseCollection AsReadOnly()
        {
            return new InstanceBaseCollection(this);
        }
    }
}
