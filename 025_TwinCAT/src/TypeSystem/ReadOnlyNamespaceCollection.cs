/*
 * Wraps a NamespaceCollection read-only. Every lookup forwards to it, so name matching,
 * first-namespace-wins type resolution and null on a miss carry over unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A read only view of a <see cref="NamespaceCollection"/>.
    /// </summary>
    public class ReadOnlyNamespaceCollection : System.Collections.ObjectModel.ReadOnlyCollection<INamespace<IDataType>>, INamespaceCollection
    {
        /// <summary>
        /// This is the same list given to the base, so enumeration and lookups agree.
        /// </summary>
        private readonly NamespaceCollection _inner;

        public ReadOnlyNamespaceCollection(NamespaceCollection inner) : base(inner)
        {
            _inner = inner;
        }

        public bool ContainsNamespace(string namespaceName) => _inner.ContainsNamespace(namespaceName);

        public bool TryGetNamespace(string namespaceName, [NotNullWhen(true)] out INamespace<IDataType>? nspace) => _inner.TryGetNamespace(namespaceName, out nspace);

        public INamespace<IDataType>? this[string namespaceName] => _inner[namespaceName];

        public bool TryGetType(string typeName, [NotNullWhen(true)] out IDataType? dataType) => _inner.TryGetType(typeName, out dataType);

        public bool TryGetTypeByFullName(string fullName, [NotNullWhen(true)] out IDataType? dataType) => _inner.TryGetTypeByFullName(fullName, out dataType);

        /// <summary>
        /// Each read forwards to the wrapped collection, which builds a fresh joined snapshot of
        /// all types.
        /// </summary>
        public IDataTypeCollection<IDataType> AllTypes => _inner.AllTypes;
    }
}
