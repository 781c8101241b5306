/*
 * Holds a list of data types with case-insensitive lookup by either Name or FullName. Every lookup
 * scans the list in order and returns the first match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A collection of data types, looked up by name or full name (case insensitive).
    /// </summary>
    public class DataTypeCollection : List<IDataType>, IDataTypeCollection
    {
        public DataTypeCollection()
        {
        }

        public DataTypeCollection(IEnumerable<IDataType> types) : base(types)
        {
        }

        public bool ContainsType(string name) => TryGetType(name, out _);

        public bool TryGetType(string name, [NotNullWhen(true)] out IDataType? type)
        {
            // Both names are tested per element in list order, so if one type's Name equals
            // another's FullName, whichever comes first wins.
            type = this.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)
                                          || string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase));
            return type is not null;
        }

        /// <summary>
        /// Returns null for an unknown name instead of throwing.
        /// </summary>
        public IDataType? this[string name] => TryGetType(name, out var type) ? type : null;

        /// <summary>
        /// Hides List.AsReadOnly and returns a wrapper over this same list, so later additions show
        /// through it.
        /// </summary>
        public new ReadOnlyDataTypeCollection AsReadOnly() => new ReadOnlyDataTypeCollection(this);
    }
}
