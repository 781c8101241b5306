/*
 * Wraps a DataTypeCollection read-only. Name lookups are forwarded to it, so they behave the same,
 * while the ReadOnlyCollection base blocks changes through this object. Changes made to the
 * wrapped list remain visible.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A read only view of a <see cref="DataTypeCollection"/>.
    /// </summary>
    public class ReadOnlyDataTypeCollection : System.Collections.ObjectModel.ReadOnlyCollection<IDataType>, IDataTypeCollection
    {
        /// <summary>
        /// This is the same list given to the base, so indexed access and name lookups always
        /// agree.
        /// </summary>
        private readonly DataTypeCollection _inner;

        public ReadOnlyDataTypeCollection(DataTypeCollection inner) : base(inner)
        {
            _inner = inner;
        }

        public bool ContainsType(string name) => _inner.ContainsType(name);

        public bool TryGetType(string name, [NotNullWhen(true)] out IDataType? type) => _inner.TryGetType(name, out type);

        public IDataType? this[string name] => _inner[name];
    }
}
